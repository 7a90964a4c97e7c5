// Stand-in for the company's driver server (not the real one): keeps uploaded packages and their
// manifests on disk, one folder per version:
//   {root}/{category}/{company}/{driverType}/{model}/{version}/package.zip + manifest.json
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace DriverServer;

public sealed class DriverStore(string root)
{
    public const string PackageFile = "package.zip", ManifestFile = "manifest.json";
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly Lock _lock = new();

    public string Root { get; } = root;

    /// <summary>Stores the package and its manifest under the manifest's category, company,
    /// printerType, modelId and version, replacing an earlier upload of that version. Fills in id,
    /// fileSize, checksum, infFileName, uploadedAt and fileExists.</summary>
    public async Task<DriverManifest> SaveAsync(DriverManifest m, Stream package)
    {
        var dir = VersionDir(m.Category, m.Company, m.PrinterType, m.ModelId, m.Version);
        Directory.CreateDirectory(dir);
        var tmp = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await using (var fs = File.Create(tmp)) await package.CopyToAsync(fs);
            m.Id = m.Version;
            m.FileSize = new FileInfo(tmp).Length;
            await using (var fs = File.OpenRead(tmp))
                m.Checksum = Convert.ToHexStringLower(await SHA256.HashDataAsync(fs));
            m.InfFileName = FirstInf(tmp);
            m.UploadedAt = DateTime.UtcNow;
            m.FileExists = true;
            lock (_lock)
            {
                File.Move(tmp, Path.Combine(dir, PackageFile), overwrite: true);
                File.WriteAllText(Path.Combine(dir, ManifestFile), JsonSerializer.Serialize(m, Json));
            }
            return m;
        }
        finally { File.Delete(tmp); }
    }

    /// <summary>The manifest of one version (its id), or null when nothing was uploaded.</summary>
    public DriverManifest? Find(string category, string company, string driverType, string model, string version) =>
        Read(VersionDir(category, company, driverType, model, version));

    /// <summary>Every stored manifest.</summary>
    public List<DriverManifest> List() =>
        !Directory.Exists(Root) ? [] :
        Directory.EnumerateFiles(Root, ManifestFile, SearchOption.AllDirectories)
            .Select(f => Read(Path.GetDirectoryName(f)!)).OfType<DriverManifest>().ToList();

    /// <summary>Path of a manifest's package file (it may be missing: see FileExists).</summary>
    public string PackagePath(DriverManifest m) =>
        Path.Combine(VersionDir(m.Category, m.Company, m.PrinterType, m.ModelId, m.Version), PackageFile);

    private DriverManifest? Read(string dir)
    {
        var path = Path.Combine(dir, ManifestFile);
        if (!File.Exists(path)) return null;
        DriverManifest? m;
        lock (_lock) m = JsonSerializer.Deserialize<DriverManifest>(File.ReadAllText(path), Json);
        if (m != null) m.FileExists = File.Exists(Path.Combine(dir, PackageFile));
        return m;
    }

    private string VersionDir(params string[] segments) =>
        Path.Combine([Root, .. segments.Select(Segment)]);

    // A route value as one safe folder name: escaped so that no separator, reserved character,
    // "." or ".." can leave its place.
    private static string Segment(string s) =>
        s is "." or ".." ? s.Replace(".", "%2E") : Uri.EscapeDataString(s);

    private static string FirstInf(string zipPath)
    {
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            return zip.Entries.Select(e => e.Name)
                .FirstOrDefault(n => n.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)) ?? "";
        }
        catch (InvalidDataException) { return ""; }
    }
}
