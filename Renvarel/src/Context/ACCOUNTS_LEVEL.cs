/*
 * Entity for the ACCOUNTS_LEVELS table, pairing an integer key with a name.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

[Table("ACCOUNTS_LEVELS")]
public class ACCOUNTS_LEVEL
{
    [Key]
    public int ACCOUNT_LEVEL_ID { get; set; }   
    public string NAME { get; set; }
}
