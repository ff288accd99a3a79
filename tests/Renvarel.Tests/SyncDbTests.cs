/*
 * Drives the database install and migration API of the Updater against PostgreSQL. SyncDbFixture
 * copies the Patches folder into a temporary folder once per test class, and each test makes that
 * folder the working folder, clears _install down to its migrations script and writes its own SQL
 * files. Scripts record what ran into a log table that Steps reads back through Db, which points a
 * fresh context at RENVAREL_TEST. The tests then check the streamed events, the order and result
 * of pending migrations, GO batch splitting, per-database markers and refused patch versions.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Renvarel.Context;
using Xunit;

namespace Renvarel.Tests;

/// <summary>
/// The Updater on the PostgreSQL of .ci/run. During a test the working folder holds a copy of
/// Renvarel.Updater's Patches, so each test can add install scripts of its own.
/// </summary>
public class SyncDbFixture : UpdaterFactory
{
    public readonly string Folder = Host.TempFolder();
    /// <summary>
    /// Five levels up from the test output folder, then into Renvarel.Updater/Patches.
    /// </summary>
    private static readonly string Patches = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../Renvarel.Updater/Patches"));

    public SyncDbFixture()
    {
        // cp -r copies the whole folder once per fixture, so the tests edit the copy and never the
        // source.
        Host.Run("cp", $"-r {Patches} {Folder}/Patches");
    }

    public T Db<T>(Func<AppDbContext, T> action)
    {
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // The connection is opened by hand so ChangeDatabase can switch it, and EF Core leaves a
        // connection it did not open itself open, so the action's queries run in RENVAREL_TEST.
        db.Database.OpenConnection();
        db.Database.GetDbConnection().ChangeDatabase("RENVAREL_TEST");
        return action(db);
    }
}

public class SyncDbTests : IClassFixture<SyncDbFixture>, IDisposable
{
    private readonly string startFolder = Directory.GetCurrentDirectory();
    private readonly SyncDbFixture fixture;
    private readonly HttpClient client;
    private readonly string install;

    public SyncDbTests(SyncDbFixture fixture)
    {
        this.fixture = fixture;
        client = fixture.CreateClient();
        // The working folder is process-wide state; Dispose puts back the one saved in
        // startFolder.
        Directory.SetCurrentDirectory(fixture.Folder);
        install = Path.Combine(fixture.Folder, "Patches", "_install");
        // Only files ending in migrations.sql survive, so each test starts with that script alone
        // and adds its own.
        foreach (var file in Directory.GetFiles(install).Where(x => !x.EndsWith("migrations.sql")))
            File.Delete(file);
    }

    public void Dispose() => Directory.SetCurrentDirectory(startFolder);

    private Task<List<JsonElement>> Install() =>
        client.Stream("api/syncdb/install", JsonSerializer.Serialize(new { DbName = "RENVAREL_TEST" }));

    /// <summary>SQL that makes the empty table that a test's scripts log their steps to (read by Steps).</summary>
    private static string CreateLog(string table) => $"drop table if exists {table};\ncreate table {table}(id serial, step text)";

    private static StringContent Json(object value) => new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");

    /// <summary>
    /// Inserts a pending migration through Db, so the row goes to RENVAREL_TEST, and returns the id
    /// the database assigned on save.
    /// </summary>
    private int AddMigration(string patch, string commandText) => fixture.Db(db =>
    {
        var row = new Migration { PatchName = patch, ItemName = "item.sql", CommandText = commandText, AddDate = DateTime.Now };
        db.Migrations.Add(row);
        db.SaveChanges();
        return row.Id;
    });

    /// <summary>The steps a test's scripts wrote into a log table, in order.</summary>
    private List<string> Steps(string table) => fixture.Db(db =>
        db.Database.SqlQueryRaw<string>($"select step as \"Value\" from {table} order by id").ToList());

    [Fact]
    public async Task InstallRunsPreinstallFirstAndPostinstallLast()
    {
        File.WriteAllText($"{install}/postinstall.sql", "insert into install_log(step) values('post')");
        File.WriteAllText($"{install}/preinstall.sql", CreateLog("install_log"));
        File.WriteAllText($"{install}/a.sql", "insert into install_log(step) values('a')");
        File.WriteAllText($"{install}/_skip.sql", "insert into install_log(step) values('skip')");

        // The second install must also finish without errors; preinstall drops and recreates
        // install_log, so Steps sees only that second run.
        var events = await Install();
        Assert.DoesNotContain(await Install(), x => x.Text("Error") != null);

        var ops = events.Select(x => x.Text("Op")).ToList();
        Assert.Equal("Installing database RENVAREL_SHARED ...", ops[0]);
        Assert.Contains("Installing database RENVAREL_TEST ...", ops);
        // Five files: the four written here plus the kept migrations script.
        Assert.Contains(events, x => x.Text("RegNum") == "5 SQL-script files loaded.");
        Assert.Contains("Skipped _skip.sql", ops);
        Assert.Contains("Run a.sql ...", ops);
        Assert.DoesNotContain(events, x => x.Text("Error") != null);
        // a.sql can insert only because preinstall made the table first, and post follows it, so
        // this order shows preinstall ran first and postinstall last; _skip.sql added nothing.
        Assert.Equal(new[] { "a", "post" }, Steps("install_log"));
    }

    [Fact]
    public async Task AFailingScriptEndsTheInstall()
    {
        File.WriteAllText($"{install}/preinstall.sql", CreateLog("install_log"));
        File.WriteAllText($"{install}/a.sql", "insert into no_such_table values(1)");
        File.WriteAllText($"{install}/b.sql", "insert into install_log(step) values('b')");
        File.WriteAllText($"{install}/postinstall.sql", "insert into install_log(step) values('post')");

        var events = await Install();

        // a.sql fails on the missing table: there is exactly one error event, b.sql never runs,
        // and postinstall never logs.
        Assert.Contains("no_such_table", Assert.Single(events, x => x.Text("Error") != null).Text("Error"));
        Assert.DoesNotContain(events, x => x.Text("Op") == "Run b.sql ...");
        Assert.Empty(Steps("install_log"));
    }

    [Fact]
    public async Task DatabasesListsTheRows()
    {
        await Install();
        using (var scope = fixture.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // The table is emptied first so the endpoint's answer holds exactly the one row added
            // here.
            db.AppDatabases.RemoveRange(db.AppDatabases);
            db.AppDatabases.Add(new APP_DATABASE { NAME = "RENVAREL_TEST", SHORT_NAME = "test", IS_DEFAULT = true });
            db.SaveChanges();
        }

        var rows = JsonDocument.Parse(await client.GetStringAsync("api/syncdb/databases")).RootElement;

        Assert.Equal("RENVAREL_TEST", Assert.Single(rows.EnumerateArray()).Text("NAME"));
    }

    [Fact]
    public async Task PendingMigrationsAreOrderedByPatchThenId()
    {
        await Install();
        // Starting from an empty Migrations table makes the four rows below the whole set.
        fixture.Db(db => db.Database.ExecuteSqlRaw("delete from \"Migrations\""));
        var b1 = AddMigration("2.0", "select 1");
        var a1 = AddMigration("1.0", "select 1");
        var b2 = AddMigration("2.0", "select 1");
        var done = AddMigration("1.0", "select 1");
        // Setting ProcessDate on done leaves it out of the pending list and the count.
        fixture.Db(db => db.Database.ExecuteSqlRaw("update \"Migrations\" set \"ProcessDate\" = now() where \"Id\" = {0}", done));

        var rows = JsonDocument.Parse(await client.GetStringAsync("api/syncdb?DbName=RENVAREL_TEST")).RootElement;

        // Patch 1.0 comes before 2.0 whatever the insert order, and within 2.0 the lower id, b1,
        // comes first.
        Assert.Equal(new[] { a1, b1, b2 }, rows.GetProperty("Data").EnumerateArray().Select(x => x.GetProperty("Id").GetInt32()));
        Assert.Equal(3, rows.GetProperty("TotalItems").GetInt32());
    }

    private async Task<JsonElement> Execute(int id)
    {
        var answer = await client.PostAsync("api/syncdb/execute", Json(new { Id = id, DbName = "RENVAREL_TEST", PatchName = "x" }));
        return JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement;
    }

    [Fact]
    public async Task ExecuteRunsGoBatchesAndKeepsErrors()
    {
        await Install();
        fixture.Db(db => db.Database.ExecuteSqlRaw(CreateLog("exec_log")));
        // Batches split on a line holding only go, written as Go, go or GO, with \r\n or \n around
        // it: '1' runs, the select fails, '3' runs because "-- go" trails other text and does not
        // split, and the last batch holds both '4' and '5'.
        var id = AddMigration("1.0", "insert into exec_log(step) values('1')\r\nGo\r\nselect * from no_such_table\ngo\n" +
            "insert into exec_log(step) values('3') -- go\nGO\ninsert into exec_log(step) values('4')\n  go  \ninsert into exec_log(step) values('5')");

        var row = await Execute(id);

        Assert.Contains("no_such_table", row.Text("Errors"));
        Assert.True(row.GetProperty("TimeProcessed").GetInt32() >= 0);
        Assert.NotNull(fixture.Db(db => db.Migrations.Single(x => x.Id == id).ProcessDate));
        // A failing batch leaves later ones running; "  go  " does not split, so its batch fails whole.
        Assert.Equal(new[] { "1", "3" }, Steps("exec_log"));
    }

    [Fact]
    public async Task ExecuteRunsOnlyOnTheMarkedDatabases()
    {
        await Install();
        fixture.Db(db => db.Database.ExecuteSqlRaw(CreateLog("exec_log")));
        // The first comment line names the databases a migration may run on, separated by |; a
        // migration not marked for RENVAREL_TEST is reported as skipped and runs nothing.
        var skipped = AddMigration("1.0", "-- dbcontext: OTHER\ninsert into exec_log(step) values('skipped')");
        var applied = AddMigration("1.0", "-- dbcontext: OTHER | RENVAREL_TEST\ninsert into exec_log(step) values('applied')");

        Assert.Equal("skipped", (await Execute(skipped)).Text("Results"));
        Assert.Null((await Execute(applied)).Text("Errors"));
        Assert.Equal(new[] { "applied" }, Steps("exec_log"));
        Assert.Equal("Patch not found", (await Execute(int.MaxValue)).Text("Errors"));
    }

    [Fact]
    public async Task UploadSkipsArchiveAndInstallThenRefusesAVersionOutsidePatches()
    {
        // The archive and _install versions are passed over without error, so the refusal names
        // only ../x, which climbs out of Patches.
        var answer = await client.PostAsync("api/syncdb/upload", Json(new { DbNames = new[] { "RENVAREL_TEST" }, Patches = new[] { new { Version = "archive/../../x" }, new { Version = "_install/../../x" }, new { Version = "../x" } } }));

        Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
        Assert.Equal("Invalid patch version ../x", await answer.Content.ReadAsStringAsync());
    }
}
