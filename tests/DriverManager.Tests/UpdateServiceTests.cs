/*
 * Runs the self-update client against the in-process server shared through the "server"
 * collection. The test publishes release archives, checks which one is offered, downloads it and
 * verifies its hash.
 */
namespace DriverManager.Tests;

[Collection("server")]
public class UpdateServiceTests(ServerFixture server)
{
    [Fact]
    public async Task NewerReleaseIsOfferedDownloadedAndVerified()
    {
        // With no releases folder yet, the check offers nothing.
        Assert.Null(await UpdateService.CheckAsync(server.Url, new Version(1, 0, 0, 0)));

        Directory.CreateDirectory(server.Releases);
        File.WriteAllText(Path.Combine(server.Releases, "DriverManager-1.2.0.zip"), "old release");
        File.WriteAllText(Path.Combine(server.Releases, "DriverManager-1.10.0.zip"), "new release");

        // Version 1.10 is offered over 1.2, so versions are compared as numbers rather than as
        // text; checking from the offered version itself returns null.
        var info = await UpdateService.CheckAsync(server.Url, new Version(1, 0, 0, 0));
        Assert.NotNull(info);
        Assert.Equal(new Version(1, 10, 0), info.Version);
        Assert.Null(await UpdateService.CheckAsync(server.Url, new Version(1, 10, 0)));

        var file = Path.Combine(server.NewFolder(), "bundle.zip");
        await UpdateService.DownloadAsync(info.BundleUrl, file, new Progress<int>(), CancellationToken.None);
        Assert.Equal("new release", File.ReadAllText(file));
        Assert.True(await UpdateService.VerifyHashAsync(file, info.ExpectedHash));

        // Appending one character changes the file's hash, so verification against the offered
        // hash fails.
        File.AppendAllText(file, "!");
        Assert.False(await UpdateService.VerifyHashAsync(file, info.ExpectedHash));
    }
}
