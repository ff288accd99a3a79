/*
 * Entity for the CALENDAR table, rows pairing a date with an integer TYPE.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

[Table("CALENDAR")]
public class CALENDAR
{
  
    [Key]
    public int ID { get; set; }
    public DateTime DAY_DATE { get; set; }
    public int TYPE { get; set; }
}
