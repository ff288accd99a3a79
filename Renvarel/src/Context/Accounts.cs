/*
 * Holds the account model: users, roles, the user-role link, role-object grants, per-user settings
 * and a request log. UsersSetting also carries static helpers that read and write setting rows
 * through a SharedDbContext, keyed by strings built from the user id and the environment name. The
 * selected database name also goes through a cache held on Core.Application for ten minutes, and
 * SetDbName refreshes that cache right after saving, so later GetDbName calls see the new value.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Dynamic;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Web;

namespace Renvarel.Context;


public class Role
{
    /// <summary>
    /// Collections start empty so code can add links to a new role without null checks.
    /// </summary>
    public Role()
    {
        Users = new List<UsersRole>();
        UsersObjects = new List<RolesObject>();
    }

    public int Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public ICollection<UsersRole> Users { get; set; }
    public ICollection<RolesObject> UsersObjects { get; set; }
}

public class RolesObject
{
    [Key]
    public int Id { get; set; }
    public string ObjectType { get; set; }
    public int ObjectId { get; set; }
    public string ObjectName { get; set; }
    public int RoleId { get; set; }
    public int MolId { get; set; }

    /// <summary>
    /// The string ObjectType property is the foreign key to the ObjectType entity.
    /// </summary>
    [ForeignKey("ObjectType")]
    public ObjectType OBJ { get; set; }
    [ForeignKey("MolId")]
    public MOL MOL { get; set; }
}


public class User
{
    /// <summary>
    /// Id is not generated by the database and must be supplied; through the ForeignKey on MOL it
    /// is also the key of the linked MOL row.
    /// </summary>
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int Id { get; set; }
    public string Email { get; set; }
    public DateTime? LastDate { get; set; }
    public string PasswordHash { get; set; }
    public string Salt { get; set; }
    public int? StatusId { get; set; }

    /// <summary>
    /// IsDirty is not stored in the table.
    /// </summary>
    [NotMapped]
    public bool IsDirty { get; set; }
    // Navigation properties

    [ForeignKey("Id")]
    public MOL MOL { get; set; }
}

/// <summary>
/// Subset of user columns: last date and status, keyed by Id.
/// </summary>
public class UserStatusModel
{
    [Key]
    public int Id { get; set; }
    public DateTime? LastDate { get; set; }
    public int? StatusId { get; set; }

    [NotMapped]
    public bool IsDirty { get; set; }
}


/// <summary>
/// Join entity linking a user to a role by their ids.
/// </summary>
public class UsersRole
{
    public int Id { get; set; }
    public int RoleId { get; set; }
    public int UserId { get; set; }

    public User User { get; set; }
    public Role Role { get; set; }
}


public class UsersSetting
{
    [Key]
    public string Id { get; set; }
    public int UserId { get; set; }
    public string GroupId { get; set; }
    public string Settings { get; set; }

    /// <summary>
    /// Builds the row key by joining user id, environment name and group with ':'; for user 5 in
    /// Production with group grid it gives 5:Production:grid, and a null group gives 5:Production:
    /// since string.Join writes null as empty.
    /// </summary>
    private static string SettingId(Core.Application app, SharedDbContext db, string? groupId)
    {
        return string.Join(':', new object[] { app.UserId, app.Environment.EnvironmentName, groupId });
    }

    public static string? GetSettings(Core.Application app, SharedDbContext db, string? groupId = null)
    {
        return db.UsersSettings.Find(SettingId(app, db, groupId))?.Settings;
    }

    /// <summary>
    /// Upsert: adds a row with the computed key when none exists, otherwise overwrites Settings,
    /// then saves at once.
    /// </summary>
    public static void UpdateSettings(Core.Application app, SharedDbContext db, string? groupId, string? settings)
    {
        string id = SettingId(app, db, groupId); 
        var rec = db.UsersSettings.Find(id);
        if (rec == null)
        {
            db.UsersSettings.Add(new UsersSetting { Id = id, UserId = app.UserId, GroupId = groupId, Settings = settings });
        } else
        {
            rec.Settings = settings;
        }
        db.SaveChanges();
    }


    // Имя базы данных, выбранной текущим пользователем
    public static string? GetDbName(Core.Application app, SharedDbContext db)
    {
        string id = DbNameId(app, app.UserId);      
        var rec = app.Cache[id] as UsersSetting;
        // On a cache miss the row is read from the database and cached for ten minutes, so a
        // change saved without CacheDbName can stay unseen until it expires.
        if (rec == null)
        {
            rec = db.UsersSettings.Find(id);          
            app.Cache.Set(id, rec, TimeSpan.FromMinutes(10));
        }
        return rec?.Settings;
    }

    /// <summary>
    /// Saves the chosen database name for the given user, which may differ from app.UserId, and
    /// stores the environment name as GroupId.
    /// </summary>
    public static void SetDbName(Core.Application app, SharedDbContext db, string dbName, int userId)
    {
        string id = DbNameId(app, userId);
        var rec = db.UsersSettings.Find(id);
        if (rec == null)
        {
            db.UsersSettings.Add(new UsersSetting { Id = id, UserId = userId, GroupId = app.Environment.EnvironmentName, Settings = dbName });
        }
        else
        {
            rec.Settings = dbName;
        }
        // When the row was just added rec is still null, so CacheDbName rereads it from the
        // database; the save must come first for that read to find it.
        db.SaveChanges();
        // кеширование настройки:
        CacheDbName(app, db, userId, rec);
    }

    // Кеширование sharedDb для передачи в контекст 
    public static void CacheDbName(Core.Application app, SharedDbContext db, int userId, UsersSetting? value = null )
    {
        string key = DbNameId(app, userId);            
        // Uses the passed record if given, otherwise reads the row without tracking, so the cached
        // object is not tracked by this context.
        var rec = value ?? db.UsersSettings.AsNoTracking().FirstOrDefault(x => x.Id == key);
        logger.Info($"CacheDbName --> {rec.Settings} by user {userId}");
        Console.WriteLine($"CacheDbName --> {rec.Settings} by user {userId}");
        app.Cache.Set(key, rec, TimeSpan.FromMinutes(10));
    }

    
    private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    private static string DbNameId(Core.Application app, int userId)
    {
        // Key shape is '<userId>#DbName:<environment>', e.g. 5#DbName:Production; the '#' after
        // the id keeps it apart from SettingId keys, which put ':' there.
        return userId.ToString() + "#DbName:" + app.Environment.EnvironmentName;
    }


}




public class UsersLog
{
    [Key]
    public int Id { get; set; }
    public int UserId { get; set; }
    public string Module { get; set; }
    public string Url { get; set; }
    public DateTime TimeStart { get; set; }
    public DateTime TimeEnd { get; set; }
    public string Request { get; set; }
    public string Host { get; set; }

    /// <summary>
    /// Logged is not stored in the table.
    /// </summary>
    [NotMapped]
    public bool Logged { get; set; }
}
