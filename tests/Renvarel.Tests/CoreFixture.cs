using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Renvarel.Context;
using Renvarel.Core;

namespace Renvarel.Tests;

/// <summary>
/// The Updater's own AppDbContext and Application, on a database whose tables EF creates from the
/// model (the PostgreSQL of .ci/run).
/// </summary>
public class CoreFixture : UpdaterFactory
{
    public CoreFixture()
    {
        Settings["ConnectionStrings:Default"] = "Host=127.0.0.1;Port=5432;Database=RENVAREL_CORE;Username=renvarel;Password=renvarel";
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        db.Database.EnsureDeleted();
        db.Database.EnsureCreated();
    }

    /// <summary>A request scope: its context and Application, with the user set by LogonAs.</summary>
    public (IServiceScope scope, AppDbContext db, Application app) Scope(int? userId = 1)
    {
        var scope = Services.CreateScope();
        var app = scope.ServiceProvider.GetRequiredService<Application>();
        if (userId.HasValue)
            app.LogonAs(userId.Value);
        return (scope, scope.ServiceProvider.GetRequiredService<AppDbContext>(), app);
    }
}
