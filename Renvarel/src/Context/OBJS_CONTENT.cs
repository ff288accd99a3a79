/*
 * Maps OBJS_CONTENTS, which holds one CONTENT string per object keyed by OBJ_UID. ObjSetContent
 * finds rows here by that key.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

/// <summary>
/// Таблица КОНТЕКСТ ОБЪЕКТОВ
/// </summary>
[Table("OBJS_CONTENTS")]
public class OBJS_CONTENT
{
    [Key]
    public int OBJ_UID { get; set; }

    public string CONTENT { get; set; }
}
