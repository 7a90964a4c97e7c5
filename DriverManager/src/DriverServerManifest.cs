namespace DriverManager;

/// <summary>
/// One entry of GET /api/drivers/{category}: the manifest the server keeps for an uploaded driver
/// version. PrinterType is the driver-type path segment and ModelId the model segment.
/// </summary>
public class DriverServerManifest
{
    public string Name         { get; set; } = "";
    public string Version      { get; set; } = "";
    public string Category     { get; set; } = "";
    public string Company      { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string PrinterType  { get; set; } = "";
    public string ModelId      { get; set; } = "";
    public string Id           { get; set; } = "";
    public string Date         { get; set; } = "";
    public string Description  { get; set; } = "";
    public long   FileSize     { get; set; }
    public string UploadedAt   { get; set; } = "";
    public string InfFileName  { get; set; } = "";
    public string? HardwareIds { get; set; }
    public string? SupportedOS { get; set; }
    public bool   FileExists   { get; set; }
}
