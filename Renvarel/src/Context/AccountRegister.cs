/*
 * Entity for ACCOUNTS_REGISTERS rows: a named register with a status, a note and audit columns for
 * who added and last updated it and when.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

[Table("ACCOUNTS_REGISTERS")]
public class AccountRegister
{
    [Key]
    public int ACC_REGISTER_ID { get; set; }   
    public int STATUS_ID { get; set; }   
    public string NAME { get; set; } 
    public string NOTE { get; set; }
    public DateTime ADD_DATE { get; set; }   
    /// <summary>
    /// ADD_DATE is required while the update pair is nullable, so a row can exist with no update
    /// recorded.
    /// </summary>
    public Nullable<int> ADD_MOL_ID { get; set; }
    public Nullable<DateTime> UPDATE_DATE { get; set; }
    public Nullable<int> UPDATE_MOL_ID { get; set; }
}
