/*
 * Exercises list and logging helpers against the shared test database from core.Scope: a user-log
 * action filter that writes one row per request unless logging is off or the path is excluded, a
 * search that matches by id or by name up to a row limit, paging and sort arguments built by
 * DataSource, and dropping a context's pending changes. Each database test takes its own scope and
 * disposes it at the end.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Renvarel.Common;
using Renvarel.Context;
using Renvarel.Services;
using Xunit;

namespace Renvarel.Tests;

public partial class CoreDbTests
{
    /// <summary>
    /// Cases: logging on gives one row even when the action failed; logging off, or a path under
    /// the excluded prefix, gives none.
    /// </summary>
    [Theory]
    [InlineData("True", "/api/patch/list", false, 1)]
    [InlineData("True", "/api/patch/list", true, 1)]
    [InlineData("False", "/api/patch/list", false, 0)]
    [InlineData("True", "/api/excluded/list", false, 0)]
    public void UsersLogFilterWritesARowWhenLoggingIsOn(string logging, string path, bool failed, int rows)
    {
        // 71 is the user id that the last assertion expects on every log row.
        var (scope, db, app) = core.Scope(71);
        using var _s = scope;
        // ExcludedLogUrls:0 is the first element of the ExcludedLogUrls array in configuration
        // binding, and the /api/excluded/list case expects no row for it.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["UsersLogging"] = logging,
            ["ExcludedLogUrls:0"] = "/api/excluded"
        }).Build();
        var filter = new UsersLogActionFilter(scope.ServiceProvider.GetRequiredService<IWebHostEnvironment>(), configuration, app, db);
        var http = new DefaultHttpContext();
        http.Request.Path = path;
        http.Request.QueryString = new QueryString("?id=1");
        var action = new ActionContext(http, new RouteData(), new ActionDescriptor());
        // Clearing old rows first lets the row count be checked exactly.
        db.UsersLogs.RemoveRange(db.UsersLogs);
        db.SaveChanges();

        filter.OnActionExecuting(new ActionExecutingContext(action, new List<IFilterMetadata>(), new Dictionary<string, object>(), null));
        var executed = new ActionExecutedContext(action, new List<IFilterMetadata>(), null);
        if (failed)
        {
            // The action threw after adding a row: only the log row is saved.
            db.Mols.Add(new MOL { MOL_ID = 72, NAME = "partial" });
            executed.Exception = new InvalidOperationException();
        }
        filter.OnActionExecuted(executed);

        // Without a failure no MOL 72 is added, so this check only has force in the failed case.
        Assert.Null(db.Mols.AsNoTracking().FirstOrDefault(x => x.MOL_ID == 72));
        var logs = db.UsersLogs.AsNoTracking().ToList();
        Assert.Equal(rows, logs.Count);
        Assert.All(logs, x => Assert.Equal((71, path, "?id=1"), (x.UserId, x.Url, x.Request)));
    }

    [Fact]
    public void SearchListFindsByIdAndByNameUpToTheLimit()
    {
        var (scope, db, _) = core.Scope();
        using var _s = scope;
        Mols(db, Enumerable.Range(2000, 60).ToArray());

        // 2007 matches both as an id and inside the name of MOL 2007, and the result holds that
        // row twice.
        var byId = db.Mols.SearchList("2007", x => x.MOL_ID, x => x.NAME);
        Assert.Equal(2007, byId[0].MOL_ID);
        Assert.Equal(new[] { 2007, 2007 }, byId.Select(x => x.MOL_ID));
        // All 60 seeded names contain "mol 20", so the result is cut to LIST_LIMIT_ROWS and comes
        // back sorted by name.
        var byName = db.Mols.Where(x => x.MOL_ID >= 2000).SearchList("mol 20", x => x.MOL_ID, x => x.NAME);
        Assert.Equal(ListExtensions.LIST_LIMIT_ROWS, byName.Count);
        Assert.Equal(byName.OrderBy(x => x.NAME).Select(x => x.MOL_ID), byName.Select(x => x.MOL_ID));
        // ToListWithNoLock with a filter applies no row limit: all 60 rows come back.
        Assert.Equal(60, db.Mols.Where(x => x.MOL_ID >= 2000).ToListWithNoLock(x => x.NAME.StartsWith("mol")).Count);
    }

    [Fact]
    public void DataSourcePagesAndSorts()
    {
        // Page 3 with the 30 rows per page that MaximumRows shows starts at row 60, (3 − 1) × 30,
        // so CurrentPage counts from one.
        var source = new DataSource { CurrentPage = 3, SortField = "NAME", SortDirection = true };
        var args = new DataSourceSelectArguments();
        source.map2args(args);

        // An ascending sort leaves a trailing space after the field name; a descending one appends
        // DESC.
        Assert.Equal((60, 30, "NAME ", true), (args.StartRowIndex, args.MaximumRows, args.SortExpression, args.RetrieveTotalRowCount));
        Assert.Equal(60, source.StartRowIndex);
        source.SortDirection = false;
        Assert.Equal("NAME DESC", source.SortExpression);
    }

    [Fact]
    public void DetachAllEntitiesDropsPendingChanges()
    {
        var (scope, db, _) = core.Scope();
        using var _s = scope;
        // A modified tracked row and an added one are both pending; after DetachAllEntities,
        // SaveChanges writes neither of them.
        Mols(db, 81);
        db.Mols.Find(81).NAME = "changed";
        db.Mols.Add(new MOL { MOL_ID = 82, NAME = "new" });

        db.DetachAllEntities();
        db.SaveChanges();

        Assert.Equal("mol 81", db.Mols.Find(81).NAME);
        Assert.Null(db.Mols.Find(82));
    }
}
