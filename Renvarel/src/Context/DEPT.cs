/*
 * Entity for DEPTS, a department tree within a subject: PARENT_ID points up, with child flag,
 * level, sort key, chief and deletion flag.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

[Table("DEPTS")]
public class DEPT
{
    public int SUBJECT_ID { get; set; }

    public int? PARENT_ID { get; set; }

    /// <summary>
    /// DEPT_ID is not generated by the database and must be supplied on insert.
    /// </summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int DEPT_ID { get; set; }

    public string? NAME { get; set; }

    public string? SHORT_NAME { get; set; }

    public int? CHIEF_ID { get; set; }

    public bool? HAS_CHILDS { get; set; }

    public int? LEVEL_ID { get; set; }

    public double? SORT_ID { get; set; }

    public bool IS_DELETED { get; set; }

    // navigation data:
    [ForeignKey("SUBJECT_ID")]
    public SUBJECTS_REF SUBJECT { get; set; }

}
