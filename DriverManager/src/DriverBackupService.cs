/*
 * Backs up a driver before it changes, restores it from that backup, and repairs printer queues.
 * DoBackup, run off-thread by BackupAsync, copies a printer driver's files and print registry keys
 * or pnputil-exports a non-printer package, writes _manifest.json last and prunes older backups of
 * that driver name. ListBackups and pruning see only folders holding that manifest; DoRestoreAsync
 * tries three installers for a non-printer, or copies files back and re-imports registry exports
 * while the spooler is stopped. The heal methods read queues via WMI, re-link them with
 * Set-Printer and set them online; RelinkQueue's last refusal, kept in _lastRelinkDenied, steers
 * AssessPrinterHeal's reason.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DriverManager;

public static class DriverBackupService
{
    /// <summary>
    /// Per-user folder that holds one subfolder per backup, named "{timestamp}_{device}";
    /// AppDataRoot below is derived from its parent.
    /// </summary>
    public static readonly string BackupRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DriverManager", "Backups");

    /// <summary>
    /// Written into every backup folder; folders without it are ignored by ListBackups and
    /// PruneOlderBackups, and restore skips copying it back.
    /// </summary>
    private const string ManifestFile = "_manifest.json";
    /// <summary>
    /// Written in the form reg.exe expects, with HKLM abbreviated; a driver's subkey under this one
    /// path is exported to _driver.reg.
    /// </summary>
    private const string PrintEnvKey  =
        @"HKLM\SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Drivers\Version-3";
    /// <summary>
    /// Each queue bound to the driver has its subkey here exported to its own
    /// _printer_&lt;name&gt;.reg file.
    /// </summary>
    private const string PrintersKey  =
        @"HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers";

    // ── Backup ────────────────────────────────────────────────────────────────

    public static async Task<DriverBackupInfo?> BackupAsync(DriverUpdate update, IProgress<string>? progress = null)
    {
        // Printer drivers live in DriverDir; non-printer drivers are in the Driver Store — back up by INF path via pnputil.
        if (update.DriverType == "NonPrinter")
        {
            // A non-printer package is located by querying pnputil with the instance ID, so
            // without one there is nothing to export and null means no backup.
            if (string.IsNullOrWhiteSpace(update.DeviceInstanceId))
            {
                App.Log($"[DriverBackup] No DeviceInstanceId for non-printer '{update.DeviceName}' — backup skipped.");
                return null;
            }
        }
        else if (string.IsNullOrWhiteSpace(update.DriverDir) || !Directory.Exists(update.DriverDir))
        {
            // Printer backups copy files out of DriverDir, so a blank or missing folder leaves
            // nothing to save.
            App.Log($"[DriverBackup] No DriverDir for '{update.DeviceName}' — backup skipped.");
            return null;
        }

        // DoBackup blocks on file copies and child processes (pnputil, reg, powershell), so it
        // runs on the thread pool.
        return await Task.Run(() => DoBackup(update, progress));
    }

    /// <summary>
    /// Returns the manifest data on success, or null on any exception or when a non-printer export
    /// produced no files.
    /// </summary>
    private static DriverBackupInfo? DoBackup(DriverUpdate update, IProgress<string>? progress)
    {
        try
        {
            progress?.Report($"Backing up '{update.DeviceName}'…");
            App.Log($"[DriverBackup] Backing up '{update.DeviceName}' from '{update.DriverDir}'");

            var safe      = SafeFileName(update.DeviceName);
            // This format sorts lexically in time order, which ListBackups relies on when it sorts
            // folder names descending. Two backups of the same device in one second map to the
            // same folder, and the overwriting copies replace its files.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var backupDir = Path.Combine(BackupRoot, $"{timestamp}_{safe}");
            Directory.CreateDirectory(backupDir);

            bool isNonPrinter = update.DriverType == "NonPrinter";
            int filesCopied   = 0;

            if (!isNonPrinter)
            {
                IEnumerable<string> copyable;
                // When the driver's own file list is known, only files in DriverDir whose names
                // match it are copied, compared by file name alone and ignoring case, so a listed
                // "C:\x\ABC.DLL" matches DriverDir\abc.dll.
                if (update.DriverOwnedFiles is { Length: > 0 })
                {
                    // Scoped backup — only the files this driver version owns.
                    var ownedNames = update.DriverOwnedFiles
                        .Select(Path.GetFileName)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // Directory.GetFiles is top-level only, so subfolders of DriverDir are never
                    // backed up.
                    copyable = Directory.GetFiles(update.DriverDir)
                        .Where(f => ownedNames.Contains(Path.GetFileName(f)));
                    App.Log($"[DriverBackup] Scoped backup: {update.DriverOwnedFiles.Length} registered file(s) for '{update.DeviceName}'");
                }
                else
                {
                    // Fallback when no file list is known — copy everything in DriverDir.
                    copyable = Directory.GetFiles(update.DriverDir);
                }
                foreach (var file in copyable)
                {
                    // A file that cannot be copied is logged and skipped; filesCopied counts only
                    // successes, and a printer backup goes on even when it reaches zero.
                    try { File.Copy(file, Path.Combine(backupDir, Path.GetFileName(file)), overwrite: true); filesCopied++; }
                    catch (Exception ex) { App.Log($"[DriverBackup] Skipped '{Path.GetFileName(file)}': {ex.Message}"); }
                }
                App.Log($"[DriverBackup] Backed up {filesCopied} file(s) → '{backupDir}'");
                // Export failures only reach the log, so a backup can lack _driver.reg, and
                // restore then skips that import.
                RegExport($@"{PrintEnvKey}\{update.DeviceName}", Path.Combine(backupDir, "_driver.reg"));
                // Printer names come from Get-Printer and pass through SafeFileName, so each .reg
                // file name is legal on disk.
                foreach (var printerName in GetPrinterNamesForDriver(update.DeviceName))
                {
                    var regFile = Path.Combine(backupDir, "_printer_" + SafeFileName(printerName) + ".reg");
                    RegExport($@"{PrintersKey}\{printerName}", regFile);
                }
            }
            else
            {
                // Non-printer: export the currently installed driver package via pnputil.
                App.Log($"[DriverBackup] Non-printer '{update.DeviceName}' — exporting current driver package for rollback.");
                // BackupAsync already rejected a blank DeviceInstanceId for non-printers, and this
                // branch runs only for them.
                var infPath = FindCurrentDriverInf(update.DeviceInstanceId!);
                if (!string.IsNullOrWhiteSpace(infPath))
                {
                    // pnputil /export-driver copies the current package into backupDir; exit code
                    // 0 is the only success accepted.
                    var (exp, expOut, expErr) = RunPnputilSync($"/export-driver \"{infPath}\" \"{backupDir}\"");
                    if (exp == 0)
                    {
                        // The file count is the number of top-level files pnputil left in
                        // backupDir after the export.
                        filesCopied = Directory.GetFiles(backupDir).Length;
                        App.Log($"[DriverBackup] Exported '{infPath}' to '{backupDir}' ({filesCopied} file(s))");
                    }
                    else
                    {
                        App.Log($"[DriverBackup] Export of '{infPath}' failed (exit={exp}) — rollback will not be available.");
                    }
                }
                else
                {
                    App.Log($"[DriverBackup] Could not find current driver INF for '{update.DeviceName}' — rollback will not be available.");
                }

                // With nothing exported there is nothing to restore, so the folder is removed and
                // no manifest is written, keeping it out of ListBackups.
                if (filesCopied == 0)
                {
                    App.Log($"[DriverBackup] No files exported for '{update.DeviceName}' — discarding empty backup dir.");
                    // A failed delete is ignored; the leftover folder has no manifest, so listing
                    // and pruning pass over it.
                    try { Directory.Delete(backupDir, recursive: true); } catch { }
                    return null;
                }
            }

            // Version comes from VersionBefore, the version being replaced, and MissingFilePaths
            // is what restore deletes to bring the folder back to this state.
            var info = new DriverBackupInfo
            {
                DriverName         = update.DeviceName,
                Version            = update.VersionBefore ?? "",
                OriginalDir        = update.DriverDir,
                BackupDir          = backupDir,
                BackupTime         = DateTime.Now,
                DriverType         = update.DriverType ?? "",
                FileCount          = filesCopied,
                MissingFilePaths   = update.MissingFiles?.ToList() ?? new(),
                DeviceInstanceId   = update.DeviceInstanceId ?? "",
            };
            // The manifest is written only after every copy and export above, so a folder holding
            // it is a completed backup.
            File.WriteAllText(
                Path.Combine(backupDir, ManifestFile),
                JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true }));

            // Runs after the new manifest exists and excludes this folder, so only the newest
            // backup per driver name survives; prune failures are logged and do not affect the
            // returned info.
            PruneOlderBackups(update.DeviceName, backupDir);
            return info;
        }
        catch (Exception ex)
        {
            // Any exception, such as a failed CreateDirectory or manifest write, yields null; a
            // partly filled folder may remain without a manifest.
            App.Log($"[DriverBackup] Backup failed for '{update.DeviceName}': {ex.Message}");
            return null;
        }
    }

    // ── Restore ───────────────────────────────────────────────────────────────

    public static async Task<bool> RestoreAsync(DriverBackupInfo backup, IProgress<string>? progress = null)
        => await DoRestoreAsync(backup, progress);

    /// <summary>
    /// Returns true on success, or false after logging and reporting through progress, since every
    /// failure below, including the deliberate throws, lands in the outer catch.
    /// </summary>
    private static async Task<bool> DoRestoreAsync(DriverBackupInfo backup, IProgress<string>? progress)
    {
        try
        {
            progress?.Report($"Restoring '{backup.DriverName}'…");
            App.Log($"[DriverBackup] Restoring '{backup.DriverName}' (type={backup.DriverType})");

            // The throw is caught below, so a deleted backup folder gives false with this message.
            if (!Directory.Exists(backup.BackupDir))
                throw new DirectoryNotFoundException($"Backup not found: {backup.BackupDir}");

            if (backup.DriverType == "NonPrinter")
            {
                // Only top-level .inf files count, and names starting with "_" are skipped; when
                // several remain, infs[0] is whichever GetFiles lists first.
                var infs = Directory.GetFiles(backup.BackupDir, "*.inf")
                    .Where(f => !Path.GetFileName(f).StartsWith("_"))
                    .ToArray();
                // A non-printer backup with no .inf cannot be installed from, so restore stops
                // here with guidance for the user.
                if (infs.Length == 0)
                    throw new InvalidOperationException(
                        $"No driver package found in backup for '{backup.DriverName}'. " +
                        "This backup was created before driver export was supported — please reinstall the previous driver version manually.");

                var infPath = Path.GetFullPath(infs[0]);
                // The version before any attempt is kept so the final check can tell whether
                // anything changed even when every call reported failure.
                var verBefore = GetRegistryDriverVersion(backup.DeviceInstanceId!);
                var hwId      = GetDeviceHardwareId(backup.DeviceInstanceId!);
                // The currently installed package is looked up now, before the attempts, so
                // attempt 3 knows which package to remove.
                var curOemInf = FindCurrentDriverInf(backup.DeviceInstanceId!);

                App.Log($"[DriverBackup] === ROLLBACK START ===");
                App.Log($"[DriverBackup] Driver     : '{backup.DriverName}'");
                App.Log($"[DriverBackup] INF        : '{infPath}'");
                App.Log($"[DriverBackup] InstanceId : '{backup.DeviceInstanceId}'");
                App.Log($"[DriverBackup] HardwareId : '{hwId}'");
                App.Log($"[DriverBackup] CurrentOEM : '{curOemInf}'");
                App.Log($"[DriverBackup] Ver before : '{verBefore}'");
                App.Log($"[DriverBackup] Ver target : '{backup.Version}'");

                // ── Attempt 1: DiInstallDriver with DIIRFLAG_FORCE_INF (forces downgrade) ─
                progress?.Report("Attempt 1: DiInstallDriver force-install…");
                App.Log($"[DriverBackup] Attempt 1: DiInstallDriver(DIIRFLAG_FORCE_INF)");
                // Attempt 1 counts as success whenever the call returns true; the version read
                // afterwards is only logged, not compared.
                var ok1 = NativeMethods.DiInstallDriver(IntPtr.Zero, infPath,
                    NativeMethods.DIIRFLAG_FORCE_INF, out var reboot1);
                // The Win32 error is read right after the native call, before the registry reads
                // below run and can change it.
                var err1 = Marshal.GetLastWin32Error();
                var verAfter1 = GetRegistryDriverVersion(backup.DeviceInstanceId!);
                App.Log($"[DriverBackup] Attempt 1: ok={ok1} win32err={err1}(0x{err1:X8}) reboot={reboot1} ver_after='{verAfter1}'");

                if (ok1)
                {
                    var msg = reboot1
                        ? $"'{backup.DriverName}' rolled back — restart required."
                        : $"'{backup.DriverName}' rolled back successfully.";
                    App.Log($"[DriverBackup] SUCCESS via attempt 1. {msg}");
                    progress?.Report(msg);
                    return true;
                }

                // ── Attempt 2: UpdateDriverForPlugAndPlayDevices with INSTALLFLAG_FORCE ─
                progress?.Report("Attempt 2: UpdateDriverForPlugAndPlayDevices force…");
                App.Log($"[DriverBackup] Attempt 2: UpdateDriverForPlugAndPlayDevices hwid='{hwId}'");
                // GetDeviceHardwareId returns "" when the device has no HardwareID value, and the
                // attempt is then skipped.
                if (!string.IsNullOrEmpty(hwId))
                {
                    // Installs from the backup INF onto devices matching hwId, forcing the install
                    // even when the driver already present ranks higher.
                    var ok2 = NativeMethods.UpdateDriverForPlugAndPlayDevices(IntPtr.Zero, hwId, infPath,
                        NativeMethods.INSTALLFLAG_FORCE, out var reboot2);
                    var err2 = Marshal.GetLastWin32Error();
                    var verAfter2 = GetRegistryDriverVersion(backup.DeviceInstanceId!);
                    App.Log($"[DriverBackup] Attempt 2: ok={ok2} win32err={err2}(0x{err2:X8}) reboot={reboot2} ver_after='{verAfter2}'");
                    if (ok2)
                    {
                        var msg = reboot2
                            ? $"'{backup.DriverName}' rolled back — restart required."
                            : $"'{backup.DriverName}' rolled back successfully.";
                        App.Log($"[DriverBackup] SUCCESS via attempt 2. {msg}");
                        progress?.Report(msg);
                        return true;
                    }
                }
                else App.Log($"[DriverBackup] Attempt 2 skipped — no hardware ID.");

                // ── Attempt 3: delete current driver then reinstall from backup ───
                progress?.Report("Attempt 3: Remove current driver + reinstall backup…");
                App.Log($"[DriverBackup] Attempt 3: delete '{curOemInf}' then add backup");
                if (!string.IsNullOrEmpty(curOemInf))
                {
                    // The current package is removed first so it cannot be chosen over the backup;
                    // this exit code is only logged and the add runs regardless.
                    var (delExit, delOut, delErr) = RunPnputilSync($"/delete-driver \"{curOemInf}\" /uninstall /force");
                    App.Log($"[DriverBackup] delete-driver exit={delExit} out={delOut.Trim()} err={delErr.Trim()}");
                    var (addExit, addOut, addErr) = RunPnputilSync($"/add-driver \"{infPath}\" /install");
                    App.Log($"[DriverBackup] add-driver exit={addExit} out={addOut.Trim()} err={addErr.Trim()}");
                    var verAfter3 = GetRegistryDriverVersion(backup.DeviceInstanceId!);
                    App.Log($"[DriverBackup] Attempt 3: del_exit={delExit} add_exit={addExit} ver_after='{verAfter3}'");
                    // Success is decided by the add-driver exit code alone: 0, 259 and 3010 are
                    // accepted, and only 3010 is reported as needing a restart.
                    if (addExit == 0 || addExit == 259 || addExit == 3010)
                    {
                        var msg = addExit == 3010
                            ? $"'{backup.DriverName}' rolled back — restart required."
                            : $"'{backup.DriverName}' rolled back successfully.";
                        App.Log($"[DriverBackup] SUCCESS via attempt 3. {msg}");
                        progress?.Report(msg);
                        return true;
                    }
                }
                else App.Log($"[DriverBackup] Attempt 3 skipped — current OEM INF unknown.");

                // All attempts exhausted — check if version changed at all
                var verFinal = GetRegistryDriverVersion(backup.DeviceInstanceId!);
                App.Log($"[DriverBackup] Final version check: before='{verBefore}' after='{verFinal}'");
                // Last resort: any non-empty version that differs from the starting one counts as
                // a rollback, so "2.0" before and "1.9" now succeeds, while an unchanged or
                // unreadable version throws.
                if (!string.IsNullOrEmpty(verFinal) && !string.Equals(verFinal, verBefore, StringComparison.OrdinalIgnoreCase))
                {
                    App.Log($"[DriverBackup] Version changed — treating as success despite error codes.");
                    progress?.Report($"'{backup.DriverName}' rolled back successfully.");
                    return true;
                }
                App.Log($"[DriverBackup] === ROLLBACK FAILED — all attempts exhausted ===");
                // Caught by the outer catch, so the caller gets false and this text through
                // progress.
                throw new InvalidOperationException(
                    $"All rollback attempts failed for '{backup.DriverName}'.\n" +
                    $"Version before: {verBefore}, version now: {verFinal}.\n" +
                    $"Check the log file for Win32 error details.");
            }

            // Recreated in case the update or a cleanup removed the original driver folder, so the
            // copies below have a target.
            Directory.CreateDirectory(backup.OriginalDir);

            progress?.Report("Stopping Print Spooler…");
            // The spooler is stopped so it does not hold the driver files open during the copy;
            // RunNetCommandAsync logs errors instead of throwing, so restore continues even if the
            // stop fails.
            await RunNetCommandAsync("stop spooler");

            int filesCopied = 0, filesFailed = 0;
            try
            {
                // Every top-level file except the manifest is copied back, including the .reg
                // exports, since only ManifestFile is skipped.
                foreach (var file in Directory.GetFiles(backup.BackupDir))
                {
                    var name = Path.GetFileName(file);
                    if (name == ManifestFile) continue;
                    try
                    {
                        File.Copy(file, Path.Combine(backup.OriginalDir, name), overwrite: true);
                        filesCopied++;
                    }
                    catch (Exception ex) { filesFailed++; App.Log($"[DriverBackup] Restore skipped '{name}': {ex.Message}"); }
                }
                App.Log($"[DriverBackup] Restored {filesCopied} file(s) to '{backup.OriginalDir}'");

                // Remove files placed by the update that are recorded in the backup manifest.
                if (backup.MissingFilePaths?.Count > 0)
                {
                    // Paths recorded as missing when the backup was taken are deleted if they now
                    // exist, returning the folder to the backed-up state; a failed delete is only
                    // logged.
                    foreach (var missingPath in backup.MissingFilePaths)
                    {
                        try
                        {
                            if (File.Exists(missingPath))
                            {
                                File.Delete(missingPath);
                                App.Log($"[DriverBackup] Removed update-placed file to restore corrupt state: '{missingPath}'");
                            }
                        }
                        catch (Exception ex) { App.Log($"[DriverBackup] Could not remove '{missingPath}': {ex.Message}"); }
                    }
                }

                // Restore the captured print registry so the driver is recognized again.
                var driverReg = Path.Combine(backup.BackupDir, "_driver.reg");
                // reg import failures are only logged, so restore can succeed with files in place
                // but registry entries not re-imported.
                if (File.Exists(driverReg)) RegImport(driverReg);

                // Picks up one export per printer queue that used the driver at backup time; none
                // exist if no queue was bound then.
                var printerRegFiles = Directory.GetFiles(backup.BackupDir, "_printer_*.reg");
                foreach (var regFile in printerRegFiles)
                    RegImport(regFile);
            }
            finally
            {
                // In finally so the spooler is started again even when a copy or import above
                // throws.
                progress?.Report("Starting Print Spooler…");
                await RunNetCommandAsync("start spooler");
            }

            // Checked after the spooler restart and registry import, so a partial restore still
            // applies everything it could but reports false through the catch.
            if (filesFailed > 0)
                throw new IOException($"{filesFailed} file(s) could not be restored to '{backup.OriginalDir}'.");
            progress?.Report($"'{backup.DriverName}' restored successfully.");
            return true;
        }
        catch (Exception ex)
        {
            App.Log($"[DriverBackup] Restore failed for '{backup.DriverName}': {ex.Message}");
            progress?.Report($"Restore failed: {ex.Message}");
            return false;
        }
    }

    // ── List / Delete ─────────────────────────────────────────────────────────

    public static List<DriverBackupInfo> ListBackups()
    {
        // An empty list is returned when no backup was ever made.
        var result = new List<DriverBackupInfo>();
        if (!Directory.Exists(BackupRoot)) return result;

        // Folder names start with the timestamp and share one parent, so descending order lists
        // the newest backups first.
        foreach (var dir in Directory.GetDirectories(BackupRoot).OrderByDescending(d => d))
        {
            var manifest = Path.Combine(dir, ManifestFile);
            // Folders without a manifest, such as an emptied non-printer export that could not be
            // deleted, are not listed.
            if (!File.Exists(manifest)) continue;
            try
            {
                var json = File.ReadAllText(manifest);
                var info = JsonSerializer.Deserialize<DriverBackupInfo>(json);
                // BackupDir is set to the folder where the manifest was found, so restore and
                // delete use that location rather than the stored path.
                if (info != null) { info.BackupDir = dir; result.Add(info); }
            }
            catch (Exception ex)
            {
                // An unreadable or invalid manifest hides only its own folder; listing continues
                // with the rest.
                App.Log($"[DriverBackup] Skipped corrupt manifest in '{dir}': {ex.Message}");
            }
        }
        return result;
    }

    /// <summary>
    /// A folder already gone counts as deleted; other failures are logged and rethrown to the
    /// caller, unlike most methods here, which swallow errors.
    /// </summary>
    public static void DeleteBackup(DriverBackupInfo backup)
    {
        try
        {
            if (Directory.Exists(backup.BackupDir))
                Directory.Delete(backup.BackupDir, recursive: true);
            App.Log($"[DriverBackup] Deleted backup '{backup.BackupDir}'");
        }
        catch (Exception ex)
        {
            App.Log($"[DriverBackup] Delete failed: {ex.Message}");
            throw;
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static async Task RunNetCommandAsync(string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName               = "net",
                Arguments              = args,
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
            });
            // The exit code is logged but not returned, and failures to start are only logged, so
            // callers cannot tell whether the net command worked.
            if (p != null) await p.WaitForExitAsync();
            App.Log($"[DriverBackup] net {args} → exit {p?.ExitCode}");
        }
        catch (Exception ex) { App.Log($"[DriverBackup] net {args}: {ex.Message}"); }
    }

    /// <summary>
    /// Returns exit code -1 with a message in stderr when pnputil cannot be started or throws, so
    /// callers treat that as failure without a try block.
    /// </summary>
    private static (int exitCode, string stdout, string stderr) RunPnputilSync(string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName               = "pnputil",
                Arguments              = args,
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
            });
            if (p == null) return (-1, "", "Failed to start pnputil");
            // All of stdout is read before stderr, and both before WaitForExit, so the returned
            // exit code is from a finished process.
            var stdout = p.StandardOutput.ReadToEnd();
            var stderr = p.StandardError.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, stdout, stderr);
        }
        catch (Exception ex) { return (-1, "", ex.Message); }
    }

    /// <summary>Finds the current OEM INF path for a device instance via pnputil /enum-devices.</summary>
    internal static string FindCurrentDriverInf(string deviceInstanceId)
    {
        // Any non-zero exit, including -1 from a failed start, means no INF is known and "" is
        // returned.
        var (exit, stdout, _) = RunPnputilSync($@"/enum-devices /instanceid ""{deviceInstanceId}""");
        if (exit != 0) return "";

        // pnputil /enum-devices output lines like:
        //   Driver Name:        C:\Windows\System32\DriverStore\...\something.inf
        // or
        //   Published Name:     my_nic_driver_v1.inf
        foreach (var line in stdout.Split('\n'))
        {
            // The first line carrying either label whose value ends in .inf wins. Splitting at the
            // first colon keeps a drive letter intact: "Driver Name: C:\x\y.inf" gives
            // "C:\x\y.inf", and "Published Name: y.inf" gives "y.inf".
            var trimmed = line.Trim();
            if (trimmed.StartsWith("Driver Name:", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("Published Name:", StringComparison.OrdinalIgnoreCase))
            {
                var colon = trimmed.IndexOf(':');
                if (colon >= 0)
                {
                    var val = trimmed[(colon + 1)..].Trim();
                    if (val.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
                        return val;
                }
            }
        }
        return "";
    }

    private static List<string> GetPrinterNamesForDriver(string driverName)
    {
        var names = new List<string>();
        try
        {
            // The driver name reaches PowerShell through the DM_PRINTER_DRIVER environment
            // variable rather than the command text, so quotes or spaces in it are not parsed as
            // part of the command.
            var psi = new ProcessStartInfo
            {
                FileName               = "powershell",
                Arguments              = "-NonInteractive -Command \"Get-Printer | Where-Object { $_.DriverName -eq $env:DM_PRINTER_DRIVER } | Select-Object -ExpandProperty Name\"",
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true
            };
            psi.Environment["DM_PRINTER_DRIVER"] = driverName;
            using var p = Process.Start(psi);
            if (p == null) return names;
            var output = p.StandardOutput.ReadToEnd();
            // Output has already been read to the end, so this wait of at most 15 seconds is only
            // for the process to finish.
            p.WaitForExit(15_000);
            // Get-Printer prints one queue name per line; trimming removes the trailing carriage
            // return and padding.
            foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var name = line.Trim();
                if (!string.IsNullOrEmpty(name)) names.Add(name);
            }
            App.Log($"[DriverBackup] Printers using '{driverName}': {string.Join(", ", names)}");
        }
        catch (Exception ex) { App.Log($"[DriverBackup] GetPrinterNamesForDriver: {ex.Message}"); }
        // An empty list is returned when PowerShell cannot start or throws, so backup then exports
        // no printer keys.
        return names;
    }

    private static void RegExport(string key, string filePath)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName               = "reg",
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
            };
            // ArgumentList passes the key and file path as separate arguments, so spaces in
            // printer or driver names need no manual quoting; /y overwrites an existing file.
            psi.ArgumentList.Add("export");
            psi.ArgumentList.Add(key);
            psi.ArgumentList.Add(filePath);
            psi.ArgumentList.Add("/y");
            using var p = Process.Start(psi);
            // If reg has not exited within 10 seconds, reading ExitCode throws, and the catch
            // below logs it.
            p?.WaitForExit(10_000);
            App.Log($"[DriverBackup] reg export → '{filePath}' (exit {p?.ExitCode})");
        }
        catch (Exception ex) { App.Log($"[DriverBackup] RegExport('{key}'): {ex.Message}"); }
    }

    private static void RegImport(string filePath)
    {
        try
        {
            // The path is quoted inside Arguments because it sits under BackupRoot, which can
            // contain spaces.
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName               = "reg",
                Arguments              = $"import \"{filePath}\"",
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
            });
            p?.WaitForExit(10_000);
            App.Log($"[DriverBackup] reg import ← '{filePath}' (exit {p?.ExitCode})");
        }
        catch (Exception ex) { App.Log($"[DriverBackup] RegImport('{filePath}'): {ex.Message}"); }
    }

    /// <summary>
    /// Deletes every other backup folder whose manifest names the same driver, ignoring case, so
    /// keepDir remains the only backup of that driver.
    /// </summary>
    private static void PruneOlderBackups(string driverName, string keepDir)
    {
        if (!Directory.Exists(BackupRoot)) return;
        foreach (var dir in Directory.GetDirectories(BackupRoot))
        {
            // keepDir and dir are both built from BackupRoot, so a plain string comparison
            // identifies the new backup.
            if (string.Equals(dir, keepDir, StringComparison.OrdinalIgnoreCase)) continue;
            var manifest = Path.Combine(dir, ManifestFile);
            if (!File.Exists(manifest)) continue;
            try
            {
                var info = JsonSerializer.Deserialize<DriverBackupInfo>(
                    File.ReadAllText(manifest));
                // Manifests for other drivers are left alone; a manifest that fails to parse is
                // logged in the catch and its folder kept.
                if (info == null || !string.Equals(info.DriverName, driverName,
                        StringComparison.OrdinalIgnoreCase)) continue;

                Directory.Delete(dir, recursive: true);
                App.Log($"[DriverBackup] Pruned old backup: '{dir}'");
            }
            catch (Exception ex) { App.Log($"[DriverBackup] Prune failed for '{dir}': {ex.Message}"); }
        }
    }

    private static string SafeFileName(string name)
    {
        // Characters invalid in file names are dropped by splitting on them and rejoining: "HP:
        // Laser/Jet" becomes "HP LaserJet". The result is capped at 50 characters and can be
        // empty.
        var safe = string.Concat(name.Split(Path.GetInvalidFileNameChars())).Trim();
        return safe.Length > 50 ? safe[..50] : safe;
    }

    /// <summary>Reads the current installed version from Windows registry for the given device instance.</summary>
    internal static string? GetRegistryDriverVersion(string deviceInstanceId)
    {
        // The device's Enum key holds a Driver value, a path relative to Control\Class; the
        // DriverVersion under that path is returned, or null if any step is absent or throws.
        if (string.IsNullOrEmpty(deviceInstanceId)) return null;
        try
        {
            using var enumKey = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey($@"SYSTEM\CurrentControlSet\Enum\{deviceInstanceId}");
            var driverSubkey = enumKey?.GetValue("Driver")?.ToString();
            if (string.IsNullOrEmpty(driverSubkey)) return null;
            using var classKey = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey($@"SYSTEM\CurrentControlSet\Control\Class\{driverSubkey}");
            return classKey?.GetValue("DriverVersion")?.ToString();
        }
        catch { return null; }
    }

    /// <summary>Returns the hardware ID for a device instance from the Windows registry.</summary>
    internal static string GetDeviceHardwareId(string deviceInstanceId)
    {
        if (string.IsNullOrEmpty(deviceInstanceId)) return "";
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey($@"SYSTEM\CurrentControlSet\Enum\{deviceInstanceId}");
            // HardwareID is a multi-string value read as string[]; only its first entry is used,
            // and any other value type gives "".
            return key?.GetValue("HardwareID") is string[] ids && ids.Length > 0 ? ids[0] : "";
        }
        catch { return ""; }
    }

    // ── Printer heal ──────────────────────────────────────────────────────────

    public sealed record PrinterHealAssessment(List<string> Unresolved, HealBlockReason Reason);

    /// <summary>
    /// Down is decided by ReadPrinterQueues and covers both offline queues and queues whose driver
    /// is not installed.
    /// </summary>
    private sealed record PrinterQueue(string Name, string DriverName, bool Down);

    // %LocalAppData%\DriverManager, the folder above BackupRoot.
    private static readonly string AppDataRoot        = Path.GetDirectoryName(BackupRoot)!;
    /// <summary>
    /// Written when verification gives up with queues still down, and removed by ClearHealNote.
    /// </summary>
    private static readonly string HealNotePath       = Path.Combine(AppDataRoot, "heal_note.txt");
    /// <summary>
    /// Rewritten on each ScanCorruptedDriverFiles run with the drivers found to have missing files.
    /// </summary>
    private static readonly string CorruptedStatePath = Path.Combine(AppDataRoot, "corrupted_drivers.json");

    // Outcome of the last Set-Printer re-link in this process, reported by AssessPrinterHeal.
    private static volatile bool _lastRelinkDenied;

    /// <summary>
    /// Returns driver names, not queue names, for queues that are down, once per driver ignoring
    /// case; queues with no driver name are skipped, and errors give an empty list.
    /// </summary>
    public static List<string> GetBrokenPrinters()
    {
        try
        {
            return ReadPrinterQueues()
                .Where(q => q.Down && q.DriverName.Length > 0)
                .Select(q => q.DriverName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex)
        {
            App.Log($"[PrinterHeal] GetBrokenPrinters: {ex.Message}");
            return new();
        }
    }

    /// <summary>
    /// A driver name is unresolved when no queue uses it or any of its queues is down. The reason
    /// checks the last re-link refusal first, then a driver with no queue, and otherwise assumes
    /// the binding is lagging.
    /// </summary>
    public static PrinterHealAssessment AssessPrinterHeal(IEnumerable<string> driverNames)
    {
        var names = driverNames.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        try
        {
            var queues = ReadPrinterQueues();
            bool missing = false;
            // ToList runs the lambda over every name before missing is read below; lazy evaluation
            // would leave missing false.
            var unresolved = names.Where(n =>
            {
                var own = queues.Where(q => q.DriverName.Equals(n, StringComparison.OrdinalIgnoreCase)).ToList();
                if (own.Count == 0) missing = true;
                return own.Count == 0 || own.Any(q => q.Down);
            }).ToList();
            // Names "A" and "B", where A has one online queue and B has none, give Unresolved
            // ["B"] and QueueMissing, or AclDenied if the last re-link was refused.
            var reason = unresolved.Count == 0 ? HealBlockReason.None
                : _lastRelinkDenied ? HealBlockReason.AclDenied
                : missing ? HealBlockReason.QueueMissing
                : HealBlockReason.BindLag;
            if (unresolved.Count > 0)
                App.Log($"[PrinterHeal] Unresolved: {string.Join(", ", unresolved)} ({reason})");
            return new(unresolved, reason);
        }
        catch (Exception ex)
        {
            // An unreadable printer store proves nothing healed; the log says why.
            App.Log($"[PrinterHeal] AssessPrinterHeal: {ex.Message}");
            // When the queues cannot be read, every requested name is reported unresolved, so
            // callers keep retrying rather than assume success.
            return new(names, names.Count == 0 ? HealBlockReason.None : HealBlockReason.BindLag);
        }
    }

    public static void AutoBindPrintersToDrivers()
    {
        try
        {
            // The installed set is built once and passed in, so the driver list is not enumerated
            // twice.
            var installed = InstalledPrinterDrivers();
            // Only queues whose driver is installed qualify, so the re-link reapplies each queue's
            // own driver name; queues down for a missing driver stay untouched.
            var down = ReadPrinterQueues(installed)
                .Where(q => q.Down && installed.Contains(q.DriverName))
                .ToList();
            if (down.Count == 0) App.Log("[PrinterHeal] Auto-bind: no down queue with an installed driver");
            foreach (var q in down) RelinkQueue(q.Name, q.DriverName);
        }
        catch (Exception ex) { App.Log($"[PrinterHeal] AutoBindPrintersToDrivers: {ex.Message}"); }
    }

    public static void FixDownPrinterQueues(bool suppressRetry)
    {
        try
        {
            // null sets every offline queue online; queues down only because their driver is not
            // installed stay down.
            int onlined = SetQueuesOnline(null);
            var stillDown = ReadPrinterQueues().Where(q => q.Down).Select(q => q.Name).ToList();
            // The spooler restart is skipped when suppressRetry is true, which
            // VerifyAndHealPrinters passes so its loop never restarts the spooler.
            if (stillDown.Count > 0 && !suppressRetry)
            {
                App.Log($"[PrinterHeal] Still down: {string.Join(", ", stillDown)} — restarting spooler");
                RestartSpooler();
                stillDown = ReadPrinterQueues().Where(q => q.Down).Select(q => q.Name).ToList();
            }
            App.Log(stillDown.Count == 0
                ? $"[PrinterHeal] {onlined} queue(s) set online — all queues online"
                : $"[PrinterHeal] {onlined} queue(s) set online — still down: {string.Join(", ", stillDown)}");
        }
        catch (Exception ex) { App.Log($"[PrinterHeal] FixDownPrinterQueues: {ex.Message}"); }
    }

    public static void HealPrinterQueues(IEnumerable<string> driverNames)
    {
        var names = driverNames.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        App.Log($"[PrinterHeal] Healing queues of: {string.Join(", ", names)}");
        // The spooler restarts before re-linking; re-links for each queue of each driver then run
        // in sequence, with failures only logged.
        RestartSpooler();
        foreach (var driver in names)
            foreach (var queue in GetPrinterNamesForDriver(driver))
                RelinkQueue(queue, driver);
    }

    public static void VerifyAndHealPrinters(IEnumerable<string> driverNames)
    {
        var names = driverNames.ToList();
        var assessment = AssessPrinterHeal(names);
        // At most three rounds of re-link, set online, a two-second pause and reassessment; the
        // loop exits early once nothing is unresolved and blocks the calling thread throughout.
        for (int round = 1; round <= 3 && assessment.Unresolved.Count > 0; round++)
        {
            App.Log($"[PrinterHeal] Verify round {round}: re-linking and bringing queues online");
            AutoBindPrintersToDrivers();
            FixDownPrinterQueues(suppressRetry: true);
            Thread.Sleep(2000);
            assessment = AssessPrinterHeal(names);
        }
        if (assessment.Unresolved.Count == 0)
        {
            App.Log("[PrinterHeal] All healed printers verified online");
            return;
        }
        try
        {
            Directory.CreateDirectory(AppDataRoot);
            // The note is overwritten each time and lists the driver names still unresolved after
            // the last round.
            File.WriteAllText(HealNotePath, $"retried after driver install: {string.Join(", ", assessment.Unresolved)}");
            App.Log($"[PrinterHeal] Heal note written for {string.Join(", ", assessment.Unresolved)}");
        }
        catch (Exception ex) { App.Log($"[PrinterHeal] Heal note: {ex.Message}"); }
    }

    public static void ClearHealNote()
    {
        try
        {
            if (!File.Exists(HealNotePath)) return;
            File.Delete(HealNotePath);
            App.Log("[PrinterHeal] Heal note cleared");
        }
        catch (Exception ex) { App.Log($"[PrinterHeal] ClearHealNote: {ex.Message}"); }
    }

    public static List<(string DriverName, string[] MissingFiles)> ScanCorruptedDriverFiles()
    {
        var result = new List<(string DriverName, string[] MissingFiles)>();
        try
        {
            // Each enumerated driver is paired with its file paths; only drivers with at least one
            // file absent on disk are kept.
            foreach (var (name, files) in DriverCore.DriverExporter.EnumeratePrinterDriverFiles())
            {
                var missing = files.Where(f => !File.Exists(f)).ToArray();
                if (missing.Length > 0) result.Add((name, missing));
            }
            Directory.CreateDirectory(AppDataRoot);
            // Rewritten after every complete scan, as an empty list when nothing is missing; if
            // enumeration throws, the file keeps its previous content and the partial result is
            // still returned.
            File.WriteAllText(CorruptedStatePath, JsonSerializer.Serialize(
                result.Select(r => new { r.DriverName, r.MissingFiles }),
                new JsonSerializerOptions { WriteIndented = true }));
            App.Log($"[PrinterHeal] Corrupted-file scan: {result.Count} driver(s) missing files");
        }
        catch (Exception ex) { App.Log($"[PrinterHeal] ScanCorruptedDriverFiles: {ex.Message}"); }
        return result;
    }

    /// <summary>
    /// Case-insensitive, so queue driver names match whatever casing the enumeration reports.
    /// </summary>
    private static HashSet<string> InstalledPrinterDrivers() =>
        DriverCore.DriverExporter.EnumeratePrinterDriverFiles()
            .Select(d => d.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static List<PrinterQueue> ReadPrinterQueues(HashSet<string>? installed = null)
    {
        // A queue is down when it is offline by status or its driver is not among the installed
        // ones; missing WMI values count as 0 or "".
        var known  = installed ?? InstalledPrinterDrivers();
        var queues = new List<PrinterQueue>();
        ForEachQueue(mo =>
        {
            var driver = mo["DriverName"]?.ToString() ?? "";
            // PrinterStatus 7 and DetectedErrorState 9 both mean offline.
            bool down = mo["WorkOffline"] is true
                || Convert.ToInt32(mo["PrinterStatus"] ?? 0) == 7
                || Convert.ToInt32(mo["DetectedErrorState"] ?? 0) == 9
                || !known.Contains(driver);
            queues.Add(new(mo["Name"]?.ToString() ?? "", driver, down));
        });
        return queues;
    }

    private static void ForEachQueue(Action<ManagementObject> action)
    {
        // Each printer object is disposed once the action returns; exceptions from the action or
        // the query reach the caller.
        using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Printer");
        using var results  = searcher.Get();
        foreach (ManagementObject mo in results)
            using (mo) action(mo);
    }

    // Clears WorkOffline on the named queue, or on every queue when name is null.
    private static int SetQueuesOnline(string? queueName)
    {
        int count = 0;
        ForEachQueue(mo =>
        {
            var name = mo["Name"]?.ToString() ?? "";
            // Queues not marked WorkOffline are skipped, so the count covers only queues actually
            // changed and saved by Put.
            if (mo["WorkOffline"] is not true) return;
            if (queueName != null && !name.Equals(queueName, StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                mo["WorkOffline"] = false;
                // Put writes the cleared flag back through WMI; a failure is logged and that queue
                // is not counted.
                mo.Put();
                count++;
                App.Log($"[PrinterHeal] '{name}' set online");
            }
            catch (Exception ex) { App.Log($"[PrinterHeal] Could not set '{name}' online: {ex.Message}"); }
        });
        return count;
    }

    private static void RelinkQueue(string queue, string driver)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName              = "powershell",
                Arguments             = "-NonInteractive -Command \"Set-Printer -Name $env:DM_PRINTER_NAME -DriverName $env:DM_PRINTER_DRIVER -ErrorAction Stop\"",
                UseShellExecute       = false,
                CreateNoWindow        = true,
                RedirectStandardError = true
            };
            // Queue and driver names are passed through environment variables, not the command
            // text, so PowerShell does not parse them as code.
            psi.Environment["DM_PRINTER_NAME"]   = queue;
            psi.Environment["DM_PRINTER_DRIVER"] = driver;
            using var p = Process.Start(psi);
            if (p == null) return;
            // Only stderr is redirected, and it is read to the end before waiting, so a denial
            // message is available for the check below.
            var err = p.StandardError.ReadToEnd();
            // On timeout the method returns before updating _lastRelinkDenied or setting the queue
            // online.
            if (!p.WaitForExit(30_000))
            {
                App.Log($"[PrinterHeal] Re-link '{queue}' → '{driver}' timed out");
                return;
            }
            // Each completed re-link overwrites the flag, so a later success clears an earlier
            // denial; it is set only for a non-zero exit whose stderr says denied or carries that
            // code.
            _lastRelinkDenied = p.ExitCode != 0 &&
                (err.Contains("denied", StringComparison.OrdinalIgnoreCase) || err.Contains("0x80070005"));
            if (p.ExitCode == 0)
                App.Log($"[PrinterHeal] Re-linked '{queue}' → '{driver}'");
            else
                App.Log($"[PrinterHeal] Re-link '{queue}' → '{driver}' failed (exit {p.ExitCode}" +
                        (_lastRelinkDenied ? ", access denied" : "") + $"): {err.Trim()}");
            // A queue left offline stays down even with the right driver, so it is brought online either way.
            SetQueuesOnline(queue);
        }
        catch (Exception ex) { App.Log($"[PrinterHeal] Re-link '{queue}': {ex.Message}"); }
    }

    private static void RestartSpooler()
    {
        // Both commands run to completion synchronously; net stop's /y also stops dependent
        // services, and a failed stop does not prevent the start.
        RunNetCommandAsync("stop spooler /y").GetAwaiter().GetResult();
        RunNetCommandAsync("start spooler").GetAwaiter().GetResult();
    }
}

// Why a printer heal could not be confirmed: the last re-link was refused, a driver has no queue,
// or the queues have not come online yet.
public enum HealBlockReason { None, AclDenied, BindLag, QueueMissing }
