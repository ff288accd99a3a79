using Renvarel.Core;
using Renvarel.Reglaments;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvarel.Context;

/// <summary>
/// Таблица КОНКРЕТНЫЕ ОБЪЕКТЫ (OBJS)
/// </summary>
[Table("OBJS")]
public class OBJECT
{
    [Key]
    public int OBJ_UID { get; set; }

    public string OWNER_TYPE { get; set; }

    public int OWNER_ID { get; set; }

    public string OWNER_NAME { get; set; }

}

/// <summary>
/// Параметры для регистрации объекта Renvarel
/// </summary>
public class ObjRegisterClass
{
    public string OwnerType { get; set; }
    public int OwnerId { get; set; }
    public string OwnerName { get; set; }
}

public partial class SharedDbContext
{
    /// <summary>
    /// Получить код объекта при необходимости зарегистрировать
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public int? ObjGetId(ObjRegisterClass obj)
    {
        // SingleOrDefault throws if more than one row shares the same owner type and owner id.
        var objRegister = Objects
            .SingleOrDefault(x => x.OWNER_TYPE == obj.OwnerType && x.OWNER_ID == obj.OwnerId);
        // A missing object is registered only when a name is given; with an empty name the result
        // is null and nothing is written.
        if (objRegister == null && !string.IsNullOrEmpty(obj.OwnerName))
        {
            objRegister = new OBJECT() { OWNER_TYPE = obj.OwnerType, OWNER_ID = obj.OwnerId, OWNER_NAME = obj.OwnerName };
            Objects.Add(objRegister);
            this.SaveChanges();
        }
        // OBJ_UID is filled in by SaveChanges, so a new row returns its freshly stored key.
        return objRegister?.OBJ_UID;
    }

    /// <summary>
    /// Установить контент объекта по его коду
    /// </summary>
    /// <param name="objId"></param>
    /// <param name="content"></param>
    public void ObjSetContent(int objId, string content)
    {
        // Find checks tracked entities before querying; a missing row means the content is
        // silently not written.
        var objContent = ObjectsContents.Find(objId);
        if (objContent != null)
        {
            objContent.CONTENT = content;
            this.SaveChanges();
        }
    }

    /// <summary>
    /// Получить таблицу доступов к объекту
    /// </summary>
    /// <param name="uid"></param>
    /// <returns></returns>
    public async Task<OBJS_SHARE[]> ObjGetShare(int uid) =>
        await ObjectsShares
            .Include(x => x.MOL)
            .Include(x => x.MOL_NODE)
            .Where(x => x.OBJ_UID == uid)
            .OrderBy(x => x.MOL_NODE.NAME ?? x.MOL.NAME)
            .ToArrayAsync();

    /// <summary>
    /// Установить доступ к объекту
    /// </summary>
    /// <param name="uid"></param>
    /// <param name="shares"></param>
    public async Task ObjSetShare(int uid, OBJS_SHARE[] shares)
    {
        // Existing rights are removed first, so the array passed in becomes the full set of
        // rights; an empty array leaves no access at all. One transaction keeps the old rights
        // when the new rows cannot be saved.
        using var transaction = await Database.BeginTransactionAsync();
        await Database.ExecuteSqlRawAsync("delete from objs_shares where obj_uid={0}", uid);
        shares.ToList()
            .ForEach(x =>
            {
                // A zero ID makes EF insert each row as new, even if it came from an earlier read.
                x.ID = 0;
                x.ADD_DATE = DateTime.Now;
                // Every row is stamped with the current user and the local time, whatever the
                // caller sent.
                x.ADD_MOL_ID = Application.UserId;
            });
        ObjectsShares.AddRange(shares);
        await SaveChangesAsync();
        await transaction.CommitAsync();
    }
}
