using System.IO.Compression;

namespace DriverCore;

public static class DriverZipper
{
    /// <summary>Zips the contents of <paramref name="sourceDir"/> into <paramref name="zipPath"/>.
    /// If zipPath is omitted, places "{sourceDir}.zip" next to it. Previous zip, if any, is overwritten.
    /// Returns the zip path.</summary>
    public static string Pack(string sourceDir, string? zipPath = null)
    {
        // Trailing separators are trimmed so that "C:\x\" gives "C:\x.zip" and not a zip placed
        // inside the folder.
        zipPath ??= sourceDir.TrimEnd('\\', '/') + ".zip";
        // CreateFromDirectory throws if the target already exists, so any earlier zip is removed
        // first.
        if (File.Exists(zipPath)) File.Delete(zipPath);
        ZipFile.CreateFromDirectory(sourceDir, zipPath,
            CompressionLevel.Optimal, includeBaseDirectory: false);
        return zipPath;
    }
}
