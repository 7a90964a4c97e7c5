/*
 * Builds the Drivers tab's device list on a worker task. It joins three sources: the PnP entity
 * table for status and friendly names, the spooler's printer drivers, and the signed-driver table.
 * It then adds the failing or unclassed devices that the signed-driver table has no row for. After
 * the list is published on the UI thread, the failing drivers collected along the way are sent to
 * the driver server and reconciled there. The reporting helpers stamp each report with the app
 * hash, host name and user name. Update attempts are reported one per target, and an install that
 * claimed success while the live version stayed put becomes an extra "DriverIssue" report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows;
using DriverCore;

namespace DriverManager;

public partial class MainWindow
{
    // ── Drivers tab ───────────────────────────────────────────────────────────

    // WMI scan: Win32_PnPEntity (device status) + Win32_PnPSignedDriver (version/date),
    // plus the printer drivers from the printer store.
    private void LoadDriversAsync()
    {
        // Overlapping scans are refused. The flag is set here and reset only inside the dispatcher
        // callback in finally, so a second request before the first scan publishes simply returns.
        if (_driversLoadInProgress)
            return;

        _driversLoadInProgress = true;
        System.Threading.Tasks.Task.Run(() =>
        {
            // These lists are filled on the worker thread. When the scan throws they may be half
            // full, but then only the error dialog is shown and nothing is reported.
            List<DriverInfo> drivers = [];
            List<CorruptedDriverReport> corruptedReports = [];
            System.Exception? scanError = null;

            try
            {
                // DeviceID → ConfigManagerErrorCode (complete device list, one WMI query).
                Dictionary<string, uint> errorCodeByDeviceId = new(StringComparer.OrdinalIgnoreCase);
                // DeviceID → (friendly name, manufacturer) — used to resolve placeholder names.
                Dictionary<string, (string Name, string Mfr, string PnpClass, uint Error)> entityByDeviceId = new(StringComparer.OrdinalIgnoreCase);
                // One pass over every PnP entity fills both lookups. Keys compare
                // case-insensitively so that device IDs from the two WMI classes still join if
                // their casing differs.
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT DeviceID, Name, Manufacturer, PNPClass, ConfigManagerErrorCode FROM Win32_PnPEntity"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string did = obj["DeviceID"]?.ToString() ?? "";
                        // An entity without a DeviceID cannot be joined to a signed-driver row, so
                        // it is dropped here and never listed.
                        if (string.IsNullOrEmpty(did)) continue;
                        // A missing code counts as 0, the working state.
                        uint ecode = (uint)(obj["ConfigManagerErrorCode"] ?? 0u);
                        errorCodeByDeviceId[did] = ecode;
                        entityByDeviceId[did] = (
                            obj["Name"]?.ToString() ?? "",
                            obj["Manufacturer"]?.ToString() ?? "Unknown",
                            obj["PNPClass"]?.ToString() ?? "",
                            ecode);
                    }
                }

                // Printer drivers come from the printer store, not Win32_PnPSignedDriver; index
                // them by driver name so already-reported printer drivers aren't listed again.
                var printerDrivers = GetPrinterDrivers();
                // The printer store is read before the signed-driver query so that every printer
                // driver name is known when that query's rows are filtered.
                HashSet<string> printerDriverNames = new(StringComparer.OrdinalIgnoreCase);
                foreach ((string pName, string pManufacturer, string pVersion, string pDate,
                         string pStatus, string pDir, string[] pMissingFiles,
                         string pProvider, string[] pOwnedFiles) in printerDrivers)
                {
                    printerDriverNames.Add(pName);
                    // ModelName strips a leading manufacturer plus one space. For example, name "X
                    // Laser 4200" with manufacturer "X" gives "Laser 4200"; a name without that
                    // prefix is kept whole.
                    drivers.Add(new DriverInfo
                    {
                        DeviceName      = pName,
                        Manufacturer    = pManufacturer,
                        DriverVersion   = pVersion,
                        DriverDate      = pDate,
                        Status          = pStatus,
                        DeviceClass     = "Printer",
                        DriverDir       = pDir,
                        MissingFiles    = pMissingFiles,
                        DriverOwnedFiles= pOwnedFiles,
                        DriverType      = "Printer",
                        ModelName       = pName.StartsWith(pManufacturer + " ", StringComparison.OrdinalIgnoreCase)
                                          ? pName[(pManufacturer.Length + 1)..] : pName,
                    });

                    // Only printer drivers with files missing on disk are reported. Their report
                    // carries the provider and missing-file list but no error code or device
                    // instance ID.
                    if (pStatus == "Corrupted")
                        corruptedReports.Add(new CorruptedDriverReport
                        {
                            DriverName      = pName,
                            DriverType      = "Printer",
                            Manufacturer    = pManufacturer,
                            DriverVersion   = pVersion,
                            DriverDate      = pDate,
                            DeviceClass     = "Printer",
                            DriverDir       = pDir,
                            MissingFiles    = pMissingFiles,
                            Provider        = pProvider,
                        });
                }

                using (var searcher = new ManagementObjectSearcher(
                    "SELECT DeviceName, Manufacturer, DriverVersion, DriverDate, DeviceID, DeviceClass, InfName, DriverProviderName FROM Win32_PnPSignedDriver"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string deviceName = obj["DeviceName"]?.ToString() ?? "";
                        // A signed-driver row with a blank name is skipped here. Its device is
                        // then not in listedDeviceIds, so the entity pass below may still list it.
                        if (string.IsNullOrWhiteSpace(deviceName)) continue;

                        string devClass = obj["DeviceClass"]?.ToString() ?? "";

                        // Printer drivers already reported from the printer store.
                        bool isPrinter = devClass.Equals("Printer",    StringComparison.OrdinalIgnoreCase)
                                      || devClass.Equals("PrintQueue", StringComparison.OrdinalIgnoreCase);
                        // Printer-class rows for the local print queue, or for a driver already
                        // taken from the store, are dropped. Other printer-class rows are kept but
                        // get an empty DeviceClass below.
                        if (isPrinter && (deviceName.Equals("Local Print Queue", StringComparison.OrdinalIgnoreCase)
                                         || printerDriverNames.Contains(deviceName)))
                            continue;

                        // ConfigManagerErrorCode: 0 = working; anything else means the device
                        // failed to start and would keep erroring on every reboot.
                        string deviceId = obj["DeviceID"]?.ToString() ?? "";
                        // TryGetValue leaves entityError at 0 when the device is absent from the
                        // entity table, so such a row counts as OK. So do code 0 and the transient
                        // codes.
                        bool entityOk = !errorCodeByDeviceId.TryGetValue(deviceId, out uint entityError)
                                        || entityError == 0 || IsTransientDeviceCode(entityError);

                        // Prefer the live driver-store version; the WMI value can be stale.
                        string? wmiVersion   = obj["DriverVersion"]?.ToString();
                        // The registry lookup is keyed by the device instance ID, so a blank ID
                        // from WMI goes through the same lookup.
                        string? liveVersion  = DriverBackupService.GetRegistryDriverVersion(deviceId);
                        string  driverVersion = !string.IsNullOrEmpty(liveVersion) ? liveVersion
                                              : !string.IsNullOrEmpty(wmiVersion)  ? wmiVersion
                                              : "0.0.0.0";

                        string driverDate    = ParseDmtfDate(obj["DriverDate"]?.ToString() ?? "");
                        string manufacturer  = obj["Manufacturer"]?.ToString() ?? "Unknown";
                        string infName       = obj["InfName"]?.ToString() ?? "";
                        string provider      = obj["DriverProviderName"]?.ToString() ?? "";

                        // Prefer the friendly name from Win32_PnPEntity when it has one.
                        string displayName = entityByDeviceId.TryGetValue(deviceId, out var entityInfo)
                                             && !string.IsNullOrEmpty(entityInfo.Name)
                            ? entityInfo.Name
                            : deviceName;

                        // For a failing device the status comes from DeviceStatusLabel. For
                        // example, code 22 gives "Disabled" and code 10 gives "Error (Code 10)".
                        drivers.Add(new DriverInfo
                        {
                            DeviceName       = displayName,
                            Manufacturer     = manufacturer,
                            DriverVersion    = driverVersion,
                            DriverDate       = driverDate,
                            Status           = entityOk
                                ? "OK"
                                : IsTransientDeviceCode(entityError)
                                    ? "Disconnected"
                                    : DeviceStatusLabel(entityError),
                            DeviceClass      = isPrinter ? "" : devClass,
                            DeviceInstanceId = deviceId,
                            ConfigManagerErrorCode = entityError,
                            DriverType       = "NonPrinter",
                        });

                        // Codes 1 and 28 still show their status in the list, but they are not
                        // sent as corrupted reports. Code 28 is the "No Driver" case.
                        bool isUnsupportedHardware = entityError == 1 || entityError == 28;
                        if (!entityOk && !isUnsupportedHardware)
                            corruptedReports.Add(new CorruptedDriverReport
                            {
                                DriverName       = displayName,
                                DriverType       = "NonPrinter",
                                Manufacturer     = manufacturer,
                                DriverVersion    = driverVersion,
                                DriverDate       = driverDate,
                                DeviceClass      = devClass,
                                ErrorCode        = entityError.ToString(),
                                InfName          = infName,
                                Provider         = provider,
                                DeviceInstanceId = deviceId,
                            });
                    }
                }

                // Devices that Win32_PnPSignedDriver omits — no signed-driver row exists for
                // them at all. They are listed when they report an error code (e.g. "Device
                // cannot start (Code 10)") or have no device class.
                HashSet<string> listedDeviceIds = new(
                    drivers.Select(d => d.DeviceInstanceId), StringComparer.OrdinalIgnoreCase);
                // This third pass covers only entities that no printer or signed-driver row has
                // already listed by device instance ID.
                foreach ((string did, (string entName, string entMfr, string entClass,
                                       uint entError)) in entityByDeviceId)
                {
                    if (listedDeviceIds.Contains(did)) continue;
                    // A classed device is kept only when it reports an error, while an unclassed
                    // one passes this check regardless of its code.
                    if (!string.IsNullOrEmpty(entClass) && entError == 0) continue;
                    // A nameless entity is listed only when it reports an error, and then as
                    // "Unknown device".
                    if (string.IsNullOrWhiteSpace(entName) && entError == 0) continue;
                    string deviceLabel = string.IsNullOrWhiteSpace(entName) ? "Unknown device" : entName;

                    // These rows use the same status rule as signed-driver rows but carry no
                    // version, date or class. They are never added to corruptedReports.
                    bool ok = entError == 0 || IsTransientDeviceCode(entError);
                    drivers.Add(new DriverInfo
                    {
                        DeviceName       = deviceLabel,
                        Manufacturer     = entMfr,
                        DriverVersion    = "",
                        DriverDate       = "",
                        Status           = ok
                                           ? "OK"
                                           : IsTransientDeviceCode(entError)
                                               ? "Disconnected"
                                               : DeviceStatusLabel(entError),
                        DeviceClass      = "",
                        DeviceInstanceId = did,
                        ConfigManagerErrorCode = entError,
                        DriverType       = "NonPrinter",
                    });
                }

                // Rows are ordered by their Category and then by display name. Printer rows are
                // already mixed in at this point.
                drivers = drivers.OrderBy(d => d.Category).ThenBy(d => d.DeviceName).ToList();
            }
            catch (System.Exception ex)
            {
                // Any exception from the WMI queries ends the whole scan. The partial lists are
                // not published.
                scanError = ex;
            }
            finally
            {
                // Dispatcher.Invoke blocks this worker until the UI has taken the new list.
                // Because of that, the server calls below always start after the tab shows fresh
                // data.
                Dispatcher.Invoke(() =>
                {
                    _driversLoadInProgress = false;
                    if (scanError is not null)
                    {
                        new ConfirmDialog(this, "Error Reading Drivers", scanError.Message,
                                          "OK", null, ConfirmDialogKind.Warning, scanError.Message).ShowDialog();
                        return;
                    }

                    _allDrivers = new System.Collections.ObjectModel.ObservableCollection<DriverInfo>(drivers);
                    // Every row whose status is not exactly "OK" lands in the problem list. That
                    // includes "Disconnected", "Corrupted", "No Driver" and the error-code labels.
                    _driverProblems = drivers.Where(d => d.Status != "OK").ToList();
                    UpdateProblemsPlaceholderVisibility();
                    _fullScanDone = false;
                });

                // Both server calls are started without being awaited. Each catches and logs its
                // own failures, so nothing escapes this task.
                if (scanError is null)
                {
                    if (corruptedReports.Count > 0)
                        _ = SendCorruptedReportsAsync(corruptedReports);

                    // Reconcile runs even when no report was collected, passing the empty list.
                    _ = ReconcileCorruptedDriversAsync(corruptedReports);
                }
            }
        });
    }

    /// <summary>
    /// Each report is stamped in place with the app hash, host name and user name, then the whole
    /// list goes out in one call. Any failure, including the host lookup, is logged and swallowed.
    /// </summary>
    private async System.Threading.Tasks.Task SendCorruptedReportsAsync(
        List<CorruptedDriverReport> reports)
    {
        try
        {
            string appHash = LicenseService.GetAppHash("DriverManager|Company|v1");
            // GetHostEntry("") resolves the local machine, and its HostName is what the reports
            // carry as the FQDN.
            string fqdn    = System.Net.Dns.GetHostEntry("").HostName;
            string user    = System.Environment.UserName;

            foreach (CorruptedDriverReport report in reports)
            {
                report.AppHash     = appHash;
                report.ComputerFqdn = fqdn;
                report.UserName    = user;
            }

            await DriverServerClient.ReportCorruptedDriversAsync(_driverServerUrl, reports);
        }
        catch (System.Exception ex)
        {
            App.Log($"[CorruptedReport] SendCorruptedReportsAsync error: {ex.Message}");
        }
    }

    /// <summary>
    /// The scan uses the default "Corrupted" report type; other callers can pass another type to
    /// reconcile a different report set.
    /// </summary>
    private async System.Threading.Tasks.Task ReconcileCorruptedDriversAsync(
        List<CorruptedDriverReport> currentDrivers,
        string reportType = "Corrupted")
    {
        try
        {
            string appHash = LicenseService.GetAppHash("DriverManager|Company|v1");
            await DriverServerClient.ReconcileCorruptedDriversAsync(
                _driverServerUrl, appHash, currentDrivers, reportType);
        }
        catch (System.Exception ex)
        {
            App.Log($"[Reconcile] ReconcileCorruptedDriversAsync error: {ex.Message}");
        }
    }

    /// <summary>
    /// One attempt report is sent per target, awaited in turn. The results map takes a device name
    /// and returns its outcome text.
    /// </summary>
    private async System.Threading.Tasks.Task ReportUpdateAttemptsAsync(
        List<DriverUpdate> targets, Dictionary<string, string> results)
    {
        try
        {
            string appHash = LicenseService.GetAppHash("DriverManager|Company|v1");
            List<CorruptedDriverReport> driverIssues = new();
            foreach (DriverUpdate t in targets)
            {
                // A target missing from results counts as success, because err stays null, and so
                // does an outcome that starts with "Installed".
                results.TryGetValue(t.DeviceName, out string? err);
                // For example, an outcome of "Installed" counts as success. An outcome of "Access
                // denied" counts as failure and becomes LastError.
                bool ok = string.IsNullOrEmpty(err) || err.StartsWith("Installed");
                // VersionAfter starts as the target version on success and null on failure. On
                // success it is replaced by the live version when one can be read.
                string? actualAfter = ok ? t.NewVersion : null;

                if (ok)
                {
                    // A printer's version comes from a fresh spooler enumeration; any other
                    // device's comes from the registry by its device instance ID.
                    string? current = GetCurrentInstalledVersion(
                        t.DeviceName, t.DriverType == "Printer", t.DeviceInstanceId);
                    if (!string.IsNullOrEmpty(current))
                    {
                        actualAfter = current;
                        // For example, before "1.0", target "2.0" and current "1.0" is a silent
                        // failure. A current version of "2.0" or "1.5" is not.
                        if (IsSilentFailedUpdate(t.VersionBefore, t.NewVersion, current))
                        {
                            driverIssues.Add(new CorruptedDriverReport
                            {
                                ReportType       = "DriverIssue",
                                DriverName       = t.DeviceName,
                                DriverType       = t.DriverType,
                                Manufacturer     = t.Publisher,
                                DriverVersion    = t.VersionBefore,
                                VersionAttempted = t.NewVersion,
                                DriverDir        = t.DriverDir,
                                DeviceInstanceId = t.DeviceInstanceId,
                            });
                            App.Log($"[DriverIssue] '{t.DeviceName}' — install reported success but " +
                                    $"version stayed at {t.VersionBefore} (target {t.NewVersion}).");
                        }
                    }
                }

                DriverUpdateAttemptReport report = new()
                {
                    AppHash       = appHash,
                    DriverName    = t.DeviceName,
                    DriverType    = t.DriverType,
                    LastResult    = ok ? "Success" : "Failed",
                    LastError     = ok ? null : err,
                    VersionBefore = t.VersionBefore,
                    VersionAfter  = actualAfter,
                    UpdateSource  = "DriverServer",
                };
                // Reports go out one at a time. An exception here stops the remaining targets and
                // also skips sending the collected driver issues.
                await DriverServerClient.ReportUpdateAttemptAsync(_driverServerUrl, report);
            }
            // Issue reports go through SendCorruptedReportsAsync, which stamps them with the host
            // and user before sending.
            if (driverIssues.Count > 0)
                await SendCorruptedReportsAsync(driverIssues);
        }
        catch (System.Exception ex)
        {
            App.Log($"[UpdateAttempt] ReportUpdateAttemptsAsync error: {ex.Message}");
        }
    }

    // Codes 45 and 47: the device is unplugged or prepared for removal, not failing.
    internal static bool IsTransientDeviceCode(uint code) => _transientDeviceCodes.Contains(code);

    /// <summary>Status text for a Device Manager problem code; code 28 means no driver.</summary>
    internal static string DeviceStatusLabel(uint code) => code switch
    {
        22 => "Disabled",
        28 => "No Driver",
        _  => $"Error (Code {code})",
    };

    /// <summary>"20230115000000.******+000" gives "2023-01-15"; anything unreadable gives "".</summary>
    private static string ParseDmtfDate(string dmtf) =>
        dmtf.Length >= 8 && DateTime.TryParseExact(dmtf[..8], "yyyyMMdd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date)
            ? date.ToString("yyyy-MM-dd")
            : "";

    /// <summary>
    /// The spooler's installed printer drivers (level 6), each with the files it lists. A driver
    /// with any of those files gone is "Corrupted".
    /// </summary>
    private static List<(string Name, string Manufacturer, string Version, string Date, string Status,
        string Dir, string[] MissingFiles, string Provider, string[] OwnedFiles)> GetPrinterDrivers()
    {
        // Each tuple holds a driver's name, manufacturer, version, date, status, directory,
        // missing files, provider and owned files.
        var result = new List<(string, string, string, string, string, string, string[], string, string[])>();
        var filesByName = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        // When the exporter lists a driver name twice, TryAdd keeps the first file list.
        foreach (var (name, files) in DriverExporter.EnumeratePrinterDriverFiles())
            filesByName.TryAdd(name, files);

        uint needed = 0, returned = 0;
        // This first call passes an empty buffer only to learn the byte count needed for every
        // level-6 entry. The second call fills a buffer of that size.
        EnumPrinterDrivers(null, null, 6, 0, 0, ref needed, ref returned);
        // A needed size of 0 means there is nothing to read, so an empty list is returned.
        if (needed == 0) return result;
        // The buffer is freed in finally, so it is released even if marshalling an entry throws.
        nint buf = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!EnumPrinterDrivers(null, null, 6, buf, needed, ref needed, ref returned)) return result;
            // The structs sit back to back in the buffer, so entry i starts at i times the struct
            // size. Their string pointers are read before the buffer is freed.
            int stride = Marshal.SizeOf<NativePrinter.DRIVER_INFO_6>();
            for (int i = 0; i < returned; i++)
            {
                var info = Marshal.PtrToStructure<NativePrinter.DRIVER_INFO_6>(buf + i * stride);
                string name = Marshal.PtrToStringUni(info.pName) ?? "";
                if (string.IsNullOrWhiteSpace(name)) continue;
                // dwlDriverVersion packs the four 16-bit parts, major first.
                ulong v = info.dwlDriverVersion;
                // A driver with no known file list has nothing missing and is reported "OK".
                string[] owned = filesByName.GetValueOrDefault(name) ?? [];
                string[] missing = owned.Where(f => !File.Exists(f)).ToArray();
                result.Add((name, Marshal.PtrToStringUni(info.pMfgName) ?? "",
                    $"{v >> 48}.{(v >> 32) & 0xFFFF}.{(v >> 16) & 0xFFFF}.{v & 0xFFFF}",
                    info.ftDriverDate > 0 ? DateTime.FromFileTime(info.ftDriverDate).ToString("yyyy-MM-dd") : "",
                    missing.Length > 0 ? "Corrupted" : "OK",
                    Path.GetDirectoryName(Marshal.PtrToStringUni(info.pDriverPath) ?? "") ?? "",
                    missing, Marshal.PtrToStringUni(info.pProvider) ?? "", owned));
            }
        }
        catch (Exception ex) { App.Log($"[Drivers] Printer driver list failed: {ex.Message}"); }
        finally { Marshal.FreeHGlobal(buf); }
        // After an exception, the rows gathered before it are still returned.
        return result;
    }

    /// <summary>The version installed now: the spooler's for a printer, the registry's otherwise.</summary>
    private static string GetCurrentInstalledVersion(string deviceName, bool isPrinter, string deviceInstanceId) =>
        isPrinter
            ? GetPrinterDrivers().FirstOrDefault(p => p.Name.Equals(deviceName, StringComparison.OrdinalIgnoreCase)).Version ?? ""
            : DriverBackupService.GetRegistryDriverVersion(deviceInstanceId) ?? "";

    /// <summary>
    /// An install that reported success while the device still runs the version it had before,
    /// and that version is not the target.
    /// </summary>
    private static bool IsSilentFailedUpdate(string? before, string? target, string? actual) =>
        !string.IsNullOrEmpty(actual) && string.Equals(actual, before, StringComparison.OrdinalIgnoreCase)
        && !string.Equals(actual, target, StringComparison.OrdinalIgnoreCase);
}
