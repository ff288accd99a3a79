/*
 * Entity for FILE_TYPES_ICONS, keyed by file extension, giving a type name and an image URL for
 * it.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;


[Table("FILE_TYPES_ICONS")]
public class FileType
{
    [Key]
    public string EXTENSION { get; set; }
    public string NAME { get; set; }
    public string IMG_URL { get; set; }
}
