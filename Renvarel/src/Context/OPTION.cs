/*
 * Entity for OPTIONS: each row describes one option field by group, parent, key, name, type and
 * display settings such as required, read-only, flex, CSS, hint and tooltip.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

[Table("OPTIONS")]
public class OPTION
{
    [Key]
    public int ID { get; set; }

    public string O_GROUP { get; set; }

    public string O_PARENT { get; set; }
    public string O_KEY { get; set; }

    public string O_NAME { get; set; }

    public string O_TYPE { get; set; }

    public string O_TYPE_PARAM { get; set; }

    public bool? O_REQUIRED { get; set; }

    public bool? O_READONLY { get; set; }

    public string O_FLEX { get; set; }

    public string O_CSS { get; set; }

    public string O_HINT { get; set; }

    public string O_TOOLTIP { get; set; }

    /// <summary>
    /// O_VALUE is not stored in OPTIONS; it carries a value alongside the description in memory
    /// only.
    /// </summary>
    [NotMapped]
    public string O_VALUE { get; set; }
}
