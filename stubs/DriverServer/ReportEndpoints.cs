// Stand-in for the company's driver server (not the real one): the report endpoints under
// /api/drivers. Reports are kept through ReportStore and answered from there.
using System.Text.Json.Nodes;

namespace DriverServer;

public static class ReportEndpoints
{
    private const string Corrupted = "corrupted", Attempts = "update-attempts", Healthy = "healthy",
        IssueFlags = "issue-flags", DriverIssue = "DriverIssue";

    public static void MapReportEndpoints(this WebApplication app)
    {
        // Called by DriverManager's DriverServerClient.ReportCorruptedDriversAsync. A later report
        // of the same device, app hash and report type replaces the earlier one.
        app.MapPost("/api/drivers/corrupted-reports", (ReportStore store, JsonArray reports) =>
        {
            var incoming = reports.OfType<JsonObject>().Select(Received).ToList();
            store.Update(Corrupted, stored =>
            {
                foreach (var r in incoming)
                {
                    stored.RemoveAll(s => Same(s, r, "appHash") && Same(s, r, "reportType") && Same(DeviceKey(s), DeviceKey(r)));
                    stored.Add(r);
                }
            });
            return Results.Ok(new { stored = incoming.Count });
        });

        // Called by DriverServerClient.ReconcileCorruptedDriversAsync with the current full list
        // of one report type: stored reports of that app hash and type not in the list are dropped.
        app.MapPost("/api/drivers/corrupted-reports/reconcile", (ReportStore store, JsonObject payload) =>
        {
            var current = (payload["drivers"] as JsonArray ?? []).Select(DeviceKey)
                .Where(k => k != "").ToHashSet(StringComparer.OrdinalIgnoreCase);
            var removed = store.Update(Corrupted, stored => stored.RemoveAll(s =>
                Same(s, payload, "appHash") && Same(s, payload, "reportType") && !current.Contains(DeviceKey(s))));
            return Results.Ok(new { removed, active = current.Count });
        });

        // Called by DriverServerClient.ReportUpdateAttemptAsync.
        app.MapPost("/api/drivers/update-attempt", (ReportStore store, JsonObject report) =>
        {
            store.Update(Attempts, stored => stored.Add(Received(report)));
            return Results.Ok(new { stored = 1 });
        });

        // Called by DriverServerClient.GetHealthyDriversAsync: the device instance IDs reported
        // healthy for the app hash of the X-App-Hash header.
        app.MapGet("/api/drivers/healthy", (HttpRequest req, ReportStore store) =>
        {
            var appHash = AppHash(req);
            return Results.Ok(store.Read(Healthy, stored => stored
                .Where(s => Str(s, "appHash") == appHash).Select(s => Str(s, "deviceInstanceId"))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList()));
        });

        // Called by DriverServerClient.ReportHealthyDriversAsync: keeps the latest healthy report
        // per device of that app hash and drops the DriverIssue reports of those devices.
        app.MapPost("/api/drivers/healthy-reports", (ReportStore store, JsonObject payload) =>
        {
            var appHash = Str(payload, "appHash");
            var incoming = (payload["drivers"] as JsonArray ?? []).OfType<JsonObject>()
                .Where(d => Str(d, "deviceInstanceId") != "").Select(d =>
                {
                    var r = Received(d);
                    r["appHash"] = appHash;
                    return r;
                }).ToList();
            var ids = incoming.Select(d => Str(d, "deviceInstanceId")).ToHashSet(StringComparer.OrdinalIgnoreCase);
            store.Update(Healthy, stored =>
            {
                stored.RemoveAll(s => Str(s, "appHash") == appHash && ids.Contains(Str(s, "deviceInstanceId")));
                foreach (var r in incoming) stored.Add(r);
            });
            var issuesCleared = ClearDriverIssues(store, appHash, ids);
            return Results.Ok(new { stored = incoming.Count, issuesCleared });
        });

        // Called by DriverServerClient.ReconcileHealedDriversAsync: drops the device's DriverIssue
        // reports and answers the driver version last reported healthy for it, else "Healthy".
        app.MapPost("/api/drivers/reconcile-healed", (HttpRequest req, ReportStore store, JsonObject payload) =>
        {
            var appHash = AppHash(req);
            var id = Str(payload, "deviceInstanceId");
            if (id == "")
                return Results.Json(new { detail = "deviceInstanceId is required." }, statusCode: 400);
            var issuesCleared = ClearDriverIssues(store, appHash, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { id });
            var version = store.Read(Healthy, stored => stored.LastOrDefault(s =>
                Str(s, "appHash") == appHash && Same(Str(s, "deviceInstanceId"), id)) is { } h
                ? Str(h, "driverVersion") : "");
            return Results.Ok(new { healthyVersion = version != "" ? version : "Healthy", issuesCleared });
        });

        // Called by DriverServerClient.ReportIssueFlagsAsync.
        app.MapPost("/api/drivers/issue-flags", (ReportStore store, JsonObject payload) =>
        {
            var appHash = Str(payload, "appHash");
            var flags = (payload["flags"] as JsonArray ?? []).Select(f => Received(new JsonObject
            {
                ["appHash"] = appHash,
                ["flag"] = f?.DeepClone(),
            })).ToList();
            store.Update(IssueFlags, stored => { foreach (var f in flags) stored.Add(f); });
            return Results.Ok(new { stored = flags.Count });
        });
    }

    private static int ClearDriverIssues(ReportStore store, string appHash, IReadOnlySet<string> ids) =>
        ids.Count == 0 ? 0 : store.Update(Corrupted, stored => stored.RemoveAll(s =>
            Str(s, "appHash") == appHash && Same(Str(s, "reportType"), DriverIssue) &&
            ids.Contains(Str(s, "deviceInstanceId"))));

    // The app hash the client sent in its X-App-Hash header, or "" without one.
    private static string AppHash(HttpRequest req) => req.Headers["X-App-Hash"].ToString();

    // A copy of a posted object, stamped with the time it arrived.
    private static JsonObject Received(JsonObject report)
    {
        var copy = (JsonObject)report.DeepClone();
        copy["receivedAt"] = DateTime.UtcNow;
        return copy;
    }

    // The device a report is about: its instance ID, else its driver name.
    private static string DeviceKey(JsonNode? report) =>
        Str(report, "deviceInstanceId") is { Length: > 0 } id ? id : Str(report, "driverName");

    // A string property of a report, or "" when it is missing or not a string.
    private static string Str(JsonNode? report, string name) =>
        report is JsonObject o && o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    private static bool Same(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);

    private static bool Same(JsonNode? a, JsonNode? b, string name) => Same(Str(a, name), Str(b, name));
}
