/*
 * Runs the patch API against a real Docker host through DockerFixture. The constructor rebuilds
 * the patch folder before every test with three numbered patches, an archive folder and a folder
 * without patch info. The tests then list patches, publish them as streamed events, install and
 * uninstall the system volume, and archive a patch, checking Docker's own state through
 * Host.DockerCli after each step.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Renvarel.Tests;

public class PatchTests : IClassFixture<DockerFixture>
{
    private readonly DockerFixture docker;
    private readonly HttpClient client;

    public PatchTests(DockerFixture docker)
    {
        this.docker = docker;
        client = docker.CreateClient();
        // Clearing the folder first keeps patches written by earlier tests out of the list.
        if (Directory.Exists(docker.PatchRoot))
            Directory.Delete(docker.PatchRoot, true);
        docker.Patch("1.0.0", ("renvarel-web", "web.tar"), ("renvarel-other", "other.tar"));
        docker.Patch("2.0.0", ("renvarel-web", "web.tar"));
        docker.Patch("3.0.0", ("renvarel-missing", "missing.tar"));
        docker.Patch("Archive-1", ("renvarel-web", "web.tar"));
        Directory.CreateDirectory(Path.Combine(docker.PatchRoot, "no-info"));
    }

    private async Task<List<JsonElement>> Patches() =>
        JsonDocument.Parse(await client.GetStringAsync("api/patch")).RootElement.EnumerateArray().ToList();

    [Fact]
    public async Task ListMarksErrorsAndDisabledImages()
    {
        var patches = await Patches();
        // Archive-1 and the no-info folder are left out, leaving only the three versions in order.
        Assert.Equal(new[] { "1.0.0", "2.0.0", "3.0.0" }, patches.Select(x => x.Text("Version")));

        var first = patches[0].GetProperty("DockerImages").EnumerateArray().ToDictionary(x => x.Text("ImageName"));
        // renvarel-web, which 2.0.0 also ships, is marked disabled in 1.0.0, while renvarel-other
        // stays enabled.
        Assert.True(first["renvarel-web"].GetProperty("IsDisabled").GetBoolean());
        Assert.False(first["renvarel-other"].GetProperty("IsDisabled").GetBoolean());
        // Size is the tar's byte length divided by 1048576 (bytes per MiB), rounded to three
        // decimals.
        var size = Math.Round(new System.IO.FileInfo($"{docker.Folder}/other.tar").Length / 1048576.0, 3);
        Assert.Equal(size, first["renvarel-other"].GetProperty("ImageFile").GetProperty("ImageSizeMb").GetDouble());

        Assert.False(patches[1].GetProperty("IsError").GetBoolean());
        Assert.True(patches[2].GetProperty("IsError").GetBoolean());
        Assert.StartsWith("Cannot find image file", patches[2].GetProperty("DockerImages")[0].Text("Errors"));
    }

    [Fact]
    public async Task PublishCreatesEnabledContainersOnly()
    {
        // Removing both images first lets the test show that only the enabled one gets loaded and
        // started.
        DockerFixture.RemoveImage("renvarel-web");
        DockerFixture.RemoveImage("renvarel-other");
        var patches = (await Patches()).Take(1).ToList();

        var events = await client.Stream("api/patch/publish", JsonSerializer.Serialize(patches));

        Assert.Contains(events, x => x.Text("Op") == "1.0.0 skipped image renvarel-web (for future)");
        Assert.Single(events, x => x.Text("Op") == "1.0.0 started container - renvarel-other");
        Assert.Single(events, x => x.Text("Op") == "create container - renvarel-other");
        Assert.Contains(events, x => x.Text("RegNum") == "loading" && x.GetProperty("Percent").GetDouble() == 100);
        Assert.Equal("running", DockerFixture.State("renvarel-other"));
        // An empty images -q answer means renvarel-web was never loaded.
        Assert.Equal("", Host.DockerCli("images -q renvarel-web:latest").Trim());
    }

    /// <summary>
    /// Cases: a patch whose image file cannot be found, a version that climbs out of the patch
    /// folder, and an image file name that climbs out of it.
    /// </summary>
    [Theory]
    [InlineData("3.0.0", null)]
    [InlineData("../x", null)]
    [InlineData("2.0.0", "../web.tar")]
    public async Task PublishRefusesABadPatch(string version, string imageFile)
    {
        // The "../x" case starts from 2.0.0's JSON, whose version is then rewritten.
        var patch = (await Patches()).First(x => x.Text("Version") == (version == "../x" ? "2.0.0" : version));
        // Plain string replacement on the serialized JSON swaps in the bad version and file name;
        // with a null imageFile, web.tar is replaced by itself.
        var json = JsonSerializer.Serialize(new[] { patch })
            .Replace($"\"Version\":\"{patch.Text("Version")}\"", $"\"Version\":\"{version}\"")
            .Replace("\"FileName\":\"web.tar\"", $"\"FileName\":\"{imageFile ?? "web.tar"}\"");
        DockerFixture.RemoveImage("renvarel-web");

        var events = await client.Stream("api/patch/publish", json);

        // Each refusal gives exactly one error event and comes before any image is published.
        Assert.Single(events, x => x.Text("Error") != null);
        Assert.DoesNotContain(events, x => x.Text("Op")?.Contains("start publish image") == true);
        Assert.Equal("", Host.DockerCli("images -q renvarel-web:latest").Trim());
    }

    [Fact]
    public async Task InstallAndUninstallStreamTheCommandsOutput()
    {
        // install creates the renvarel-data volume and uninstall removes it, each streaming its
        // progress as events.
        var events = await client.Stream("api/patch/install");
        Assert.Contains(events, x => x.Text("Op") == "install system" && x.Text("Info") == "renvarel-data");
        Assert.Contains("renvarel-data", Host.DockerCli("volume ls -q"));

        events = await client.Stream("api/patch/uninstall");
        Assert.Contains(events, x => x.Text("Op") == "uninstall system" && x.Text("Info") == "renvarel-data");
        Assert.DoesNotContain("renvarel-data", Host.DockerCli("volume ls -q"));
    }

    [Fact]
    public async Task ArchiveMovesTheFolder()
    {
        var answer = await client.PostAsync("api/patch/archive", new StringContent("[{\"Version\":\"2.0.0\"}]", Encoding.UTF8, "application/json"));
        answer.EnsureSuccessStatusCode();
        Assert.True(Directory.Exists(Path.Combine(docker.PatchRoot, "Archives", "2.0.0")));
        Assert.DoesNotContain(await Patches(), x => x.Text("Version") == "2.0.0");

        // A version that leaves the patch folder is refused with a server error.
        answer = await client.PostAsync("api/patch/archive", new StringContent("[{\"Version\":\"../x\"}]", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.InternalServerError, answer.StatusCode);
    }
}
