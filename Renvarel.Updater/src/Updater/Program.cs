/*
 * Builds and runs the updater web host. It registers controllers, JWT bearer authentication, the
 * EF database context for the configured database type, Newtonsoft JSON and a singleton docker
 * service. The client is served from wwwclient, with index.html as the fallback. Startup stops
 * with a logged exception when no docker server URL is configured.
 */
using Renvarel.Context;
using Renvarel.Core;
using Renvarel.Docker;
using Renvarel.Identity;
using Docker.DotNet;
using Docker.DotNet.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Serialization;
using NLog;

namespace Renvarel.Updater;

public class Program
{
    private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args, 
            WebRootPath = @"wwwclient"
        });
        var services = builder.Services;
        var config = builder.Configuration;

        services.AddCors();
        services.AddControllers();
        services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
        services.AddSingleton<IConfiguration>(config);
        services.AddSingleton<DbContextConfig>();

        // Сервис для работы контекстом Application
        services.AddScoped<Application>();
        // Сервис для выполнения операций общих со всеми ядрами
        services.AddScoped<ApplicationCache>();
        services.AddAuthentication(x =>
            {
                x.DefaultAuthenticateScheme = "Bearer";
                x.DefaultChallengeScheme = "Bearer";
            })
            .AddJwtBearer(options =>
            {
                options.RequireHttpsMetadata = false;
                options.SaveToken = true;
                options.TokenValidationParameters = AuthHandler.ValidationOptions();
            });
        // Конфигурируем контекст
        var context = new DbContextConfig(config);
        services.AddDbContext<AppDbContext>(x =>
        {
            // Only MsSql and PostgreSql select a provider; any other value leaves the context
            // options without one.
            switch (context.DatabaseType())
            {
                case DatabaseTypes.MsSql:
                    x.UseSqlServer(context.ConnectionString(), o =>
                    {
                        o.UseCompatibilityLevel(120);
                    });                            
                    break;
                case DatabaseTypes.PostgreSql:
                    x.UseNpgsql(context.ConnectionString());
                    break;
            }
        });
        services.AddControllersWithViews().AddNewtonsoftJson(opt =>
        {
            if (opt.SerializerSettings.ContractResolver is DefaultContractResolver resolver)
            {
                // A null naming strategy keeps JSON property names exactly as declared in C#
                // instead of camel-casing them.
                resolver.NamingStrategy = null;
            }
        });

        try
        {
            // The URL is read twice, once for the check and once for the constructor. An empty or
            // missing value takes the throw below.
            if (!config.GetSection("DockerServer:Url").Get<string>().IsNullOrEmpty())
            {
                // Missing major or minor keys bind as 0. E.g. VersionMajor 1 and VersionMinor 41
                // give version 1.41.
                services.AddSingleton(new DockerService(config, 
                    config.GetSection("DockerServer:Url").Get<string>(),
                    new System.Version(
                        config.GetSection("DockerServer:VersionMajor").Get<int>(),
                        config.GetSection("DockerServer:VersionMinor").Get<int>()
                    )));
            }
            else
            {
                throw new Exception("DockerServer section required in your appsettings.json");
            }
        }
        catch (Exception e)
        {
            // The exception is logged and then rethrown, so the host never starts.
            logger.Error(e);
            throw;
        }

        var webApp = builder.Build();
        
        webApp.UseDefaultFiles();
        webApp.UseStaticFiles();

        webApp.UseRouting();        
        
        // Any request that matches no other endpoint is answered with index.html from the web
        // root.
        webApp.MapFallbackToFile("index.html");
        webApp.MapControllerRoute("default", "{controller}/{action}/{id?}");
        // CORS here allows any origin, header and method.
        webApp.UseCors(builder =>builder.AllowAnyHeader().AllowAnyMethod().AllowAnyOrigin());
        webApp.UseAuthentication();
        webApp.UseAuthorization();
        webApp.MapControllers();
        webApp.Run();
    }
}
