/*
 * Entity for MOLCARDS_SHORTS, a short card per MOL_ID with name parts, contacts, post data, tab
 * number and working flag.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;


[Table("MOLCARDS_SHORTS")]
public class MolCardShort
{
    [Key]
    public int MOL_ID { get; set; }
    public string NAME { get; set; }
    public string NAME1 { get; set; }
    public string NAME2 { get; set; }
    public string PHONE { get; set; }
    public int? CHIEF_ID { get; set; }
    public string EMAIL { get; set; }
    public int? POST_ID { get; set; }
    public string POSTS_NAMES { get; set; }
    public string TAB_NUMBER { get; set; }

    /// <summary>
    /// IS_WORKING is required while IS_MAN is nullable.
    /// </summary>
    public bool IS_WORKING { get; set; }
    public bool? IS_MAN { get; set; }




}
