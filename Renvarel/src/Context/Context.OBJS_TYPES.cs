/*
 * Maps OBJS_TYPES, a catalogue of object types keyed by the TYPE string rather than a number. Each
 * row has a name, description, source command, URL and folder keyword.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

/// <summary>
/// Таблица СПИСОК ОБЪЕКТОВ КЛАССА
/// </summary>
[Table("OBJS_TYPES")]
public class ObjectType
{
    [Key]
    public string TYPE { get; set; }
    public string NAME { get; set; }
    public string DESCRIPTION { get; set; }
    public string SOURCE_CMD { get; set; }
    public string URL { get; set; }
    public string FOLDER_KEYWORD { get; set; }
}
