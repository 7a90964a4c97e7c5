namespace DriverManager;

/// <summary>
/// One installable driver version on the server, built from a manifest or returned by the
/// versions-by-hwid and model versions endpoints. DownloadUrl may be relative to the server URL.
/// </summary>
public class ServerDriverVersion
{
    public string Category     { get; set; } = "";
    public string Company      { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string DriverType   { get; set; } = "";
    public string Model        { get; set; } = "";
    public string Version      { get; set; } = "";
    public string Name         { get; set; } = "";
    public string Date         { get; set; } = "";
    public string Description  { get; set; } = "";
    public long   FileSize     { get; set; }
    public string UploadedAt   { get; set; } = "";
    public string DownloadUrl  { get; set; } = "";
    public string InfFileName  { get; set; } = "";
    public string HardwareIds  { get; set; } = "";
    public string SupportedOS  { get; set; } = "";
    public bool   FileExists   { get; set; }
}
