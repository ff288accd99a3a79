/*
 * Calls each controller's test endpoint on the in-memory server from UpdaterFactory and expects
 * its fixed started-ok text.
 */
using Xunit;

namespace Renvarel.Tests;

public class StartTests : IClassFixture<UpdaterFactory>
{
    private readonly UpdaterFactory factory;

    public StartTests(UpdaterFactory factory) => this.factory = factory;

    [Theory]
    [InlineData("api/docker/test", "DockerController started ok")]
    [InlineData("api/patch/test", "PatchController started ok")]
    public async Task ControllersAnswer(string url, string text)
    {
        var answer = await factory.CreateClient().GetStringAsync(url);
        Assert.Equal(text, answer);
    }
}
