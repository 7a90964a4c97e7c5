/*
 * Scans Windows Update for driver updates that are not yet installed, matches each one to the
 * installed device that reports its hardware ID, and installs the chosen updates one at a time
 * through the same COM agent. ScanWindowsUpdatesAsync builds DriverUpdate rows that hold the live
 * COM entry in WuaUpdate, and InstallViaWUAWithResultsAsync later downloads and installs that
 * entry. Installs record their rows in the static WuaWithResults list, which only
 * ClearWuaProgressState empties, and set the static RebootRequired flag, which is reset at the
 * start of each install call. VerifyInstalledDrivers and FindDrivers read device state fresh from
 * the registry and WMI.
 */
using System.Management;

namespace DriverManager;

/// <summary>
/// Windows Update agent (COM) scan and install of driver updates, plus the fresh WMI reads the
/// install flow verifies with.
/// </summary>
public static class Program
{
    /// <summary>Every update passed through InstallViaWUAWithResultsAsync since the last clear.</summary>
    public static List<DriverUpdate> WuaWithResults { get; } = new();

    /// <summary>True when an install of the last InstallViaWUAWithResultsAsync call asked for a restart.</summary>
    public static bool RebootRequired { get; private set; }

    /// <summary>
    /// Runs on a thread-pool thread. Any failure, whether in the COM search or in the WMI read, is
    /// logged and yields an empty list rather than a partial one.
    /// </summary>
    public static Task<List<DriverUpdate>> ScanWindowsUpdatesAsync() => Task.Run(() =>
    {
        var list = new List<DriverUpdate>();
        try
        {
            // The ProgID resolves to null where the agent is not registered; throwing here sends
            // that case to the catch below.
            var wuaType = Type.GetTypeFromProgID("Microsoft.Update.Session")
                ?? throw new InvalidOperationException("Windows Update API unavailable.");
            dynamic session = Activator.CreateInstance(wuaType)!;
            session.ClientApplicationID = "DriverManager";
            // The criteria ask the agent only for driver-type updates that are not yet installed
            // on this machine.
            dynamic results = session.CreateUpdateSearcher().Search("Type='Driver' AND IsInstalled=0");

            // Hardware ID → instance ID and display name of the installed device reporting it
            // (first device wins).
            var deviceByHardwareId = new Dictionary<string, (string Id, string Name)>(StringComparer.OrdinalIgnoreCase);
            // The hardware IDs of every device WMI lists are gathered once, so each update is
            // matched by a dictionary lookup instead of a query per update.
            using (var searcher = new ManagementObjectSearcher("SELECT DeviceID, Name, HardwareID FROM Win32_PnPEntity"))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    string did = obj["DeviceID"]?.ToString() ?? "";
                    // A device with no instance ID, or with no string-array HardwareID property,
                    // cannot be matched and is skipped.
                    if (did.Length == 0 || obj["HardwareID"] is not string[] ids) continue;
                    // TryAdd keeps the first device seen for a hardware ID; later devices
                    // reporting the same ID are ignored.
                    foreach (var id in ids.Where(id => !string.IsNullOrEmpty(id)))
                        deviceByHardwareId.TryAdd(id, (did, obj["Name"]?.ToString() ?? ""));
                }
            }

            int count = results.Updates.Count;
            for (int i = 0; i < count; i++)
            {
                dynamic u = results.Updates[i];
                string title = "", provider = "", description = "", hardwareId = "";
                long size = 0;
                // Each property is read on its own, so one that throws leaves only that field empty.
                try { title = u.Title ?? ""; } catch { }
                try { provider = u.DriverProvider ?? ""; } catch { }
                try { description = u.Description ?? ""; } catch { }
                try { hardwareId = u.DriverHardwareID ?? ""; } catch { }
                // The value is cast to object so that a null from the COM property falls back to
                // 0; a failed conversion also leaves the size at 0.
                try { size = Convert.ToInt64((object?)u.MaxDownloadSize ?? 0L); } catch { }

                // The row is named after the device it updates, or after the update where no
                // installed device reports its hardware ID.
                (string Id, string Name) device = hardwareId.Length > 0 && deviceByHardwareId.TryGetValue(hardwareId, out var found)
                    ? found : ("", "");
                // Rows start selected and keep the COM update object that the install method
                // needs. DeviceInstanceId stays empty when no device matched, so
                // VerifyInstalledDrivers reports no version for that row.
                var row = new DriverUpdate
                {
                    IsSelected       = true,
                    DeviceName       = device.Name.Length > 0 ? device.Name : title,
                    Publisher        = provider,
                    Description      = description,
                    SizeDisplay      = DriverServerClient.FormatBytes(size),
                    FileSizeBytes    = size,
                    DeviceInstanceId = device.Id,
                    DriverType       = "NonPrinter",
                    Source           = UpdateSource.WindowsUpdate,
                    WuaUpdate        = u,
                };
                // Offered version and date from the entry, installed version from the device.
                row.ComputeVersions();
                list.Add(row);
            }
            App.Log($"[WUA] Scan found {list.Count} driver update(s)");
        }
        catch (Exception ex)
        {
            App.Log($"[WUA] Scan failed: {ex.Message}");
            list.Clear();
        }
        return list;
    });

    /// <summary>
    /// Downloads and installs each update on its own. Returns device name → error text, "" for success.
    /// </summary>
    public static Task<Dictionary<string, string>> InstallViaWUAWithResultsAsync(
        List<DriverUpdate> updates, IProgress<int> status, IProgress<int> progress) => Task.Run(() =>
    {
        // Keys are device names compared without regard to case, so two updates for devices with
        // the same name share one entry, and the later result overwrites the earlier one.
        var results = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Reset on every call, so the flag reflects only this batch.
        RebootRequired = false;
        dynamic? session = null;
        int done = 0;
        foreach (var u in updates)
        {
            // progress reports the stage within the current update (10, 40, 57, 70, 100), while
            // status reports the share of updates finished.
            progress.Report(10);
            try
            {
                if (u.WuaUpdate is null)
                    throw new InvalidOperationException("No Windows Update entry for this driver.");
                // The session is created on the first update that has an entry and is reused for
                // the rest. If creating it throws, that update fails and the next update tries
                // again.
                if (session is null)
                {
                    session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session")
                        ?? throw new InvalidOperationException("Windows Update API unavailable."))!;
                    session.ClientApplicationID = "DriverManager";
                }
                // A fresh collection holding only this update keeps each download and install
                // separate, so one failure does not block the others.
                dynamic coll = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl")!)!;
                coll.Add(u.WuaUpdate);

                progress.Report(40);
                dynamic downloader = session.CreateUpdateDownloader();
                downloader.Updates = coll;
                // 2 = Succeeded, 3 = SucceededWithErrors
                int downloadCode = (int)downloader.Download().ResultCode;
                // Any other result code becomes an exception, which the catch below stores as this
                // update's error before the loop moves on.
                if (downloadCode is not (2 or 3))
                    throw new InvalidOperationException($"Windows Update download failed (result code {downloadCode}).");
                progress.Report(57);

                progress.Report(70);
                dynamic installer = session.CreateUpdateInstaller();
                installer.Updates = coll;
                dynamic result = installer.Install();
                int code = (int)result.ResultCode;
                // One update that needs a restart sets the flag for the whole batch; the flag is
                // not cleared again within the call.
                if ((bool)result.RebootRequired)
                {
                    RebootRequired = true;
                    App.Log($"[WUA] '{u.DeviceName}' requires a reboot");
                }
                // An empty string marks success. Codes 2 and 3 count as installed, as they do for
                // the download.
                results[u.DeviceName] = code is 2 or 3 ? "" : $"Windows Update install failed (result code {code}).";
            }
            catch (Exception ex)
            {
                results[u.DeviceName] = ex.Message;
            }
            App.Log($"[WUA] '{u.DeviceName}': {(results[u.DeviceName].Length == 0 ? "installed" : results[u.DeviceName])}");
            // Every attempted update is recorded, whether it failed or not.
            WuaWithResults.Add(u);
            progress.Report(100);
            // Integer percentage of updates finished: with 3 updates, status reports 33, then 66,
            // then 100. An empty list never enters the loop, so there is no division by zero.
            status.Report(++done * 100 / updates.Count);
        }
        return results;
    });

    /// <summary>Device name → driver version installed now ("" when it cannot be read).</summary>
    public static Dictionary<string, string> VerifyInstalledDrivers(List<DriverUpdate> targets)
    {
        var installed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in targets)
        {
            // Without an instance ID the registry is not read and the version is ""; a null from
            // the registry read also becomes "".
            string actual = string.IsNullOrEmpty(t.DeviceInstanceId)
                ? "" : DriverBackupService.GetRegistryDriverVersion(t.DeviceInstanceId) ?? "";
            App.Log($"[Verify] '{t.DeviceName}' target={t.NewVersion} actual={(actual.Length > 0 ? actual : "unknown")}");
            installed[t.DeviceName] = actual;
        }
        return installed;
    }

    /// <summary>Fresh WMI read of every device's state, one entry per device name (first wins).</summary>
    public static List<DriverInfo> FindDrivers()
    {
        var drivers = new List<DriverInfo>();
        // Names are compared without regard to case. A device whose name matches an earlier one is
        // dropped, not renamed.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT DeviceID, Name, Manufacturer, PNPClass, ConfigManagerErrorCode FROM Win32_PnPEntity");
            foreach (ManagementObject obj in searcher.Get())
            {
                string name = obj["Name"]?.ToString() ?? "";
                string did = obj["DeviceID"]?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(name) || !seen.Add(name)) continue;
                // A missing error code reads as 0, so that device is listed as OK.
                uint code = (uint)(obj["ConfigManagerErrorCode"] ?? 0u);
                drivers.Add(new DriverInfo
                {
                    DeviceName             = name,
                    Manufacturer           = obj["Manufacturer"]?.ToString() ?? "",
                    DeviceClass            = obj["PNPClass"]?.ToString() ?? "",
                    DeviceInstanceId       = did,
                    ConfigManagerErrorCode = code,
                    DriverType             = "NonPrinter",
                    DriverVersion          = DriverBackupService.GetRegistryDriverVersion(did) ?? "",
                    Status                 = code == 0 ? "OK"
                        : MainWindow.IsTransientDeviceCode(code) ? "Disconnected" : MainWindow.DeviceStatusLabel(code),
                });
            }
        }
        catch (Exception ex)
        {
            App.Log($"[FindDrivers] WMI read failed: {ex.Message}");
            // A failed read returns no devices rather than the part read before the failure.
            drivers.Clear();
        }
        return drivers;
    }

    /// <summary>
    /// Empties the list that InstallViaWUAWithResultsAsync appends to; RebootRequired is left
    /// unchanged.
    /// </summary>
    public static void ClearWuaProgressState() => WuaWithResults.Clear();
}
