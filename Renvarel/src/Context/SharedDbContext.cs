/*
 * Holds the shared Entity Framework context, built around an Application object that supplies the
 * current user and the hosting environment. The partial parts declare the table sets and add
 * several helpers: option registry lookup and creation, role-based subject lists, selection of the
 * working database, and discussion themes. GetCurrentDbName resolves the database from the user's
 * settings, a development default or a stored procedure, and both SelectCurrentDatabase and
 * GetCurrentDbSubjects rely on that resolution.
 */
using Renvarel.Core;
using Renvarel.Common;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.Extensions.Hosting;
using Dapper;
using System.Data;
using System.Security.Claims;
using System;

namespace Renvarel.Context;

/// <summary>
/// Контекст клиентского хранилища
/// </summary>
public partial class SharedDbContext : DbContext
{
    /// <summary>
    /// Внешнее приложение Renvarel
    /// </summary>
    public readonly Application Application;

    /// <summary>
    /// Конструктор контекста
    /// </summary>
    /// <param name="Application"></param>
    /// <param name="options"></param>
    public SharedDbContext(Application Application, DbContextOptions options) : base(options)
    {
        // Every user-dependent method in this context reads Application.UserId, so the context
        // only acts correctly for the user that Application holds at call time.
        this.Application = Application;
    }

    /// <summary>
    /// Формирование модели базы данных
    /// </summary>
    /// <param name="modelBuilder"></param>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // No fluent configuration is added, so the mapping comes only from the attributes on the
        // entity classes.
        base.OnModelCreating(modelBuilder);
    }
}

/// <summary>
/// Контекст работы с базой данных
/// </summary>
public partial class SharedDbContext : DbContext
{
    public DbSet<APP_DATABASE> AppDatabases { get; set; }
    public DbSet<APP_DATABASES_SUBJECT> AppDatabasesSubjects { get; set; }
    public DbSet<AppOption> AppOptions { get; set; }
    public DbSet<User> Users { get; set; }
    public DbSet<UsersLog> UsersLogs { get; set; }
    public DbSet<Role> Roles { get; set; }
    public DbSet<UsersRole> UsersRoles { get; set; }
    public DbSet<RolesObject> RolesObjects { get; set; }
    public DbSet<UsersSetting> UsersSettings { get; set; }
    public DbSet<PERIOD> Periods { get; set; }
    public DbSet<SUBJECT> Subjects { get; set; }
    public DbSet<DEPT> Depts { get; set; }
    public DbSet<MOL> Mols { get; set; }
    public DbSet<MOLS_POST> MolsPosts { get; set; }
    public DbSet<MolCardShort> MolCardShorts { get; set; }
    public DbSet<MOLS_GROUP> MolsGroups { get; set; }
    public DbSet<AGENTS_REF> AgentsRefs { get; set; }
    public DbSet<DOCUMENTS_NAME> DocumentsNames { get; set; }
    public DbSet<OBJECT> Objects { get; set; }
    public DbSet<ObjectType> ObjectsTypes { get; set; }
    public DbSet<OBJS_CONTENT> ObjectsContents { get; set; }
    public DbSet<OBJS_SHARE> ObjectsShares { get; set; }
    public DbSet<AppExport> AppExports { get; set; }
    public DbSet<AppImport> AppImports { get; set; }
    public DbSet<REPORTS_LOG> ReportsLogs { get; set; }
    public DbSet<AccountRegister> AccountsRegisters { get; set; }
    public DbSet<CALENDAR> Calendar { get; set; }
    public DbSet<OPTION> Options { get; set; }
    public DbSet<OPTIONS_LIST> OptionsLists { get; set; }
    public DbSet<AppQueue> AppQueues { get; set; }
    public DbSet<FileType> FileTypes { get; set; }
    public DbSet<Migration> Migrations { get; set; }

    /// <summary>
    /// Проверить наличие опции в таблице
    /// </summary>
    /// <param name="optionId"></param>
    /// <returns></returns>
    protected bool OptionExists(string optionId)
    {
        return AppOptions.Any(x => x.REGISTRY_ID == optionId);
    }

    /// <summary>
    /// Возвращает строку в виде текста по идентификатору опции
    /// </summary>
    /// <param name="optionId"></param>
    /// <returns></returns>
    public string? OptionValueString(string optionId)
    {
        // This returns null both for a missing option and for an option with no string value.
        // Numeric options are not converted here, unlike in OptionValue.
        var opt = AppOptions.FirstOrDefault(x => x.REGISTRY_ID == optionId);
        return opt?.VAL_STRING;
    }

    /// <summary>
    /// Возвращает значение опции
    /// </summary>
    /// <param name="optionParams"></param>
    /// <param name="enforceUpdate"></param>
    /// <returns></returns>
    public string? OptionValue(AppOption optionParams, bool enforceUpdate = true)
    {
        // The lookup is by REGISTRY_ID. When no row exists, the option and any missing parent
        // folders are created before the value is returned.
        var option = AppOptions.FirstOrDefault(x => x.REGISTRY_ID == optionParams.REGISTRY_ID);

        if (option == null)
        {
            var registryId = optionParams.REGISTRY_ID;
            var parents = optionParams.Parents;
            var name = optionParams.NAME;
            var note = optionParams.NOTE;
            AppOption parent = null;
            var registryTree = new RegistryTree(this);
            if (!string.IsNullOrEmpty(parents))
            {
                // Parents is a slash path matched one segment at a time. For "Reports/Excel", the
                // first segment matches any undeleted node named Reports, because parent is still
                // null at that point. Excel is then matched only under that node, and each missing
                // segment is created along the way.
                var folders = parents.Split("/");
                for (int i = 0; i < folders.Length; i++)
                {
                    var folderName = folders[i];
                    var folder = AppOptions
                        .FirstOrDefault(x => 
                            x.NAME == folderName && 
                            (parent == null || x.PARENT_ID == parent.NODE_ID) &&
                            !x.IS_DELETED);
                    if (folder == null)
                    {
                        folder = new AppOption() { NAME = folderName };
                        AppOptions.Add(folder);
                        // Saving first gives folder.NODE_ID its stored key before the key is used
                        // as the source of the move.
                        this.SaveChanges();
                        if (parent != null)
                        {
                            // A new folder is first saved at the root and then moved under its
                            // parent through RegistryTree. The .Wait() call blocks until the move
                            // finishes.
                            registryTree.MoveNodeAsync(
                                new TreeNodeEvent() { SourceId = folder.NODE_ID, TargetId = parent.NODE_ID }, true).Wait();
                        }
                    }
                    parent = folder;
                }
            }

            // The display NAME falls back to the registry id when no name is given.
            option = new AppOption()
            {
                REGISTRY_ID = registryId,
                NAME = name == null ? registryId : name,
                NOTE = note,
                VAL_TYPE = optionParams.VAL_TYPE,
                VAL_DATE = optionParams.VAL_DATE,
                VAL_NUMBER = optionParams.VAL_NUMBER,
                VAL_STRING = optionParams.VAL_STRING
            };
            AppOptions.Add(option);
            this.SaveChanges();
            if (parent != null)
            {
                registryTree.MoveNodeAsync(
                    new TreeNodeEvent() { SourceId = option.NODE_ID, TargetId = parent.NODE_ID }, true).Wait();
            }
        }

        // With enforceUpdate true, which is the default, the stored values of an existing option
        // are overwritten by the passed ones. With false, they stay as stored.
        if (option != null & enforceUpdate)
        {
            option.VAL_DATE = optionParams.VAL_DATE;
            option.VAL_NUMBER = optionParams.VAL_NUMBER;
            option.VAL_STRING = optionParams.VAL_STRING;
            this.SaveChanges();
        }
        // A missing VAL_TYPE is inferred once and saved. A number wins over a date, and a date
        // wins over the string type. For example, VAL_NUMBER=5 together with a VAL_DATE gives
        // Number.
        if (option != null && (option.VAL_TYPE == null))
        {
            if (option.VAL_NUMBER is not null)
            {
                option.VAL_TYPE = DbOptionTypes.Number;
            }
            else if (option.VAL_DATE is not null)
            {
                option.VAL_TYPE = DbOptionTypes.Date;
            }
            else
            {
                option.VAL_TYPE = DbOptionTypes.String;
            }
            this.SaveChanges();
        }

        // Number options return their number as text, and every other type returns VAL_STRING,
        // including Date options.
        return option?.VAL_TYPE == DbOptionTypes.Number ? option.VAL_NUMBER.ToString() : option?.VAL_STRING;
    }

    /// <summary>
    /// Определить список субъектов в соответствии с ролевым доступом
    /// </summary>
    /// <param name="roles"></param>
    /// <returns></returns>
    public List<int> SubjectsByRoles(string roles)
    {
        // Holding any of the roles grants every subject. Otherwise only the objects linked to the
        // user through RolesObjects for those roles are returned.
        if (IsInRoles(roles))
        {
            return Subjects.Select(x => x.SUBJECT_ID).ToList();
        }

        // Names are compared exactly, so spaces are kept: "admin, viewer" yields "admin" and "
        // viewer".
        var rolesArray = roles.Split(',');
        var rolesIds = Roles.Where(x => rolesArray.Contains(x.Name)).Select(x => x.Id).ToArray();

        return RolesObjects
            .Where(x => rolesIds.Contains(x.RoleId) && x.MolId == Application.UserId)
            .Select(x => x.ObjectId).ToList();
    }

    /// <summary>
    /// Current user holds one of the roles of the comma-separated list
    /// </summary>
    public bool IsInRoles(string roles)
    {
        var rolesArray = roles.Split(',');
        // The match goes through the Role navigation, so it compares role names and not ids, with
        // the same exact-split rule as above.
        return UsersRoles.Any(x => x.UserId == Application.UserId && rolesArray.Contains(x.Role.Name));
    }

    /// <summary>
    /// Установить текущую базу данных
    /// </summary>
    public void SelectCurrentDatabase(string dbName = null, int? userId = null)
    {
        // When userId is given, the database is resolved as that user, and the finally block
        // restores the previous identity even if the switch throws.
        try
        {
            if (userId.HasValue)
            {
                Application.LogonAs(userId.Value);
            }

            if (string.IsNullOrEmpty(dbName))
            {
                // An empty dbName is resolved the same way GetCurrentDbName does it for the
                // logged-on user.
                dbName = GetCurrentDbName();
            }
            if (!string.IsNullOrEmpty(dbName))
            {
                // The connection is opened explicitly because ChangeDatabase needs an open
                // connection. The switch then stays in effect only while that connection remains
                // open.
                Database.OpenConnection();
                if (Database.GetDbConnection().Database != dbName)
                {
                    Database.GetDbConnection().ChangeDatabase(dbName);
                }
            }
        }
        finally
        {
            // A failed switch reaches the caller, and the temporary logon is undone either way.
            if (userId.HasValue)
            {
                Application.LogoffAs();
            }
        }
    }

    /// <summary>
    /// Определить текущую базу данных
    /// </summary>
    /// <returns></returns>
    public string GetCurrentDbName()
    {
        // The user's stored setting takes priority, and the fallbacks below run only when it is
        // empty.
        string dbName = UsersSetting.GetDbName(Application, this);

        try
        {
            if (string.IsNullOrEmpty(dbName))
            {
                if (Application.Environment.IsDevelopment())
                {
                    // The development environment always uses this fixed name and skips the
                    // database list.
                    dbName = "RENVAREL_TEST";
                }
                else
                {
                    // Dapper runs the procedure on the same connection that Entity Framework uses.
                    IEnumerable<APP_DATABASE> databases = Database.GetDbConnection().Query<APP_DATABASE>(
                        "exec app_user_databases @user_id = @user_id",
                        new { user_id = Application.UserId }
                    );
                    // The database flagged IS_DEFAULT is preferred, and otherwise the first one
                    // listed is used. An empty list throws inside the try, and the method then
                    // returns the empty name it started with.
                    if (!databases.Any(x => x.IS_DEFAULT == true))
                    {
                        dbName = databases.FirstOrDefault().NAME;
                    }
                    else
                    {
                        dbName = databases.FirstOrDefault(x => x.IS_DEFAULT == true).NAME;
                    }
                }
            }
        }
        catch (Exception ex)
        {
        }
        // The result can still be null or empty, and SelectCurrentDatabase then leaves the
        // connection's database unchanged.
        return dbName;
    }

    /// <summary>
    /// Список кодов субъектов, доступных текущей базе данных
    /// </summary>
    /// <returns></returns>
    public int[] GetCurrentDbSubjects()
    {
        // The name is resolved again on every call, so the subjects follow the same
        // settings-then-fallback rule.
        return Database.GetDbConnection().Query<int>(
            "select subject_id from app_databases_subjects where dbname = @dbname",
            new { dbname = GetCurrentDbName() }
        ).ToArray();
    }
}

/// <summary>
/// Переписка по темам
/// </summary>
public partial class SharedDbContext
{
    public DbSet<TALK> TALKs { get; set; }
    
    /// <summary>
    /// Добавить строку с темой переписки или же открыть имеющуюся с таким же ключом
    /// </summary>
    /// <param name="talk"></param>
    /// <returns></returns>
    public TALK AddThemeUnique(TALK talk)
    {
        // The key is URL-decoded before the lookup, so "a%2Fb" and "a/b" find the same row.
        // SingleOrDefault throws if two rows share the key.
        talk.MOL_ID = Application.UserId;
        string key = System.Web.HttpUtility.UrlDecode(talk.KEY);

        // An existing row is returned with MOL loaded, and the passed talk is then discarded
        // without being saved.
        return
            TALKs.Include(x => x.MOL).SingleOrDefault(x => x.KEY == key) ??
            AddThemeRow(talk);
    }

    /// <summary>
    /// Добавить строку с темой переписки
    /// </summary>
    /// <param name="talk"></param>
    /// <returns></returns>
    public TALK AddThemeRow(TALK talk)
    {
        talk.D_ADD = DateTime.Now;
        talk.D_UPDATE = DateTime.Now;
        talk.MOL_ID = Application.UserId;
        // Decoding here happens once per call. AddThemeUnique never writes the decoded key back
        // into talk.KEY, so a key is not decoded twice on that path.
        talk.KEY = System.Web.HttpUtility.UrlDecode(talk.KEY);
        TALKs.Add(talk);
        this.SaveChanges();
        return talk;
    }
}
