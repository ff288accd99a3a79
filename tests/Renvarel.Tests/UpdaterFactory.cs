/*
 * Hosts the Updater in memory for tests and gives them process, Docker and stream helpers.
 * UpdaterFactory applies its Settings when the host is first built, so a subclass fills Settings
 * before touching Services or a client, as CoreFixture does. Stream parses server-sent events as
 * JSON, and DockerCli always targets one TCP endpoint. Tests in this assembly run one at a time.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renvarel.Tests;

/// <summary>
/// The Updater as Program.cs joins it, with settings of the test on top of appsettings.json.
/// </summary>
public class UpdaterFactory : WebApplicationFactory<Renvarel.Updater.Program>
{
    public readonly Dictionary<string, string> Settings = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var setting in Settings)
            builder.UseSetting(setting.Key, setting.Value);
    }
}

public static class Host
{
    public const string Docker = "tcp://127.0.0.1:2375";

    /// <summary>Runs a program and returns what it wrote; throws when it fails.</summary>
    public static string Run(string cmd, string args, string stdinFile = null)
    {
        // Stdin is redirected only when a file is given; otherwise the child inherits it.
        var info = new ProcessStartInfo(cmd, args) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = stdinFile != null };
        using var process = Process.Start(info);
        if (stdinFile != null)
        {
            using (var input = File.OpenRead(stdinFile))
                input.CopyTo(process.StandardInput.BaseStream);
            process.StandardInput.Close();
        }
        // Stdout is read in the background while stderr is read here, so a child filling either
        // pipe cannot stall.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A nonzero exit throws with stderr as the message, and stdout is dropped.
        if (process.ExitCode != 0)
            throw new Exception($"{cmd} {args}: {error}");
        return output.Result;
    }

    public static string DockerCli(string args, string stdinFile = null) => Run("docker", $"-H {Docker} {args}", stdinFile);

    /// <summary>
    /// Posts json and reads the answer as a browser's EventSource would: the data of each
    /// server-sent event, parsed; the stream ends with END.
    /// </summary>
    public static async Task<List<JsonElement>> Stream(this HttpClient client, string url, string json = "")
    {
        var answer = await client.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
        Assert.Equal("text/event-stream", answer.Content.Headers.ContentType?.MediaType);
        // Events are split on blank lines, only data: blocks are kept, and Substring(6) skips that
        // prefix.
        var events = (await answer.Content.ReadAsStringAsync()).Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
            .Where(x => x.StartsWith("data: "))
            .Select(x => JsonDocument.Parse(x.Substring(6)).RootElement)
            .ToList();
        Assert.Equal("END", events.Last().Text("Op"));
        return events;
    }

    /// <summary>
    /// Null when the property is missing or not a JSON string.
    /// </summary>
    public static string Text(this JsonElement e, string name) =>
        e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    public static string TempFolder()
    {
        // The GUID keeps each folder name unique.
        var folder = Path.Combine(Path.GetTempPath(), "renvarel-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
