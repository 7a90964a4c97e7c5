// Stand-in for the company's driver server (not the real one): the licence endpoints. They always
// refuse: there is no licence record to fetch and none to look up.
namespace DriverServer;

public static class LicenseEndpoints
{
    public static void MapLicenseEndpoints(this WebApplication app)
    {
        // Called by DriverManager's App.TryAutoFetchLicense and AppGuardLicenseUI's re-download.
        app.MapGet("/api/license/auto-fetch", () => Results.NoContent());
        // Called by AppGuardLicenseUI's FetchLicenseLookup.
        app.MapGet("/api/license/lookup", () => Results.Json(new { found = false }));
    }
}
