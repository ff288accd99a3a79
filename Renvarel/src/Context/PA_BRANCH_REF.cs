/*
 * Entity for PA_BRANCHES_REF with an integer branch id and a name.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

[Table("PA_BRANCHES_REF")]
public class PA_BRANCH_REF
{
    [Key]
    public int BRANCH_ID { get; set; }
    public string NAME { get; set; }
}
