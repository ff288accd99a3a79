/*
 * Entity for PERIODS keyed by a string PERIOD_ID, with a name and optional start and end dates.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

[Table("PERIODS")]
public class PERIOD
{
    [Key]
    public string PERIOD_ID { get; set; }  
    public string NAME { get; set; }  
    public Nullable<DateTime> DATE_START { get; set; }  
    public Nullable<DateTime> DATE_END { get; set; }
}
