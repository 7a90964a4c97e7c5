// Stand-in for the company's driver server (not the real one): the /api/drivers endpoints.
// New driver endpoints go here and read or write through DriverStore.
namespace DriverServer;

public static class DriverEndpoints
{
    private const string Version = "/api/drivers/{category}/{company}/{driverType}/{model}/{version}";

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
    }

    // The server leaves an escaped slash (%2F) encoded in a route value; clients escape each
    // segment, so it stands for a slash inside the value.
    public static string Unescape(string value) => value.Replace("%2F", "/").Replace("%2f", "/");
}
