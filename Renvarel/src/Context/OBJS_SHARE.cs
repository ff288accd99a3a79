/*
 * Maps a single access grant in OBJS_SHARES. It ties an object's OBJ_UID to a user through MOL_ID
 * or to a group through MOL_NODE_ID, both nullable, with byte flags for read, update and access.
 */
using Renvarel.Core;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

/// <summary>
/// Таблицы доступов к объектам OBJS_SHARES
/// </summary>
[Table("OBJS_SHARES")]
public class OBJS_SHARE
{
    [Key]
    public int ID { get; set; }

    public int OBJ_UID { get; set; }

    public int? MOL_ID { get; set; }

    public int? MOL_NODE_ID { get; set; }

    public byte A_READ { get; set; }

    public byte A_UPDATE { get; set; }

    public byte A_ACCESS { get; set; }

    public DateTime? ADD_DATE { get; set; }

    public int? ADD_MOL_ID { get; set; }

    [ForeignKey("MOL_ID")]
    public MOL MOL { get; set; }

    /// <summary>
    /// ObjGetShare includes both navigations and orders rows by MOL_NODE.NAME ?? MOL.NAME, so group
    /// rows sort by group name and user rows by user name.
    /// </summary>
    [ForeignKey("MOL_NODE_ID")]
    public MOLS_GROUP MOL_NODE { get; set; }
}
