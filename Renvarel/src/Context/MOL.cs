/*
 * Entity for MOLS: a MOL with a name and optional CHIEF_ID, keyed by MOL_ID.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

[Table("MOLS")]
public  class MOL
{
    [Key]
    public int MOL_ID { get; set; }

    public int? CHIEF_ID { get; set; }

    public string NAME { get; set; }
}
