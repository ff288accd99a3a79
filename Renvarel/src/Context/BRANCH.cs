using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

/// <summary>
/// Entity for BRANCHES: a branch belongs to a subject, has a name and an IS_DELETED flag, and may
/// have a head MOL.
/// </summary>
[Table("BRANCHES")]
public class BRANCH
{
    [Key]
    public int BRANCH_ID { get; set; }
    public int SUBJECT_ID { get; set; }
    public string NAME { get; set; }
    public Nullable<int> HEAD_ID { get; set; }
    public bool IS_DELETED { get; set; }

    // navigation data:

    [ForeignKey("SUBJECT_ID")]
    public SUBJECTS_REF SUBJECT { get; set; }
    /// <summary>
    /// HEAD_ID is nullable, so a branch can have no head.
    /// </summary>
    [ForeignKey("HEAD_ID")]
    public MOL HEAD { get; set; }
    
}
