/*
 * Reads the database kind and the Default connection string from configuration on every call;
 * nothing is cached, so each call sees the current configuration values.
 */
using Microsoft.Extensions.Configuration;

namespace Renvarel.Context;

public enum DatabaseTypes
{
    MsSql,
    PostgreSql
}

/// <summary>
/// Database settings: DatabaseType and ConnectionStrings:Default.
/// </summary>
public class DbContextConfig
{
    private readonly IConfiguration configuration;

    public DbContextConfig(IConfiguration configuration)
    {
        this.configuration = configuration;
    }

    public DatabaseTypes DatabaseType()
    {
        // Enum.Parse matches member names case-sensitively and throws when the setting is missing
        // or names no member.
        return Enum.Parse<DatabaseTypes>(configuration["DatabaseType"]);
    }

    public string ConnectionString()
    {
        return configuration.GetConnectionString("Default");
    }
}
