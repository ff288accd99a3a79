/*
 * Entity for APP_DATABASES_SUBJECTS linking a database name (DBNAME) to a subject id, with a
 * nullable default flag per link.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;
[Table("APP_DATABASES_SUBJECTS")]
public class APP_DATABASES_SUBJECT
{
    [Key]
    public int ID { get; set; }
    public string DBNAME { get; set; }
    public int SUBJECT_ID { get; set; }
    public bool? IS_DEFAULT { get; set; }


}
