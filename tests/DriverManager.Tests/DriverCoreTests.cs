/*
 * Tests DriverCore's packing and upload client against the in-process server from the shared
 * ServerFixture. The tests pack folders, upload them with the fixture's API key or a wrong one,
 * and check the outcome through VersionExistsAsync. Each test works in its own fresh folder and
 * uses its own category, model and version, so the shared server state does not couple them.
 */
using System.IO.Compression;
using DriverCore;

namespace DriverManager.Tests;

[Collection("server")]
public class DriverCoreTests(ServerFixture server)
{
    /// <summary>
    /// Makes a "driver" folder inside a fresh fixture folder, with one small text file for each
    /// name given.
    /// </summary>
    private string DriverFolder(params string[] files)
    {
        var dir = Path.Combine(server.NewFolder(), "driver");
        Directory.CreateDirectory(dir);
        foreach (var f in files) File.WriteAllText(Path.Combine(dir, f), "content of " + f);
        return dir;
    }

    [Fact]
    public async Task PackedFolderUploadsAndItsVersionExists()
    {
        var zip = DriverZipper.Pack(DriverFolder("x.inf", "x.sys"));
        var result = await ServerUploadClient.UploadAutoAsync(server.Url, ServerFixture.ApiKey, zip,
            "Printer", "Contoso", "Printer", "Laser 100", "1.2.0", displayName: "Contoso Laser 100");

        Assert.Equal((true, "Uploaded successfully."), result);
        Assert.True(await ServerUploadClient.VersionExistsAsync(server.Url, "Printer", "Contoso", "Printer", "Laser 100", "1.2.0"));
        // Only the uploaded version counts; a different version of the same model reports false.
        Assert.False(await ServerUploadClient.VersionExistsAsync(server.Url, "Printer", "Contoso", "Printer", "Laser 100", "1.3.0"));
    }

    [Fact]
    public async Task WrongApiKeyIsRefused()
    {
        var zip = DriverZipper.Pack(DriverFolder("y.inf"));
        var (ok, message) = await ServerUploadClient.UploadAutoAsync(server.Url, "wrong-key", zip,
            "Network", "Contoso", "NonPrinter", "Net 1", "2.0");

        Assert.False(ok);
        Assert.StartsWith("HTTP 401: ", message);
        // A refused upload must leave nothing stored for that version.
        Assert.False(await ServerUploadClient.VersionExistsAsync(server.Url, "Network", "Contoso", "NonPrinter", "Net 1", "2.0"));
    }

    [Fact]
    public async Task MissingZipGivesFalseWithMessage()
    {
        var missing = Path.Combine(server.NewFolder(), "none.zip");
        var (ok, message) = await ServerUploadClient.UploadAutoAsync(server.Url, ServerFixture.ApiKey, missing,
            "Network", "Contoso", "NonPrinter", "Net 2", "1.0");

        Assert.False(ok);
        Assert.Contains("none.zip", message);
    }

    [Fact]
    public void PackOverwritesAnEarlierZip()
    {
        var dir = DriverFolder("old.inf");
        var zip = DriverZipper.Pack(dir);
        File.Delete(Path.Combine(dir, "old.inf"));
        File.WriteAllText(Path.Combine(dir, "new.inf"), "new");

        // Packing the same folder again must return the same zip path and rebuild the archive.
        // Only the current file, new.inf, may be left in it, not the deleted old.inf.
        Assert.Equal(zip, DriverZipper.Pack(dir));
        using var archive = ZipFile.OpenRead(zip);
        Assert.Equal(["new.inf"], archive.Entries.Select(e => e.FullName));
    }
}
