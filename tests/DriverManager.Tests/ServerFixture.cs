using Microsoft.AspNetCore.Builder;

namespace DriverManager.Tests;

/// <summary>The driver server stand-in, started in-process on a free port with its own storage
/// folder, shared by the tests of the "server" collection and stopped after them.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public const string ApiKey = "test-upload-key";
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dm-tests-" + Guid.NewGuid().ToString("N"));
    private WebApplication? _app;

    public string Url { get; private set; } = "";

    /// <summary>The stand-in's releases folder (its Releases setting).</summary>
    public string Releases => Path.Combine(_root, "releases");

    public async Task InitializeAsync()
    {
        _app = DriverServer.Program.Build(["--urls", "http://127.0.0.1:0",
            "--Storage", Path.Combine(_root, "storage"), "--Releases", Releases, "--UploadApiKey", ApiKey,
            "--Logging:LogLevel:Default", "Warning"]);
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        if (_app != null) { await _app.StopAsync(); await _app.DisposeAsync(); }
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    /// <summary>A new empty folder for a test's files, removed with the fixture.</summary>
    public string NewFolder()
    {
        var dir = Path.Combine(_root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;
