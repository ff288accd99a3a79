using System.Net;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Renvarel.Tests;

/// <summary>
/// Busybox images made here, labelled as the code filters them, saved as image files and pushed
/// to the registry on 127.0.0.1:5001; a patch folder root of the test's own.
/// </summary>
public class DockerFixture : UpdaterFactory
{
    /// <summary>
    /// The fixture's working folder holds the root filesystem, the tar files and the Patches root.
    /// </summary>
    public readonly string Folder = Host.TempFolder();
    public string PatchRoot => Path.Combine(Folder, "Patches");

    public DockerFixture()
    {
        // A sleep link to busybox lets the image's CMD /bin/sleep 3600 keep started containers
        // running for an hour.
        var rootfs = Path.Combine(Folder, "rootfs");
        Directory.CreateDirectory(Path.Combine(rootfs, "bin"));
        File.Copy("/bin/busybox", Path.Combine(rootfs, "bin/busybox"));
        File.CreateSymbolicLink(Path.Combine(rootfs, "bin/sleep"), "busybox");
        Host.Run("tar", $"-C {rootfs} -cf {Folder}/rootfs.tar .");
        // The engine is the tests' own: start from no containers and no images.
        foreach (var id in Host.DockerCli("ps -aq").Split('\n', StringSplitOptions.RemoveEmptyEntries))
            Host.DockerCli($"rm -f {id}");
        // With -a, prune removes every image without a container, not only dangling ones.
        Host.DockerCli("system prune -af");
        foreach (var name in new[] { "renvarel-web", "renvarel-other", "renvarel-cloud" })
        {
            // Each image carries the service and project labels; renvarel-old below gets a service
            // label but no project label.
            Host.DockerCli($"import -c \"LABEL com.docker.compose.service={name} com.docker.compose.project=renvarel\" " +
                $"-c \"CMD [\\\"/bin/sleep\\\",\\\"3600\\\"]\" - {name}:latest", $"{Folder}/rootfs.tar");
        }
        // A pulled image whose tag a newer image took over: it keeps no tag at all.
        Host.DockerCli("import -c \"LABEL com.docker.compose.service=renvarel-old\" - 127.0.0.1:5001/renvarel-old", $"{Folder}/rootfs.tar");
        Host.DockerCli("push 127.0.0.1:5001/renvarel-old");
        Host.DockerCli("rmi 127.0.0.1:5001/renvarel-old");
        Host.DockerCli("pull 127.0.0.1:5001/renvarel-old");
        // Tagging renvarel-web with the same name moves the tag off the pulled image. The
        // following rmi only untags renvarel-web, so the pulled image keeps its registry origin
        // but has no tag.
        Host.DockerCli("tag renvarel-web 127.0.0.1:5001/renvarel-old");
        Host.DockerCli("rmi 127.0.0.1:5001/renvarel-old");
        // These tar files feed the load and create tests.
        Host.DockerCli($"save -o {Folder}/web.tar renvarel-web:latest");
        Host.DockerCli($"save -o {Folder}/other.tar renvarel-other:latest");
        Host.DockerCli("tag renvarel-cloud:latest 127.0.0.1:5001/renvarel-cloud:latest");
        Host.DockerCli("push 127.0.0.1:5001/renvarel-cloud:latest");
        // After this the cloud image exists only in the registry, so tests that need it pull it.
        Host.DockerCli("rmi renvarel-cloud:latest 127.0.0.1:5001/renvarel-cloud:latest");
        Settings["PatchInfo:FolderRoot"] = PatchRoot;
    }

    /// <summary>
    /// Containers from the image are removed first so none holds it. The image is removed only when
    /// a latest tag is listed, so a missing image raises no error.
    /// </summary>
    public static void RemoveImage(string name)
    {
        foreach (var id in Host.DockerCli($"ps -aq --filter ancestor={name}").Split('\n', StringSplitOptions.RemoveEmptyEntries))
            Host.DockerCli($"rm -f {id}");
        if (Host.DockerCli($"images -q {name}:latest").Trim() != "")
            Host.DockerCli($"rmi -f {name}");
    }

    /// <summary>
    /// The anchored filter ^/name$ matches exactly that container, whose name carries a leading
    /// slash; an empty answer means no such container. The quadruple braces in the interpolated
    /// string yield docker's {{.State}} template.
    /// </summary>
    public static string State(string name) => Host.DockerCli($"ps -a --filter name=^/{name}$ --format {{{{.State}}}}").Trim();

    /// <summary>Writes a patch folder: patch-info.json, one json per image, and the image files.</summary>
    public void Patch(string version, params (string image, string file)[] images)
    {
        var folder = Path.Combine(PatchRoot, version);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "patch-info.json"), $"{{\"Readme\":\"patch {version}\"}}");
        foreach (var (image, file) in images)
        {
            // Each image json maps container port 80/tcp to host port 8080 with AutoStart set.
            File.WriteAllText(Path.Combine(folder, image + ".json"), JsonSerializer.Serialize(new
            {
                ImageName = image,
                ImageFile = new { FileName = file, ContainerPort = "80/tcp", HostPort = "8080", AutoStart = true }
            }));
            var source = Path.Combine(Folder, file);
            // A missing source file is skipped, so a patch can describe an image without shipping
            // its file.
            if (File.Exists(source))
                File.Copy(source, Path.Combine(folder, file), true);
        }
    }
}

public class DockerTests : IClassFixture<DockerFixture>
{
    private readonly DockerFixture docker;
    private readonly HttpClient client;

    public DockerTests(DockerFixture docker)
    {
        this.docker = docker;
        client = docker.CreateClient();
    }

    private async Task<JsonElement> Get(string url) => JsonDocument.Parse(await client.GetStringAsync(url)).RootElement;

    [Fact]
    public async Task VersionAnswersTheEngine()
    {
        var version = await Get("api/docker/version");
        // The test pins the API version the engine reports through the endpoint.
        Assert.Equal("1.41", version.GetProperty("ApiVersion").GetString());
    }

    [Fact]
    public async Task ImagesAreListedAndFiltered()
    {
        // Removing and then pulling leaves the cloud image present under its registry name,
        // whatever earlier tests did.
        DockerFixture.RemoveImage("127.0.0.1:5001/renvarel-cloud");
        Host.DockerCli("pull 127.0.0.1:5001/renvarel-cloud");

        var all = (await Get("api/docker/images/list")).EnumerateArray().ToList();
        // An untagged image may answer RepoTags null or [].
        Assert.Contains(all, x => x.GetProperty("RepoTags").ValueKind == JsonValueKind.Array
            && x.GetProperty("RepoTags").EnumerateArray().Any(t => t.GetString() == "renvarel-web:latest"));

        var renvarel = (await Get("api/docker/images/renvarel")).EnumerateArray().ToList();
        // Only the registry-named image is cloud. The untagged renvarel-old image is listed with a
        // null ImageName and is not counted as cloud, although it was pulled.
        Assert.False(renvarel.Single(x => x.Text("ImageName") == "renvarel-web:latest").GetProperty("IsCloud").GetBoolean());
        Assert.True(renvarel.Single(x => x.Text("ImageName") == "127.0.0.1:5001/renvarel-cloud:latest").GetProperty("IsCloud").GetBoolean());
        Assert.False(renvarel.Single(x => x.Text("ImageName") == null).GetProperty("IsCloud").GetBoolean());

        var found = (await Get("api/docker/images/search?imageName=renvarel-other")).EnumerateArray().ToList();
        // A search by service name finds only renvarel-other, with that name as its tag.
        Assert.Equal("renvarel-other", Assert.Single(found).Text("ImageTag"));
    }

    [Fact]
    public async Task LoadFileReplacesTheOlderImage()
    {
        var before = Host.DockerCli("images -q renvarel-other").Trim();
        // Loads the same tar again. The test expects the answer to mention Deleted and the image
        // id to be unchanged, since the file holds the same image.
        var answer = await client.PostAsync($"api/docker/images/load/file?fileName={docker.Folder}/other.tar&imageName=renvarel-other", null);
        answer.EnsureSuccessStatusCode();
        Assert.Contains("Deleted", await answer.Content.ReadAsStringAsync());
        Assert.Equal(before, Host.DockerCli("images -q renvarel-other").Trim());
    }

    [Fact]
    public async Task LoadCloudPullsThroughTheConfiguredCommands()
    {
        DockerFixture.RemoveImage("127.0.0.1:5001/renvarel-cloud");
        var body = new StringContent("{\"RepositoryName\":\"127.0.0.1:5001\",\"ImageName\":\"renvarel-cloud\"}", Encoding.UTF8, "application/json");
        (await client.PostAsync("api/docker/images/load/cloud", body)).EnsureSuccessStatusCode();
        // The pull goes through the command list configured for cloud loads.
        Assert.NotEqual("", Host.DockerCli("images -q 127.0.0.1:5001/renvarel-cloud:latest").Trim());

        DockerFixture.RemoveImage("127.0.0.1:5001/renvarel-cloud");
        var bad = new StringContent("{\"RepositoryName\":\"127.0.0.1:5001\",\"ImageName\":\"renvarel-cloud;x\"}", Encoding.UTF8, "application/json");
        // An image name containing ';' answers 500 and pulls nothing.
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostAsync("api/docker/images/load/cloud", bad)).StatusCode);
        Assert.Equal("", Host.DockerCli("images -q 127.0.0.1:5001/renvarel-cloud:latest").Trim());
    }

    [Fact]
    public async Task ContainersAreCreatedStartedStoppedAndDeleted()
    {
        var create = await client.PostAsync(
            $"api/docker/images/create?ImageName=renvarel-web&ImageFile.FileName={docker.Folder}/web.tar&ImageFile.ContainerPort=80/tcp&ImageFile.HostPort=8080&ImageFile.AutoStart=true", null);
        create.EnsureSuccessStatusCode();
        // With AutoStart, the container created from the file runs, named after the image.
        Assert.Equal("running", DockerFixture.State("renvarel-web"));

        var found = (await Get("api/docker/containers/search?imageName=renvarel-web")).EnumerateArray().ToList();
        // The search result's ContainerName is expected to be renvarel, not the engine's name
        // renvarel-web.
        Assert.Equal("renvarel", Assert.Single(found).Text("ContainerName"));
        var list = (await Get("api/docker/containers/list")).EnumerateArray().ToList();
        // The list's ID and the search's ContainerId use the same form of id.
        Assert.Contains(list, x => x.GetProperty("ID").GetString() == found[0].Text("ContainerId"));

        // An existing container of the image is replaced.
        (await client.PostAsync("api/docker/containers/create?ImageName=renvarel-web&Name=renvarel-web2&ContainerPort=80/tcp&HostPort=8080", null)).EnsureSuccessStatusCode();
        // The old container is gone, and the new one is only created, not started, because no
        // AutoStart was given.
        Assert.Equal("", DockerFixture.State("renvarel-web"));
        Assert.Equal("created", DockerFixture.State("renvarel-web2"));

        // Exactly one container of the image remains: the new one.
        var id = Assert.Single((await Get("api/docker/containers/search?imageName=renvarel-web")).EnumerateArray()).Text("ContainerId");
        (await client.PostAsync($"api/docker/containers/start?containerId={id}", null)).EnsureSuccessStatusCode();
        Assert.Equal("running", DockerFixture.State("renvarel-web2"));
        (await client.PostAsync($"api/docker/containers/stop?containerId={id}", null)).EnsureSuccessStatusCode();
        Assert.Equal("exited", DockerFixture.State("renvarel-web2"));
        (await client.DeleteAsync($"api/docker/containers/delete?containerId={id}")).EnsureSuccessStatusCode();
        // An empty state means the container no longer exists.
        Assert.Equal("", DockerFixture.State("renvarel-web2"));
    }
}
