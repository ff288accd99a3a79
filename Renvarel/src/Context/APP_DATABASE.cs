/*
 * Entity for the APP_DATABASES table, keyed by the database name string rather than a number, with
 * a short name, note and default flag.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

[Table("APP_DATABASES")]
public class APP_DATABASE
{
    [Key]
    public string NAME { get; set; }
    public string SHORT_NAME { get; set; }

    public string NOTE { get; set; }

    public bool IS_DEFAULT { get; set; }
}
