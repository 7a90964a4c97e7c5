// Stand-in for the company's driver server (not the real one): the self-update endpoints. The
// releases are the files named DriverManager-<version>.zip in the Releases folder (a setting).
using System.Security.Cryptography;

namespace DriverServer;

public static class AppEndpoints
{
    private const string Prefix = "DriverManager-", FileRoute = "/api/app/releases/";

    public static void MapAppEndpoints(this WebApplication app)
    {
        var folder = Path.GetFullPath(app.Configuration["Releases"] ?? "releases");

        // Called by DriverManager's UpdateService.CheckAsync, which prefixes both URLs with the
        // server URL.
        app.MapGet("/api/app/version", async () =>
        {
            if (Releases(folder).MaxBy(r => r.Version) is not { } latest)
                return Results.Json(new { detail = "No release available." }, statusCode: 404);
            string sha256;
            await using (var fs = File.OpenRead(latest.Path))
                sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(fs));
            var url = FileRoute + Uri.EscapeDataString(Path.GetFileName(latest.Path));
            return Results.Ok(new { version = latest.Version.ToString(), download_url = url, sha256, bundle_url = url });
        });

        // Called by UpdateService.DownloadAsync: serves only the release files.
        app.MapGet(FileRoute + "{file}", (string file) =>
            Releases(folder).FirstOrDefault(r => Path.GetFileName(r.Path) == file) is { } release
                ? Results.File(release.Path, "application/zip", file)
                : Results.Json(new { detail = "No such release." }, statusCode: 404));
    }

    private static List<Release> Releases(string folder)
    {
        var releases = new List<Release>();
        if (!Directory.Exists(folder)) return releases;
        foreach (var path in Directory.EnumerateFiles(folder, Prefix + "*.zip"))
            if (System.Version.TryParse(Path.GetFileNameWithoutExtension(path)[Prefix.Length..], out var v))
                releases.Add(new Release(v, path));
        return releases;
    }

    private sealed record Release(System.Version Version, string Path);
}
