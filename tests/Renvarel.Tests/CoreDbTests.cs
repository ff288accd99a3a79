/*
 * Integration tests for the Updater's AppDbContext and Application against the fixture's shared
 * PostgreSQL database: user impersonation, cache expiry, stored options, per-user settings and the
 * current database name, role-based subjects, talks, the object registry and queue states. Each
 * test opens its own scope through core.Scope, which logs on a given user, and disposes it at the
 * end. All tests share one database, so seed helpers first check whether a row exists before
 * adding it. The other part of this partial class, in FilesTests.cs, adds the file and report
 * tests.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Renvarel.Common;
using Renvarel.Context;
using Renvarel.Core;
using Xunit;

namespace Renvarel.Tests;

public partial class CoreDbTests : IClassFixture<CoreFixture>
{
    private readonly CoreFixture core;

    public CoreDbTests(CoreFixture core) => this.core = core;

    /// <summary>
    /// Adds a MOL named "mol {id}" for each id not yet present, then saves; seeding the same id
    /// from another test adds nothing. The queue test relies on this name, reading "mol 61" back.
    /// </summary>
    private static void Mols(AppDbContext db, params int[] ids)
    {
        foreach (var id in ids.Where(id => db.Mols.Find(id) == null))
            db.Mols.Add(new MOL { MOL_ID = id, NAME = $"mol {id}" });
        db.SaveChanges();
    }

    [Fact]
    public void LogonAsOverridesTheRequestUserUntilLogoffAs()
    {
        // Passing null skips LogonAs, so UserId comes only from the request context set below.
        var (scope, db, app) = core.Scope(null);
        using var _s = scope;
        var accessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
        accessor.HttpContext = new DefaultHttpContext();

        Assert.Equal(1000, app.UserId);
        // LogonAs overrides the user for this scope, and LogoffAs returns to the request's user.
        app.LogonAs(7);
        Assert.Equal(7, app.UserId);
        app.LogoffAs();
        Assert.Equal(1000, app.UserId);

        // A failed database switch reaches the caller, and its temporary logon is undone.
        Assert.Throws<Npgsql.PostgresException>(() => db.SelectCurrentDatabase("RENVAREL_MISSING", 7));
        // The expected user is the one from before any logon, not 7, the user passed to the failed
        // switch.
        Assert.Equal(1000, app.UserId);
    }

    [Fact]
    public void CacheDropsAnExpiredItem()
    {
        var (scope, _, app) = core.Scope();
        using var _s = scope;

        // A 500 ms lifetime against a one-second sleep leaves a margin, so the short item has
        // surely expired while the one-minute item has not.
        app.Cache.Set("short", "value", TimeSpan.FromMilliseconds(500));
        app.Cache.Set("long", "value", TimeSpan.FromMinutes(1));
        Assert.Equal("value", app.Cache["short"]);
        Thread.Sleep(1000);

        // An expired key reads as null through the indexer rather than throwing.
        Assert.Null(app.Cache["short"]);
        Assert.Equal("value", app.Cache["long"]);
    }

    [Fact]
    public void OptionValueCreatesUpdatesAndTypesOptions()
    {
        var (scope, db, _) = core.Scope();
        using var _s = scope;

        // A new option returns its value as text; with no NAME given, NAME takes the REGISTRY_ID,
        // and VAL_TYPE follows which VAL_ field is set.
        Assert.Equal("12.5", db.OptionValue(new AppOption { REGISTRY_ID = "opt.number", VAL_NUMBER = 12.5 }));
        Assert.Equal("opt.number", db.AppOptions.Single(x => x.REGISTRY_ID == "opt.number").NAME);
        Assert.Equal("number", db.AppOptions.Single(x => x.REGISTRY_ID == "opt.number").VAL_TYPE);

        db.OptionValue(new AppOption { REGISTRY_ID = "opt.date", NAME = "Date", VAL_DATE = DateTime.Today });
        Assert.Equal("date", db.AppOptions.Single(x => x.REGISTRY_ID == "opt.date").VAL_TYPE);

        Assert.Equal("a", db.OptionValue(new AppOption { REGISTRY_ID = "opt.string", VAL_STRING = "a" }));
        Assert.Equal("string", db.AppOptions.Single(x => x.REGISTRY_ID == "opt.string").VAL_TYPE);
        // With false, the stored "a" is kept and returned, and "b" is not written; the next call,
        // without the flag, overwrites it.
        Assert.Equal("a", db.OptionValue(new AppOption { REGISTRY_ID = "opt.string", VAL_STRING = "b" }, false));
        Assert.Equal("b", db.OptionValue(new AppOption { REGISTRY_ID = "opt.string", VAL_STRING = "b" }));
        Assert.Equal("b", db.OptionValueString("opt.string"));
        // An unknown registry id gives null.
        Assert.Null(db.OptionValueString("opt.missing"));
    }

    [Fact]
    public void UserSettingsAndTheCurrentDatabase()
    {
        var (scope, db, app) = core.Scope(21);
        using var _s = scope;

        // A repeated key replaces the earlier value, and a null key stores a separate keyless
        // setting that GetSettings returns when called without a key.
        UsersSetting.UpdateSettings(app, db, "grid", "{a}");
        UsersSetting.UpdateSettings(app, db, "grid", "{b}");
        UsersSetting.UpdateSettings(app, db, null, "{c}");
        Assert.Equal("{b}", UsersSetting.GetSettings(app, db, "grid"));
        Assert.Equal("{c}", UsersSetting.GetSettings(app, db));
        // Settings belong to one user: after switching to 22, the grid key has no value.
        app.LogonAs(22);
        Assert.Null(UsersSetting.GetSettings(app, db, "grid"));

        Assert.Equal("RENVAREL_TEST", db.GetCurrentDbName());
        UsersSetting.SetDbName(app, db, "RENVAREL_SHARED", 22);
        // Overwrites the stored row in raw SQL. The next two reads still give RENVAREL_SHARED, so
        // they do not reread the table until CacheDbName reloads it for user 22.
        db.Database.ExecuteSqlRaw("update \"UsersSettings\" set \"Settings\" = 'CHANGED' where \"Id\" = '22#DbName:Development'");
        Assert.Equal("RENVAREL_SHARED", UsersSetting.GetDbName(app, db));
        Assert.Equal("RENVAREL_SHARED", db.GetCurrentDbName());
        UsersSetting.CacheDbName(app, db, 22);
        Assert.Equal("CHANGED", UsersSetting.GetDbName(app, db));
    }

    [Fact]
    public void SubjectsByRolesFollowsTheUsersRoles()
    {
        var (scope, db, app) = core.Scope(31);
        using var _s = scope;
        Mols(db, 31, 32);
        db.Users.AddRange(new User { Id = 31, Email = "a" }, new User { Id = 32, Email = "b" });
        var admin = new Role { Name = "admin" };
        var viewer = new Role { Name = "viewer" };
        db.Roles.AddRange(admin, viewer);
        db.Subjects.AddRange(new SUBJECT { SUBJECT_ID = 310, NAME = "s1" }, new SUBJECT { SUBJECT_ID = 311, NAME = "s2" });
        db.SaveChanges();
        // The links need the roles' generated Ids, which exist only after the SaveChanges above.
        db.UsersRoles.Add(new UsersRole { UserId = 31, RoleId = admin.Id });
        db.RolesObjects.AddRange(new RolesObject { RoleId = viewer.Id, MolId = 32, ObjectId = 311 },
            new RolesObject { RoleId = viewer.Id, MolId = 31, ObjectId = 310 });
        db.SaveChanges();

        // User 31 holds admin through UsersRoles and gets every subject. User 32 has no role row
        // and gets only 311, the object that a viewer RolesObject lists for MOL 32.
        Assert.Equal(db.Subjects.Select(x => x.SUBJECT_ID).OrderBy(x => x), db.SubjectsByRoles("admin,viewer").OrderBy(x => x));
        app.LogonAs(32);
        Assert.Equal(new[] { 311 }, db.SubjectsByRoles("admin,viewer"));
    }

    [Fact]
    public void AddThemeUniqueReturnsTheTalkOfAKeyOrAddsOne()
    {
        var (scope, db, _) = core.Scope(41);
        using var _s = scope;
        Mols(db, 41);

        // The key "doc%2042" is stored as "doc 42", and MOL_ID comes from the logged-on user 41.
        var talk = db.AddThemeUnique(new TALK { KEY = "doc%2042", SUBJECT = "first" });
        // The same key finds the first talk and returns it unchanged, still with subject "first".
        var again = db.AddThemeUnique(new TALK { KEY = "doc 42", SUBJECT = "second" });

        Assert.Equal("doc 42", talk.KEY);
        Assert.Equal(41, talk.MOL_ID);
        Assert.Equal(talk.TALK_ID, again.TALK_ID);
        Assert.Equal("first", again.SUBJECT);
    }

    [Fact]
    public async Task ObjectsAreRegisteredOnceAndShared()
    {
        var (scope, db, _) = core.Scope(51);
        using var _s = scope;
        Mols(db, 51, 52);

        // The first call registers owner DOC 5 and returns its id. A repeat for that owner returns
        // the same id without a second row, and owner 6, never registered and passed without a
        // name, gives null.
        var id = db.ObjGetId(new ObjRegisterClass { OwnerType = "DOC", OwnerId = 5, OwnerName = "doc 5" });
        Assert.NotNull(id);
        Assert.Equal(id, db.ObjGetId(new ObjRegisterClass { OwnerType = "DOC", OwnerId = 5 }));
        Assert.Null(db.ObjGetId(new ObjRegisterClass { OwnerType = "DOC", OwnerId = 6 }));
        Assert.Equal(1, db.Objects.Count(x => x.OWNER_TYPE == "DOC"));

        db.ObjectsContents.Add(new OBJS_CONTENT { OBJ_UID = id.Value, CONTENT = "old" });
        db.SaveChanges();
        db.ObjSetContent(id.Value, "new");
        // An id with no content row is ignored and no row is added, so exactly one content row
        // remains.
        db.ObjSetContent(id.Value + 1000, "none");
        Assert.Equal("new", db.ObjectsContents.AsNoTracking().Single(x => x.OBJ_UID == id).CONTENT);
        Assert.Equal(1, db.ObjectsContents.Count());

        var group = new MOLS_GROUP { MOL_NODE_ID = 53, NAME = "a group" };
        db.MolsGroups.Add(group);
        db.ObjectsShares.AddRange(new OBJS_SHARE { OBJ_UID = id.Value, MOL_ID = 52 }, new OBJS_SHARE { OBJ_UID = id.Value, MOL_NODE_ID = 53 });
        db.SaveChanges();
        // The group's share comes first; the MOL share has no node id and maps to 0 here.
        Assert.Equal(new[] { 53, 0 }, (await db.ObjGetShare(id.Value)).Select(x => x.MOL_NODE_ID ?? 0));
    }

    [Fact]
    public async Task QueueStatesAndClearing()
    {
        var (scope, db, _) = core.Scope(61);
        using var _s = scope;
        Mols(db, 61, 62);
        // Rows started a minute ago; finished rows end five seconds later.
        var start = DateTime.Now.AddMinutes(-1);
        AppQueue Row(int id, string thread, int mol, bool ended, string errors = null) => new AppQueue
        {
            QUEUE_ID = Guid.NewGuid(), ID = id, GROUP_NAME = "g", DBNAME = "RENVAREL_TEST", THREAD_ID = thread, MOL_ID = mol,
            NAME = $"step {id}", PROCESS_START = start, PROCESS_END = ended ? start.AddSeconds(5) : null, ERRORS = errors,
            PROCESS_PROGRESS = 40, NOTE = "note"
        };
        var running = Row(4, "t1", 61, false);
        // Rows 1 to 3 have ended and row 4 is running. Rows 2 and 3 failed, and row 3 belongs to
        // thread t2 and MOL 62.
        db.AppQueues.AddRange(Row(1, "t1", 61, true), Row(2, "t1", 61, true, "failed"), Row(3, "t2", 62, true, "failed"), running);
        db.SaveChanges();
        var manager = new AppQueueManager(db);

        var state = manager.GetState("g");
        // Progress is ended rows over all rows of the group: 3 of 4 is 0.75. Label and item
        // progress are expected from the running row, "step 4" at 40.
        Assert.Equal(0.75, state.Progress);
        Assert.Equal("step 4", state.Label);
        Assert.Equal(40, state.ItemPogress);
        // A group with no rows counts as complete.
        Assert.Equal(1.0, manager.GetState("empty").Progress);
        // The group counts as open while a row has no PROCESS_END; once row 4 ends, it returns
        // null.
        Assert.NotNull(manager.GetOpenedGroup("g"));
        Assert.Equal("mol 61", manager.GetQueueState(running.QUEUE_ID).MOL.NAME);

        running.PROCESS_END = DateTime.Now;
        db.SaveChanges();
        Assert.Null(manager.GetOpenedGroup("g"));

        // For thread t1 and MOL 61 only failed row 2 goes; row 1, row 4 and t2's row 3 stay.
        manager.ClearThreadState("t1", 61);
        Assert.Equal(new[] { 1, 3, 4 }, db.AppQueues.Select(x => x.ID).OrderBy(x => x));
        // With "all" and explicit ids, rows 1 and 3 are removed even though row 3 belongs to t2
        // and MOL 62.
        manager.ClearThreadState("all", 61, new[] { 1, 3 });
        Assert.Equal(new[] { 4 }, db.AppQueues.Select(x => x.ID));
        Assert.Equal(new[] { 4 }, manager.GetThreadState("t1").Select(x => x.ID));
    }

    /// <summary>
    /// The state follows start, end, duration and errors: no start gives running-wait, start
    /// without end gives running, both with duration 5 give completed, duration 0 gives undefined,
    /// and errors give error.
    /// </summary>
    [Theory]
    [InlineData(null, null, null, null, "running-wait")]
    [InlineData(0, null, null, null, "running")]
    [InlineData(0, 5, 5, null, "completed")]
    [InlineData(0, 5, 0, null, "undefined")]
    [InlineData(0, 5, 5, "failed", "error")]
    public void QueueRowState(int? startSeconds, int? endSeconds, int? duration, string errors, string state)
    {
        var row = new AppQueue { PROCESS_DURATION = duration, ERRORS = errors };
        // Only whether a value is given matters: start is ADD_DATE plus 3 s and end ADD_DATE plus
        // 8 s, so LAG_START is 3.
        row.PROCESS_START = startSeconds.HasValue ? row.ADD_DATE.AddSeconds(3) : null;
        row.PROCESS_END = endSeconds.HasValue ? row.ADD_DATE.AddSeconds(8) : null;

        Assert.Equal(state, row.STATE);
        Assert.Equal(startSeconds.HasValue ? 3 : null, row.LAG_START);
    }
}
