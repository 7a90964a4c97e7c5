using System.IO;

namespace DriverManager;

/// <summary>
/// Marks a driver change on disk so readers of corrupted_drivers.json re-read it instead of
/// serving a cached scan.
/// </summary>
public static class DriverHealthSignal
{
    private static readonly string SignalPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DriverManager", "driver_change.signal");

    public static void SignalDriverChange()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SignalPath)!);
            File.WriteAllText(SignalPath, DateTime.UtcNow.ToString("o"));
            App.Log("[DriverHealth] Driver change signalled");
        }
        catch (Exception ex) { App.Log($"[DriverHealth] SignalDriverChange: {ex.Message}"); }
    }
}
