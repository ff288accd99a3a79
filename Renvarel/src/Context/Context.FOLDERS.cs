/*
 * Maps object folders and adds the folder operations of SharedDbContext. Folders are tree nodes
 * stored in OBJS_FOLDERS, and separate tables hold folder membership rows, statuses and per-user
 * shares. ObjsFoldersFilter and OBJS_FOLDER_INFO are plain carriers with no table. The context
 * methods move and toggle folders and check access by running stored procedures on the open
 * context. Each call passes Application.UserId wherever the procedure needs the acting user.
 */
using Renvarel.Common;
using Renvarel.Core;
using Renvarel.Reglaments;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;

namespace Renvarel.Context;

/// <summary>
/// Таблица ПАПКИ ОБЪЕКТОВ
/// </summary>
[Table("OBJS_FOLDERS")]
public class OBJS_FOLDER : TreeNode
{
    /// <summary>
    /// Overrides the TreeNode key and maps it to the FOLDER_ID column, so tree code working with
    /// NODE_ID addresses folders by their real key.
    /// </summary>
    [Key]
    [Column("FOLDER_ID")]
    public override int NODE_ID { get; set; }

    public string? KEYWORD { get; set; }

    public string? OBJ_TYPE { get; set; }

    public int STATUS_ID { get; set; }

    public bool? INHERITED_ACCESS { get; set; }

    public int? COUNTS { get; set; }

    public string? TOTALS { get; set; }

    public DateTime? ADD_DATE { get; set; }

    public int? ADD_MOL_ID { get; set; }

    public DateTime? UPDATE_DATE { get; set; }

    public int? UPDATE_MOL_ID { get; set; }
}

/// <summary>
/// Таблица ДЕТАЛИ ПАПОК ОБЪЕКТОВ
/// </summary>
[Table("OBJS_FOLDERS_DETAILS")]
public class OBJS_FOLDERS_DETAIL
{
    [Key]
    public long ID { get; set; }

    public int FOLDER_ID { get; set; }

    public string OBJ_TYPE { get; set; }

    public int OBJ_ID { get; set; }
}

/// <summary>
/// Таблица СТАТУСЫ ПАПОК ОБЪЕКТОВ
/// </summary>
[Table("OBJS_FOLDERS_STATUSES")]
public class OBJS_FOLDERS_STATUS
{
    [Key]
    public int STATUS_ID { get; set; }

    public string NAME { get; set; }
}

/// <summary>
/// Информация о папке
/// </summary>
public class OBJS_FOLDER_INFO
{
    public int FOLDER_ID { get; set; }
    public string NAME { get; set; }
    public DateTime? ADD_DATE { get; set; }
    public string ADD_MOL_NAME { get; set; }
    public DateTime? UPDATE_DATE { get; set; }
    public string UPDATE_MOL_NAME { get; set; }
    public int? COUNT_FOLDERS { get; set; }
    public int? COUNT_ITEMS { get; set; }
    public int? COUNT_OBJECTS { get; set; }
}

/// <summary>
/// Фильтр папок SQL
/// </summary>
public class ObjsFoldersFilter
{
    public string? Search { get; set; }
    public int? RootId { get; set; }
    public int? ParentId { get; set; }
    public string? Ids { get; set; }

    // objectsFolders
    public string? KEYWORD { get; set; }
    public int? FOLDER_ID { get; set; }
    public string? OBJ_TYPE { get; set; }

    // objectsFoldersPossible
    public int? OBJ_ID { get; set; }
}

/// <summary>
/// Таблица доступа к папке ИС
/// </summary>
[Table("OBJS_FOLDERS_SHARES")]
public class OBJS_FOLDERS_SHARE
{
    [Key]
    public int ID { get; set; }
    public int FOLDER_ID { get; set; }
    public int MOL_ID { get; set; }
    public byte A_READ { get; set; }
    public byte A_UPDATE { get; set; }
    public byte A_ACCESS { get; set; }

    [ForeignKey("MOL_ID")]
    public MOL MOL { get; set; }
}

/// <summary>
/// Контекст
/// </summary>
public partial class SharedDbContext
{
    public DbSet<OBJS_FOLDER> OBJS_FOLDERs { get; set; }
    public DbSet<OBJS_FOLDERS_DETAIL> OBJS_FOLDERS_DETAILs { get; set; }
    public DbSet<OBJS_FOLDERS_SHARE> OBJS_FOLDERS_SHAREs { get; set; }

    /// <summary>
    /// The {0}..{2} placeholders become database parameters and are not spliced into the text. The
    /// method returns true whenever the procedure runs, so a failure reaches the caller only as an
    /// exception.
    /// </summary>
    public async Task<bool> ObjsFoldersMove(int folderId, TreeNodeEvent ev)
    {
        await Database.ExecuteSqlRawAsync("objs_folder_move @folder_id={0}, @target_id={1}, @where={2}",
            folderId, ev.TargetId, ev.Where);
        return true;
    }

    /// <summary>
    /// The current user is sent along with the folder, so the toggle is applied on behalf of
    /// whoever is logged on in Application.
    /// </summary>
    public async Task<bool> ObjsFoldersToggle(int folderId)
    {
        await Database.ExecuteSqlRawAsync("objs_folder_toggle @mol_id = {0}, @folder_id = {1}", 
            Application.UserId, folderId);
        return true;
    }

    /// <summary>
    /// With assert left at its default of true, a denied check throws instead of returning false.
    /// The default accesstype is "update".
    /// </summary>
    public bool FolderCheckAccess(int id, bool assert=true, string accesstype = "update")
    {
        const string sqlCmd = @"
                exec objs_folder_check_access
                    @mol_id = @mol_id,
                    @folder_id = @folder_id,
                    @accesstype = @accesstype,
                    @allowaccess = @allowaccess out
                    ";

        // The parameter must be marked Output so that the procedure's value can be read back from
        // it once ExecuteSqlRaw returns.
        var prmAllowAccess = new SqlParameter("allowaccess", SqlDbType.Int) { Direction = ParameterDirection.Output };

        Database.ExecuteSqlRaw(sqlCmd,
            new SqlParameter("mol_id", Application.UserId),
            new SqlParameter("folder_id", id),
            new SqlParameter("accesstype", accesstype),
            prmAllowAccess
        );
        // Only the value 1 grants access, and any other number counts as denied.
        var allowAccess = (int)prmAllowAccess.Value == 1;

        if (assert && !allowAccess)
        {
            // A denial thrown here stops the caller's operation, unlike the quiet false returned
            // when assert is false.
            throw new ReglamentException();
        }

        return allowAccess;
    }

    public bool AllowEditFolder(int id)
    {
        // This is the non-throwing form for editing, so callers get false on denial and no
        // exception.
        return FolderCheckAccess(id, false, accesstype: "update");
    }
}
