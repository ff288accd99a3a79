/*
 * Maps relative paths to file locations: MapAppPath under the server's content root, MapUrlPath
 * under the configured "Files" virtual directory for web clients.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

public static class IWebHostEnvironmentExtensions
{   // путь к файлу на стороне WEB сервера
    public static string MapAppPath(this IWebHostEnvironment env, string path)
    {
        // Drops one leading slash, because Path.Combine returns a rooted second argument unchanged
        // and would lose the content root.
        if (path[0] == '/')
            path = path.Substring(1);
        return Path.Combine(env.ContentRootPath, path);
    }
    // путь к файлу из веб-клиента
    public static string MapUrlPath(this IWebHostEnvironment env, IConfiguration configuration, string path, bool isLocal = false)
    {
        // In production "/Files/a.pdf" becomes "//a.pdf", and the next line strips every leading
        // slash to "a.pdf".
        if (env.IsProduction())
            path = path.Replace("Files/", "/", System.StringComparison.CurrentCultureIgnoreCase);
        path = Regex.Replace(path, @"^(/*)", "");
				return Path.Combine(isLocal ? "" : configuration.GetSection("VirtualDirectories")["Files"], path);
    }
}
