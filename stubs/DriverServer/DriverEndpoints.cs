// Stand-in for the company's driver server (not the real one): the /api/drivers endpoints that
// list, match and serve uploaded packages, and the upload itself. New driver endpoints go here and
// read or write through DriverStore; the report endpoints are in ReportEndpoints.
namespace DriverServer;

public static class DriverEndpoints
{
    private const string Model = "/api/drivers/{category}/{company}/{driverType}/{model}";
    private const string Version = Model + "/{version}";
    private const string FileRoute = "/api/files/{category}/{company}/{driverType}/{model}/{id}";

    public static void MapDriverEndpoints(this WebApplication app)
    {
        var key = app.Configuration["UploadApiKey"] ?? "";

        // Called by DriverCore's ServerUploadClient.UploadAutoAsync.
        app.MapPost(Version + "/upload-auto", async (HttpRequest req, DriverStore store,
            string category, string company, string driverType, string model, string version) =>
        {
            var auth = req.Headers.Authorization.ToString();
            if (key == "" || auth != "ApiKey " + key)
                return Results.Json(new { detail = "Invalid or missing API key." }, statusCode: 401);
            if (!req.HasFormContentType)
                return Results.Json(new { detail = "Expected a multipart form." }, statusCode: 400);
            var form = await req.ReadFormAsync();
            var file = form.Files["file"];
            if (file == null || file.Length == 0)
                return Results.Json(new { detail = "No file uploaded." }, statusCode: 400);

            string F(string name) => form[name].ToString().Trim();
            var m = new DriverManifest
            {
                Name = F("displayName") is { Length: > 0 } n ? n : Unescape(model),
                Version = Unescape(version), Category = Unescape(category), Company = Unescape(company),
                PrinterType = Unescape(driverType), ModelId = Unescape(model),
                Manufacturer = F("manufacturer"), Date = F("date"), Description = F("description"),
                HardwareIds = F("hardwareIds"), SupportedOS = F("supportedOS"),
                FileName = Path.GetFileName(file.FileName),
            };
            await using var stream = file.OpenReadStream();
            return Results.Ok(await store.SaveAsync(m, stream));
        });

        // Called by ServerUploadClient.VersionExistsAsync, which reads fileExists.
        app.MapGet(Version, (DriverStore store,
            string category, string company, string driverType, string model, string version) =>
            store.Find(Unescape(category), Unescape(company), Unescape(driverType),
                       Unescape(model), Unescape(version)) is { } m
                ? Results.Ok(m)
                : Results.Json(new { detail = "No such driver version." }, statusCode: 404));

        // Called by DriverManager's DriverServerClient (FetchCategoriesAsync), which reads categories.
        app.MapGet("/api/drivers", (DriverStore store) => Results.Ok(new
        {
            categories = store.List().Select(m => m.Category).Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase).ToList(),
        }));

        // Called by DriverServerClient's name searches, category by category: the manifests.
        app.MapGet("/api/drivers/{category}", (DriverStore store, string category) =>
            Results.Ok(NewestFirst(store.List().Where(m => Same(m.Category, Unescape(category))))));

        // Called by DriverServerClient.GetModelVersionsAsync.
        app.MapGet(Model + "/versions", (DriverStore store,
            string category, string company, string driverType, string model) =>
            Results.Ok(NewestFirst(store.List().Where(m =>
                Same(m.Category, Unescape(category)) && Same(m.Company, Unescape(company)) &&
                Same(m.PrinterType, Unescape(driverType)) && Same(m.ModelId, Unescape(model))))
                .Select(AsVersion).ToList()));

        // Called by DriverServerClient.GetServerVersionsByHwidAsync: versions whose hardware IDs
        // list the device's ID or a prefix of it, and that support the OS (or name none).
        app.MapGet("/api/drivers/versions-by-hwid", (DriverStore store, string? hwid, string? os) =>
        {
            hwid = hwid?.Trim() ?? "";
            os = os?.Trim() ?? "";
            return Results.Ok(NewestFirst(store.List().Where(m =>
                    hwid != "" && Items(m.HardwareIds).Any(id => hwid.StartsWith(id, StringComparison.OrdinalIgnoreCase)) &&
                    (os == "" || Items(m.SupportedOS) is var oses && (oses.Length == 0 || oses.Contains(os, StringComparer.OrdinalIgnoreCase)))))
                .Select(AsVersion).ToList());
        });

        // Called by DriverServerClient.DownloadPackageAsync, which reads downloadUrl, checksum and
        // fileName and then fetches downloadUrl without its own headers.
        app.MapGet(Version + "/download-url", (HttpRequest req, DriverStore store,
            string category, string company, string driverType, string model, string version) =>
            Find(store, category, company, driverType, model, version) is { } m
                ? Results.Ok(new
                {
                    downloadUrl = $"{req.Scheme}://{req.Host}{req.PathBase}/api/files/{Segments(m)}",
                    checksum = m.Checksum,
                    fileName = FileName(m),
                })
                : Results.Json(new { detail = "No such driver package." }, statusCode: 404));

        // The package itself, under the name it was uploaded with.
        app.MapGet(FileRoute, (DriverStore store,
            string category, string company, string driverType, string model, string id) =>
            Find(store, category, company, driverType, model, id) is { } m
                ? Results.File(store.PackagePath(m), "application/octet-stream", FileName(m))
                : Results.Json(new { detail = "No such driver package." }, statusCode: 404));
    }

    // The server leaves an escaped slash (%2F) encoded in a route value; clients escape each
    // segment, so it stands for a slash inside the value.
    public static string Unescape(string value) => value.Replace("%2F", "/").Replace("%2f", "/");

    private static DriverManifest? Find(DriverStore store,
        string category, string company, string driverType, string model, string id) =>
        store.Find(Unescape(category), Unescape(company), Unescape(driverType), Unescape(model), Unescape(id))
            is { FileExists: true } m ? m : null;

    private static bool Same(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);

    private static string[] Items(string commaSeparated) =>
        commaSeparated.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static IEnumerable<DriverManifest> NewestFirst(IEnumerable<DriverManifest> manifests) =>
        manifests.OrderByDescending(m => System.Version.TryParse(m.Version, out var v) ? v : new System.Version(0, 0))
            .ThenByDescending(m => m.Version, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(m => m.UploadedAt);

    // The route segments of a version, each escaped as the clients escape them.
    private static string Segments(DriverManifest m) =>
        string.Join('/', new[] { m.Category, m.Company, m.PrinterType, m.ModelId, m.Id }.Select(Uri.EscapeDataString));

    private static string FileName(DriverManifest m) => m.FileName is { Length: > 0 } f ? f : DriverStore.PackageFile;

    // A manifest in the shape of DriverManager's ServerDriverVersion; downloadUrl is relative to
    // the server URL.
    private static object AsVersion(DriverManifest m) => new
    {
        m.Category, m.Company, m.Manufacturer, DriverType = m.PrinterType, Model = m.ModelId,
        m.Version, m.Name, m.Date, m.Description, m.FileSize, m.UploadedAt,
        DownloadUrl = $"/api/drivers/{Segments(m)}/download-url",
        m.InfFileName, m.HardwareIds, m.SupportedOS, m.FileExists,
    };
}
