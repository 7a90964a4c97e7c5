/*
 * Holds one driver failure report as flat string fields plus a file list. Each property is mapped
 * by JsonPropertyName to a fixed camelCase key, so System.Text.Json writes and reads it under
 * those names whatever the C# property is called. Every property starts non-null, so a report with
 * only some fields set still serializes with every key present.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DriverManager;

public class CorruptedDriverReport
{
    // ── App identity ──────────────────────────────────────────────────────────
    [JsonPropertyName("appHash")]         public string AppHash         { get; set; } = "";

    // ── Machine / user ────────────────────────────────────────────────────────
    [JsonPropertyName("computerFqdn")]    public string ComputerFqdn    { get; set; } = "";
    [JsonPropertyName("userName")]        public string UserName        { get; set; } = "";
    [JsonPropertyName("ipAddress")]       public string IpAddress       { get; set; } = "";

    // ── Driver info ───────────────────────────────────────────────────────────
    [JsonPropertyName("driverName")]      public string DriverName      { get; set; } = "";
    [JsonPropertyName("driverType")]      public string DriverType      { get; set; } = "";
    [JsonPropertyName("manufacturer")]    public string Manufacturer    { get; set; } = "";
    [JsonPropertyName("driverVersion")]   public string DriverVersion   { get; set; } = "";
    [JsonPropertyName("driverDate")]      public string DriverDate      { get; set; } = "";
    [JsonPropertyName("deviceClass")]     public string DeviceClass     { get; set; } = "";
    [JsonPropertyName("driverDir")]       public string DriverDir       { get; set; } = "";
    [JsonPropertyName("deviceInstanceId")]public string DeviceInstanceId{ get; set; } = "";

    // ── Failure analysis ──────────────────────────────────────────────────────
    [JsonPropertyName("errorCode")]       public string ErrorCode       { get; set; } = "";
    /// <summary>
    /// Starts as an empty array rather than null, so it serializes as [] and can be enumerated
    /// without a null check when no file paths were recorded.
    /// </summary>
    [JsonPropertyName("missingFiles")]    public string[] MissingFiles  { get; set; } = Array.Empty<string>();
    [JsonPropertyName("infName")]         public string InfName         { get; set; } = "";
    [JsonPropertyName("provider")]        public string Provider        { get; set; } = "";
    /// <summary>
    /// The only field with a non-empty default, so a report built without setting it is sent as
    /// "Corrupted"; any other value comes from the caller.
    /// </summary>
    [JsonPropertyName("reportType")]      public string ReportType      { get; set; } = "Corrupted";
    [JsonPropertyName("versionAttempted")]public string VersionAttempted{ get; set; } = "";
}
