/*
 * Entity for the Migrations table recording a patch item: its command text, when it was added and
 * processed, time taken, errors and results.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

[Table("Migrations")]
public class Migration
{
    [Key]
    public int Id { get; set; }
    public string? ModuleName { get; set; }
    public string PatchName { get; set; }
    public string? ItemName { get; set; }
    public string? CommandText { get; set; }
    public DateTime? AddDate { get; set; }
    public DateTime? ProcessDate { get; set; }
    public int? TimeProcessed { get; set; }
    public string? Errors { get; set; }
    public string? Results { get; set; }

    /// <summary>
    /// DbName is not stored in the table.
    /// </summary>
    [NotMapped]
    public string? DbName { get; set; }

}
