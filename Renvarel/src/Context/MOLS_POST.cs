/*
 * Entity for MOLS_POSTS: a named post with an optional subject and rate price, plus a deletion
 * flag.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

[Table("MOLS_POSTS")]
public class MOLS_POST
{
    [Key]
    public int POST_ID { get; set; }

    /// <summary>
    /// SUBJECT_ID is nullable, so a post need not belong to a subject.
    /// </summary>
    public Nullable<int> SUBJECT_ID { get; set; }

    public string NAME { get; set; }

    public Nullable<double> RATE_PRICE { get; set; }

    public bool IS_DELETED { get; set; }
    // navigation data:
    [ForeignKey("SUBJECT_ID")]
    public SUBJECTS_REF SUBJECT { get; set; }

}
