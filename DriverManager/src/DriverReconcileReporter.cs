using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace DriverManager;

/// <summary>
/// Per-device corruption entry sent to the reconcile endpoint.
/// </summary>
public class DriverReconcileEntry
{
    [JsonPropertyName("driverName")]
    public string DriverName { get; set; } = "";

    [JsonPropertyName("driverType")]
    public string DriverType { get; set; } = "";

    [JsonPropertyName("deviceInstanceId")]
    public string DeviceInstanceId { get; set; } = "";
}

public class DriverReconcilePayload
{
    [JsonPropertyName("appHash")]
    public string AppHash { get; set; } = "";

    /// <summary>Scan classification reported alongside the corrupted devices.</summary>
    [JsonPropertyName("reportType")]
    public string ReportType { get; set; } = "Corrupted";

    [JsonPropertyName("drivers")]
    public List<DriverReconcileEntry> Drivers { get; set; } = new();
}

/// <summary>
/// Per update-attempt status report carrying the detected/installed versions
/// and the result of the update attempt.
/// </summary>
public class DriverUpdateAttemptReport
{
    [JsonPropertyName("appHash")]
    public string AppHash { get; set; } = "";

    [JsonPropertyName("driverName")]
    public string DriverName { get; set; } = "";

    [JsonPropertyName("driverType")]
    public string DriverType { get; set; } = "";

    [JsonPropertyName("lastResult")]
    public string LastResult { get; set; } = "";

    [JsonPropertyName("versionBefore")]
    public string VersionBefore { get; set; } = "";

    [JsonPropertyName("versionAfter")]
    public string? VersionAfter { get; set; }

    [JsonPropertyName("updateSource")]
    public string UpdateSource { get; set; } = "DriverServer";

    /// <summary>
    /// Null when the attempt succeeded with no error to report.
    /// </summary>
    [JsonPropertyName("lastError")]
    public string? LastError { get; set; }
}
