// Stand-in for the company's driver server (not the real one): the manifest kept beside each
// uploaded package, in the shape the clients read (camelCase JSON).
namespace DriverServer;

public sealed class DriverManifest
{
    public string Id { get; set; } = "";           // the version; used as {id} in routes
    public string Name { get; set; } = "";         // displayName, or the model when empty
    public string Version { get; set; } = "";
    public string Category { get; set; } = "";
    public string Company { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string PrinterType { get; set; } = "";  // the driverType route segment
    public string ModelId { get; set; } = "";      // the model route segment
    public string Date { get; set; } = "";
    public string Description { get; set; } = "";
    public string HardwareIds { get; set; } = "";
    public string SupportedOS { get; set; } = "";
    public string InfFileName { get; set; } = "";  // first .inf inside the zip, if any
    public string FileName { get; set; } = "";     // the uploaded file's name
    public string Checksum { get; set; } = "";     // SHA-256 of the package, lower-case hex
    public long FileSize { get; set; }
    public DateTime UploadedAt { get; set; }
    public bool FileExists { get; set; }           // computed when read
}
