/*
 * Wraps WMI's SystemRestore class. One method asks Windows to create a driver-install restore
 * point, another lists the points whose description starts with this app's prefix, newest first,
 * and a third opens the Windows restore wizard. Both WMI methods run on the thread pool and turn
 * every failure into a logged result instead of throwing: false for creation, and the points
 * gathered so far for listing.
 */
using System.Diagnostics;
using System.Management;

namespace DriverManager.Services;

/// <summary>One restore point as WMI's SystemRestore class lists it.</summary>
public class RestorePointInfo
{
    public string   Description    { get; set; } = "";
    public uint     SequenceNumber { get; set; }
    public DateTime CreationTime   { get; set; }
    public string   CreationTimeDisplay => CreationTime.ToString("yyyy-MM-dd HH:mm");
}

/// <summary>
/// Creates and lists system restore points through WMI (root\default:SystemRestore) and opens the
/// Windows restore wizard.
/// </summary>
public static class SystemRestoreService
{
    private const string Scope = @"\\.\root\default";
    // Restore points made by this app start with this text, so they can be told apart.
    private const string DescriptionPrefix = "Driver Manager";
    /// <summary>
    /// As their names say, these values type the point as a device driver install and mark the
    /// start of a system change.
    /// </summary>
    private const int DeviceDriverInstall = 10;
    private const int BeginSystemChange   = 100;

    /// <summary>True when Windows accepted the request (ReturnValue 0).</summary>
    public static Task<bool> CreateRestorePointAsync(string description, IProgress<string>? progress = null)
    {
        progress?.Report("Creating system restore point…");
        return Task.Run(() =>
        {
            try
            {
                using var cls = new ManagementClass(new ManagementScope(Scope), new ManagementPath("SystemRestore"), null);
                using var args = cls.GetMethodParameters("CreateRestorePoint");
                args["Description"]      = description;
                args["RestorePointType"] = DeviceDriverInstall;
                args["EventType"]        = BeginSystemChange;
                using var result = cls.InvokeMethod("CreateRestorePoint", args, null);
                // Any nonzero ReturnValue counts as not created. The code is logged and reported,
                // but the method returns only false.
                var rc = Convert.ToUInt32(result["ReturnValue"]);
                App.Log($"[SystemRestore] CreateRestorePoint '{description}' → {rc}");
                progress?.Report(rc == 0 ? "Restore point created." : $"Restore point not created (code {rc}).");
                return rc == 0;
            }
            catch (Exception ex)
            {
                App.Log($"[SystemRestore] CreateRestorePoint failed: {ex.Message}");
                progress?.Report("Restore point unavailable.");
                return false;
            }
        });
    }

    /// <summary>The newest restore points this app created, at most <paramref name="max"/>.</summary>
    public static Task<List<RestorePointInfo>> ListDriverManagerRestorePointsAsync(int max) => Task.Run(() =>
    {
        var points = new List<RestorePointInfo>();
        try
        {
            using var searcher = new ManagementObjectSearcher(Scope,
                "SELECT Description, SequenceNumber, CreationTime FROM SystemRestore");
            foreach (ManagementObject obj in searcher.Get())
            {
                var desc = obj["Description"]?.ToString() ?? "";
                // Only descriptions that start with the prefix, compared without regard to case,
                // are listed; a point created with any other description never appears here.
                if (!desc.StartsWith(DescriptionPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                points.Add(new RestorePointInfo
                {
                    Description    = desc,
                    SequenceNumber = Convert.ToUInt32(obj["SequenceNumber"]),
                    CreationTime   = ManagementDateTimeConverter.ToDateTime(obj["CreationTime"]?.ToString() ?? ""),
                });
            }
        }
        catch (Exception ex) { App.Log($"[SystemRestore] List failed: {ex.Message}"); }
        // Higher sequence numbers are newer, so sorting them in descending order puts the newest
        // first. Take(max) then trims the list, and a max of zero or less gives an empty list.
        // After a failure partway through the read, the points already gathered are still
        // returned.
        return points.OrderByDescending(p => p.SequenceNumber).Take(max).ToList();
    });

    /// <summary>
    /// Starts the wizard through the shell and returns at once, without waiting for it to finish.
    /// </summary>
    public static void LaunchRestoreWizard() =>
        Process.Start(new ProcessStartInfo("rstrui.exe") { UseShellExecute = true });
}
