/*
 * Downloads a driver package into a fresh temporary folder, picks an install route from the saved
 * file's extension, and returns whether a reboot is needed plus a label naming the route taken.
 * ZIP and CAB packages are unpacked, and EXE packages are unpacked when possible. The unpacked
 * folder goes to InstallFromDirAsync, which may restore files for a corrupted same-version driver,
 * hand an INF to InstallFromInfAsync, run a bundled installer, or copy flattened files into the
 * driver directory. INF installs go through pnputil, retrying when the device installer is busy,
 * and then either bind to a PnP device through native SetupAPI calls or register a printer driver
 * with the spooler. The external work is done by launching pnputil, expand, sc, net and PowerShell
 * processes, and failure paths write diagnostic snapshots to the application log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace DriverManager;

/// <summary>
/// Every member is static and the only shared state is the read-only file-name set and constants.
/// Each install works inside its own GUID-named temp folder, and each generated script gets its own
/// GUID-named file.
/// </summary>
public static class DriverInstaller
{
    /// <summary>
    /// Names of shared base print driver files. FileNamesMatch removes these names before comparing
    /// a package with an installed driver directory. The PowerShell script in
    /// ReplaceDriverFilesAsync repeats the same ten names so it can skip overwriting any of them
    /// that already exist. Lookups ignore case, so 'unidrv.dll' is also matched.
    /// </summary>
    private static readonly HashSet<string> _windowsDriverFiles =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "UNIDRV.DLL", "UNIDRVUI.DLL", "UNIDRV.HLP", "UNIRES.DLL",
            "PSCRIPT5.DLL", "PS5UI.DLL", "PSCRIPT.HLP", "PSCRIPT.NTF",
            "MSXPSINC.PPD", "STDNAMES.GPD"
        };

    // Returned by pnputil when the Windows PnP DeviceInstall service is temporarily busy
    private const int Pnputil_DeviceInstallerNotReady = unchecked((int)0xE000022F);
    /// <summary>
    /// Caps the busy-installer loop in RunPnpUtilAsync. A busy result on the fifth attempt ends the
    /// loop and falls through to a stage-only install. Retries happen only after attempts 1 to 4,
    /// and each one waits for the service restart sequence (five sc commands, each followed by a 1
    /// s pause) plus the delay below. That adds at least 4 × 13 s = 52 s before the final attempt.
    /// </summary>
    private const int MaxPnpRetries    = 5;
    /// <summary>
    /// The pause after the service restart and before the next pnputil attempt. It is passed to
    /// Task.Delay with the caller's token, so a cancellation during the wait ends it with an
    /// OperationCanceledException.
    /// </summary>
    private const int PnpRetryDelayMs  = 8000;

    // -----------------------------------------------------------------------
    // Top-level dispatcher.  Returns (rebootRequired, techniqueUsed).
    // -----------------------------------------------------------------------
    public static async Task<(bool rebootRequired, string technique)> InstallDriverAsync(
        DriverUpdate update,
        IProgress<string> progress,
        CancellationToken ct = default)
    {
        // This check runs before any folder is created, so a missing URL throws without leaving a
        // temp directory behind.
        if (string.IsNullOrEmpty(update.DownloadUrl))
            throw new InvalidOperationException("No download URL for this update.");

        App.Log($"[DriverInstaller] ══ Starting install: '{update.DeviceName}'  type={update.DriverType}  url={update.DownloadUrl}");

        // A new GUID in "N" format (32 hex digits, no dashes) gives each install its own folder
        // under %TEMP%\DriverManager. Every helper below creates its subfolders inside this one:
        // extracted, expanded, exe_extracted, flat and flat_inf.
        var tempDir = Path.Combine(Path.GetTempPath(), "DriverManager", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        try
        {
            progress.Report($"Downloading {update.DeviceName}…");
            // Turns the downloader's (downloaded, total) byte counts into status text. Progress<T>
            // captures the current synchronization context when it is constructed, so its
            // callbacks are posted to the caller's context if there is one.
            var dlProgress = new Progress<(long downloaded, long total)>(t =>
            {
                // When the total is unknown (zero or less), only the downloaded amount is shown,
                // and the percentage division is skipped. Example: 3,670,016 of 7,340,032 bytes
                // gives "3.5 MB / 7.0 MB (50%)". The percentage multiplies by 100 as a long and
                // then divides as integers, so it rounds down.
                var dlMsg = t.total > 0
                    ? $"Downloading '{update.DeviceName}' — {FormatMB(t.downloaded)} / {FormatMB(t.total)} ({t.downloaded * 100L / t.total}%)"
                    : $"Downloading '{update.DeviceName}' — {FormatMB(t.downloaded)}";
                progress.Report(dlMsg);
            });
            // The dispatch below uses the extension of the path the download returns, not the URL,
            // so the saved file name decides the install route.
            var downloadedPath = await DriverServerClient.DownloadPackageAsync(update.DownloadUrl, tempDir, ct, dlProgress);

            // The extension is lower-cased so ".ZIP" and ".zip" take the same branch. A path
            // without an extension yields an empty string and hits the unsupported-type throw.
            var ext = Path.GetExtension(downloadedPath).ToLowerInvariant();
            App.Log($"[DriverInstaller] Downloaded '{Path.GetFileName(downloadedPath)}' (ext={ext})");

            // Each handler's (rebootRequired, technique) pair is returned unchanged. For a bare
            // INF, the temp folder is passed as both the files directory and the temp directory,
            // because the downloaded INF sits directly in it.
            return ext switch
            {
                ".zip" => await InstallFromZipAsync(downloadedPath, tempDir, update, progress, ct),
                ".cab" => await InstallFromCabAsync(downloadedPath, tempDir, update, progress, ct),
                ".inf" => await InstallFromInfAsync(downloadedPath, tempDir, tempDir, update, progress, ct),
                ".exe" => await InstallFromExeAsync(downloadedPath, tempDir, update, progress, ct),
                _ => throw new InvalidOperationException(
                    $"Unsupported driver package type '{ext}'. Upload a .zip, .exe, .inf, or .cab file.")
            };
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the install result or an
            // exception already in flight. A file that cannot be deleted simply leaves the folder
            // under %TEMP%.
            try { Directory.Delete(tempDir, recursive: true); } catch { }
        }
    }

    // -----------------------------------------------------------------------
    // ZIP: extract then scan for INF
    // -----------------------------------------------------------------------
    private static async Task<(bool, string)> InstallFromZipAsync(
        string zipPath, string tempDir, DriverUpdate update, IProgress<string> progress, CancellationToken ct)
    {
        progress.Report("Extracting driver package…");
        // This folder is new for this install, so the directory scan that follows sees only this
        // archive's contents.
        var extractDir = Path.Combine(tempDir, "extracted");
        ZipFile.ExtractToDirectory(zipPath, extractDir);
        // From here, ZIP packages follow the same directory scan as CAB packages and extractable
        // EXE packages.
        return await InstallFromDirAsync(extractDir, tempDir, update, progress, ct);
    }

    // -----------------------------------------------------------------------
    // CAB: expand with expand.exe then scan for INF
    // -----------------------------------------------------------------------
    private static async Task<(bool, string)> InstallFromCabAsync(
        string cabPath, string tempDir, DriverUpdate update, IProgress<string> progress, CancellationToken ct)
    {
        progress.Report("Expanding CAB package…");
        var expandDir = Path.Combine(tempDir, "expanded");
        // The folder is created up front so expand has an existing destination folder to write
        // into.
        Directory.CreateDirectory(expandDir);

        // -F:* asks expand for every file in the cabinet. Both paths are quoted so spaces in the
        // temp path do not split the arguments. Output is redirected so it can be attached to an
        // error message.
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName               = "expand",
            Arguments              = $"\"{cabPath}\" -F:* \"{expandDir}\"",
            UseShellExecute        = false,
            CreateNoWindow         = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true
        };
        // Process.Start returns null when no process was started, and that case becomes an
        // immediate exception here.
        using var proc = System.Diagnostics.Process.Start(psi)
            ?? throw new InvalidOperationException("Failed to launch expand.exe.");
        // Both output streams are collected before waiting for exit, so their text is available
        // for the error message below. The token is passed to each read and to the wait, so
        // cancellation stops whichever step is running.
        var stdout = await proc.StandardOutput.ReadToEndAsync(ct);
        var stderr = await proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);
        // Any non-zero exit code counts as failure. The message joins the exit code with stdout
        // and stderr, and TrimEnd drops the trailing blank lines left when a stream was empty.
        if (proc.ExitCode != 0)
            throw new InvalidOperationException($"expand.exe exited with code {proc.ExitCode}.\n{stdout.Trim()}\n{stderr.Trim()}".TrimEnd());

        return await InstallFromDirAsync(expandDir, tempDir, update, progress, ct);
    }

    // -----------------------------------------------------------------------
    // EXE: try extraction as ZIP/CAB first, then fall back to silent .exe run
    // -----------------------------------------------------------------------
    private static async Task<(bool, string)> InstallFromExeAsync(
        string exePath, string tempDir, DriverUpdate update, IProgress<string> progress, CancellationToken ct)
    {
        var extractDir = Path.Combine(tempDir, "exe_extracted");
        // TryExtractExeAsync tries the EXE first as a ZIP archive and then as a cabinet. A null
        // result means neither attempt produced any files.
        var extracted  = await TryExtractExeAsync(exePath, extractDir, ct);

        // Extracted contents are handled like an unpacked ZIP, so an INF inside the EXE is used in
        // preference to running the EXE.
        if (extracted != null)
            return await InstallFromDirAsync(extracted, tempDir, update, progress, ct);

        // Fallback: the EXE itself is run with silent switches. The reboot flag comes only from
        // the installer's exit code.
        var rebootRequired = await RunInstallerExeAsync(exePath, update.DeviceName, progress, ct);
        // The comparison is exact and case-sensitive. Any DriverType other than "NonPrinter",
        // including null or "Printer", is handled as a printer and gets a spooler restart after
        // the installer.
        if (update.DriverType != "NonPrinter")
            await RestartSpoolerAsync(progress, ct);
        return (rebootRequired, "EXE installer");
    }

    // -----------------------------------------------------------------------
    // Shared: given an extracted dir, find an INF and install it (or handle EXE)
    // -----------------------------------------------------------------------
    private static async Task<(bool, string)> InstallFromDirAsync(
        string sourceDir, string tempDir, DriverUpdate update, IProgress<string> progress, CancellationToken ct)
    {
        // Check for explicit update cases before doing any file work.
        var isCorrupted   = update.Status == "Corrupted";
        // An empty NewVersion counts as the same version, so a corrupted entry with no target
        // version always takes the file-restore branch. The comparison is exact: "1.0" and "1.0.0"
        // are different.
        var isSameVersion = string.IsNullOrEmpty(update.NewVersion)
                         || update.NewVersion == update.VersionBefore;

        App.Log($"[DriverInstaller] InstallFromDir: Driver='{update.DeviceName}' " +
                $"isCorrupted={isCorrupted} isSameVersion={isSameVersion} " +
                $"VersionBefore='{update.VersionBefore}' NewVersion='{update.NewVersion}' " +
                $"DriverType='{update.DriverType}' DriverDir='{update.DriverDir}'");

        // --- Corrupted driver, same version: restore missing files ---
        if (isCorrupted && isSameVersion)
        {
            // Case 1 copies files straight into the driver directory without using pnputil.
            // Flattening first is needed because the script in ReplaceDriverFilesAsync copies only
            // the top-level files of its source folder, so nested files would otherwise be missed.
            var flat = Path.Combine(tempDir, "flat");
            FlattenDriverFiles(sourceDir, flat);
            var files = Directory.GetFiles(flat);
            App.Log($"[DriverInstaller] Case 1 (corrupted, same version): restoring {files.Length} file(s) " +
                    $"[{string.Join(", ", files.Select(Path.GetFileName))}] to '{update.DriverDir}'");
            // ReplaceDriverFilesAsync returns false whenever it does not throw, and it throws if
            // the PowerShell script exits non-zero.
            var restoreReboot = await ReplaceDriverFilesAsync(flat, update.DeviceName, update.DriverDir, progress, ct);
            return (restoreReboot, "File restore");
        }

        // --- Scan for INF ---
        progress.Report("Locating driver files…");
        // When update.InfFileName is set and that file is absent, FindInfFile throws
        // FileNotFoundException. A named but missing INF therefore stops the install instead of
        // falling through to the EXE or file-copy routes. Without a name, the first *.inf found
        // anywhere in the tree is used.
        var infPath = FindInfFile(sourceDir, update.InfFileName);

        if (infPath != null)
        {
            App.Log($"[DriverInstaller] Found INF: {infPath}");
            // sourceDir is passed as the files directory, so the INF's surrounding package is what
            // gets logged and, for corrupted printers, flattened.
            return await InstallFromInfAsync(
                infPath, sourceDir, tempDir, update, progress, ct);
        }

        // --- No INF: scan for bundled installer EXE ---
        var installerExes = Directory.GetFiles(sourceDir, "*.exe", SearchOption.AllDirectories);
        // Only the first EXE from the recursive search is tried. Directory.GetFiles does not
        // promise any order, so with several EXEs the choice depends on enumeration order.
        if (installerExes.Length > 0)
        {
            App.Log($"[DriverInstaller] No INF found; attempting EXE extraction: {installerExes[0]}");
            var extractSub = Path.Combine(tempDir, "exe_extracted");
            // Reaching this block means no InfFileName was set, because FindInfFile would have
            // thrown above. The inner search therefore just takes the first *.inf in the extracted
            // tree, or null.
            var extracted  = await TryExtractExeAsync(installerExes[0], extractSub, ct);

            if (extracted != null)
            {
                var innerInf = FindInfFile(extracted, update.InfFileName);
                if (innerInf != null)
                {
                    App.Log($"[DriverInstaller] Found INF inside EXE: {innerInf}");
                    return await InstallFromInfAsync(
                        innerInf, extracted, tempDir, update, progress, ct);
                }
            }

            App.Log($"[DriverInstaller] No INF found; running EXE installer: {installerExes[0]}");
            // When the EXE cannot be extracted or contains no INF, it is run silently. Its exit
            // code decides the reboot flag and whether an exception is thrown.
            var reboot = await RunInstallerExeAsync(installerExes[0], update.DeviceName, progress, ct);
            // This is the same printer rule as in InstallFromExeAsync: every type except
            // "NonPrinter" gets a spooler restart.
            if (update.DriverType != "NonPrinter")
            {
                App.Log("[DriverInstaller] EXE done — restarting spooler");
                await RestartSpoolerAsync(progress, ct);
            }
            return (reboot, "EXE installer");
        }

        // --- No INF and no EXE: flat file replacement ---
        var flatFallback = Path.Combine(tempDir, "flat");
        // Last route, for a package with neither an INF nor an EXE. Its files are flattened and
        // copied over the known driver directory, or over a directory the script finds from the
        // driver name.
        FlattenDriverFiles(sourceDir, flatFallback);
        App.Log($"[DriverInstaller] No INF or EXE; replacing {Directory.GetFiles(flatFallback).Length} file(s).");
        var fallbackReboot = await ReplaceDriverFilesAsync(
            flatFallback, update.DeviceName, update.DriverDir, progress, ct);
        return (fallbackReboot, "File replace");
    }

    // -----------------------------------------------------------------------
    // Core INF installer — shared by ZIP, CAB, bare INF, and INF-inside-EXE paths
    // -----------------------------------------------------------------------
    private static async Task<(bool rebootRequired, string technique)> InstallFromInfAsync(
        string infPath, string filesDir, string tempDir, DriverUpdate update,
        IProgress<string> progress, CancellationToken ct)
    {
        // Every path below that does not throw assigns this variable, and the compiler's
        // definite-assignment check requires that of each branch.
        string technique;

        // Windows inbox drivers cannot be installed as third-party packages.
        if (IsPackageInboxInf(infPath))
        {
            // This check runs before anything is staged. A package whose [Version] section has
            // PnpLockdown=1 and a matching provider fails here with InboxDriverException, without
            // pnputil being run.
            var infName = Path.GetFileName(infPath);
            App.Log($"[DriverInstaller] Package INF '{infName}' is a Windows inbox driver (PnpLockdown=1 + MSFT) — aborting.");
            throw new InboxDriverException(
                $"'{infName}' is a Windows inbox driver and cannot be installed as a third-party package.\n\n" +
                "Windows inbox drivers are signed by Windows' built-in system catalog — they have no standalone .cat file " +
                "and cannot be distributed through Driver Manager.\n\nThis driver is updated automatically by Windows Update.\n" +
                "Action: delete this driver from the server — it should not have been uploaded.");
        }

        // Log package contents and INF header.
        LogPackageContents(filesDir);
        // The package layout and the INF header are logged before any install step, so the log
        // holds them even when pnputil fails later.
        LogInfHeader(infPath);

        // Device-targeted non-printer installs can skip the plain pnputil path. If a force was
        // requested, or the instance ID starts with SWD\ (case-insensitive), the install goes
        // straight to the three-attempt force chain. Without an instance ID there is no device to
        // bind, and pnputil alone handles the install.
        if (update.DriverType == "NonPrinter" && !string.IsNullOrEmpty(update.DeviceInstanceId))
        {
            // Use force-install path only when the operator explicitly requested it
            // (update.Force = true) or for SWD devices.
            if (update.Force ||
                update.DeviceInstanceId.StartsWith(@"SWD\", StringComparison.OrdinalIgnoreCase))
            {
                return await ForceInstallNonPrinterAsync(infPath, update, progress, ct);
            }
        }

        App.Log($"[DriverInstaller] pnputil: {infPath}");
        // Printers are only staged (/add-driver without /install) because spooler registration
        // follows. All other types are staged and installed. The result is true only for exit code
        // 3010.
        var rebootRequired = await RunPnpUtilAsync(infPath, update, progress, ct, stageOnly: update.DriverType == "Printer");

        if (update.DriverType == "NonPrinter")
        {
            if (!string.IsNullOrEmpty(update.DeviceInstanceId))
            {
                // Binding calls UpdateDriverForPlugAndPlayDevices with the device's hardware ID. A
                // missing hardware ID reports "not bound", which also leads to the force chain.
                var (bound, bindReboot) = await BindDriverToDeviceAsync(infPath, update.DeviceInstanceId, progress, ct);
                if (bound)
                {
                    // OR-ing keeps a reboot that pnputil requested even when the bind itself needs
                    // none.
                    rebootRequired |= bindReboot;
                    technique = "INF install + device bind";
                }
                else
                {
                    App.Log($"[DriverInstaller] Simple bind failed for '{update.DeviceName}' — escalating to force-install chain");
                    // The force chain repeats this bind as its second attempt and can end by
                    // deleting the device's current OEM package. Its own technique label replaces
                    // the plain bind label.
                    var fallbackResult = await ForceInstallNonPrinterAsync(infPath, update, progress, ct);
                    rebootRequired |= fallbackResult.rebootRequired;
                    technique = fallbackResult.technique;
                }
            }
            else
            {
                technique = "INF install";
            }
        }
        else
        {
            // (Case 1 — corrupted with same version — was handled before the INF scan.)

            await RegisterPrinterDriverAsync(update.DeviceName, infPath, progress, ct);

            // Printer registration has already run just above and throws on failure. Case 1
            // returns from InstallFromDirAsync before the INF scan, but a bare .inf download comes
            // here directly. That means a corrupted same-version bare INF also takes the Case 2
            // branch.
            if (update.Status == "Corrupted")
            {
                // A separate "flat_inf" folder keeps this copy apart from the "flat" folder used
                // by the no-INF routes.
                var flat = Path.Combine(tempDir, "flat_inf");
                FlattenDriverFiles(filesDir, flat);
                // True when any non-base file name in the package already exists in the driver
                // directory. A missing or empty DriverDir gives false.
                var fileNamesMatch = FileNamesMatch(flat, update.DriverDir);

                App.Log($"[DriverInstaller] Case 2 (corrupted, new version {update.VersionBefore} -> {update.NewVersion}): " +
                        $"fileNamesMatch={fileNamesMatch}");

                // Matching names mean the package's files are copied over the existing ones in
                // place. Otherwise no files are copied and only the spooler is restarted.
                if (fileNamesMatch)
                {
                    App.Log($"[DriverInstaller] Case 2a: replacing files in '{update.DriverDir}'");
                    // The reboot flag from this copy is discarded; ReplaceDriverFilesAsync returns
                    // false whenever it does not throw.
                    await ReplaceDriverFilesAsync(flat, update.DeviceName, update.DriverDir, progress, ct);
                    technique = "INF install + file copy";
                }
                else
                {
                    App.Log("[DriverInstaller] Case 2b: different filenames — restarting spooler");
                    await RestartSpoolerAsync(progress, ct);
                    technique = "INF install + spooler restart";
                }
            }
            else
            {
                App.Log("[DriverInstaller] Case 3 (normal update): pnputil + Add-PrinterDriver complete");
                technique = "INF install + printer registration";
            }
        }

        App.Log($"[DriverInstaller] INF install complete reboot={rebootRequired} technique={technique}");
        return (rebootRequired, technique);
    }

    // -----------------------------------------------------------------------
    // EXE extraction helpers
    // -----------------------------------------------------------------------
    private static async Task<string?> TryExtractExeAsync(
        string exePath, string outputDir, CancellationToken ct)
    {
        // The parent folder is created even if both attempts fail. Anything left in it is removed
        // with the rest of the temp tree by the top-level cleanup.
        Directory.CreateDirectory(outputDir);
        try
        {
            var attemptZip = Path.Combine(outputDir, "zip");
            // The EXE is first opened as a ZIP archive. Any exception, such as the file not being
            // a ZIP, is swallowed by the empty catch, and the cabinet attempt follows.
            ZipFile.ExtractToDirectory(exePath, attemptZip);
            // An archive that yields no files counts as a failure, so the cabinet attempt still
            // runs.
            if (Directory.GetFiles(attemptZip, "*", SearchOption.AllDirectories).Length > 0)
            {
                App.Log($"[DriverInstaller] EXE extracted as ZIP: {attemptZip}");
                return attemptZip;
            }
        }
        catch { }

        var cabDir = Path.Combine(outputDir, "cab");
        Directory.CreateDirectory(cabDir);
        // The same file is handed to expand as if it were a cabinet. A non-zero exit or an empty
        // output folder means this attempt also failed.
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName               = "expand",
            Arguments              = $"\"{exePath}\" -F:* \"{cabDir}\"",
            UseShellExecute        = false,
            CreateNoWindow         = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true
        };
        // Unlike InstallFromCabAsync, a failure to start expand is not an error here; it just
        // leads to the null result.
        using var proc = System.Diagnostics.Process.Start(psi);
        if (proc != null)
        {
            // The output is read and discarded; only the exit code and the files produced are
            // checked.
            await proc.StandardOutput.ReadToEndAsync(ct);
            await proc.StandardError.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);
            if (proc.ExitCode == 0 && Directory.GetFiles(cabDir, "*", SearchOption.AllDirectories).Length > 0)
            {
                App.Log($"[DriverInstaller] EXE extracted via expand.exe: {cabDir}");
                return cabDir;
            }
        }

        App.Log($"[DriverInstaller] Could not extract EXE: {Path.GetFileName(exePath)}");
        // A null result tells InstallFromExeAsync to run the EXE as an installer, and tells
        // InstallFromDirAsync to run the bundled EXE.
        return null;
    }

    // -----------------------------------------------------------------------
    // Force-install chain for NonPrinter devices
    // -----------------------------------------------------------------------
    private static async Task<(bool rebootRequired, string technique)> ForceInstallNonPrinterAsync(
        string infPath, DriverUpdate update, IProgress<string> progress, CancellationToken ct)
    {
        // Tries three increasingly drastic routes and returns after the first one that reports
        // success. After each attempt the registry driver version is logged, so the log shows
        // whether the device moved to the new version.
        App.Log($"[DriverInstaller] Force-install '{update.DeviceName}' via native SetupAPI");

        // Attempt 1: DiInstallDriver (DIIRFLAG_FORCE_INF)
        progress.Report("Force-installing driver (attempt 1/3)…");
        App.Log($"[DriverInstaller] Attempt 1: DiInstallDriver(DIIRFLAG_FORCE_INF)");
        // Attempt 1 passes no parent window and the force flag, and the reboot flag comes back
        // through the out parameter.
        var ok1 = NativeMethods.DiInstallDriver(IntPtr.Zero, infPath,
            NativeMethods.DIIRFLAG_FORCE_INF,
            out var reboot1);
        // The last Win32 error is read straight after the native call, before any other call can
        // overwrite it.
        var err1 = Marshal.GetLastWin32Error();
        // The version read here is only logged and does not affect which attempt succeeds.
        var ver1 = DriverBackupService.GetRegistryDriverVersion(update.DeviceInstanceId);
        App.Log($"[DriverInstaller] Attempt 1: ok={ok1} err=0x{err1:X8} reboot={reboot1} ver='{ver1}'");
        if (ok1) return (reboot1, "Force-install (DiInstallDriver)");

        // Attempt 2: UpdateDriverForPlugAndPlayDevices (INSTALLFLAG_FORCE)
        string? hwId = DriverBackupService.GetDeviceHardwareId(update.DeviceInstanceId);
        // Attempt 2 needs the device's hardware ID. When none is found, this attempt is skipped
        // and the chain goes straight to attempt 3.
        if (!string.IsNullOrEmpty(hwId))
        {
            progress.Report("Force-installing driver (attempt 2/3)…");
            App.Log($"[DriverInstaller] Attempt 2: UpdateDriverForPlugAndPlayDevices hwid='{hwId}'");
            // This call forces the INF onto every present device that matches the hardware ID, not
            // only onto this one instance.
            var ok2 = NativeMethods.UpdateDriverForPlugAndPlayDevices(IntPtr.Zero, hwId, infPath,
                NativeMethods.INSTALLFLAG_FORCE,
                out var reboot2);
            var err2 = Marshal.GetLastWin32Error();
            var ver2 = DriverBackupService.GetRegistryDriverVersion(update.DeviceInstanceId);
            App.Log($"[DriverInstaller] Attempt 2: ok={ok2} err=0x{err2:X8} reboot={reboot2} ver='{ver2}'");
            if (ok2) return (reboot2, "Force-install (UpdateDriverForPlugAndPlayDevices)");
        }
        else
            App.Log($"[DriverInstaller] Attempt 2 skipped — no hardware ID found.");

        // Attempt 3: remove the currently bound OEM package, then install via pnputil
        progress.Report("Force-installing driver (attempt 3/3)…");
        // Attempt 3 first looks up the OEM INF the device currently uses. If one is found, it is
        // deleted from the driver store with /uninstall /force before the reinstall.
        var currentOem = DriverBackupService.FindCurrentDriverInf(update.DeviceInstanceId);
        App.Log($"[DriverInstaller] Attempt 3: pnputil fallback currentOem='{currentOem}'");
        if (!string.IsNullOrEmpty(currentOem))
        {
            // The synchronous pnputil helper runs on a thread-pool thread, and the token only
            // stops it from starting. The delete result is logged but does not gate the install,
            // so the chain continues whatever the delete returned.
            var (deleteExit, deleteOut, _) = await Task.Run(
                () => RunPnputilForceSync($"/delete-driver \"{currentOem}\" /uninstall /force"), ct);
            App.Log($"[DriverInstaller] delete-driver exit={deleteExit} out={deleteOut.Trim()}");
        }

        // stageOnly is false for every driver type here, and update.Force decides whether /force
        // is added. This call throws on failure, so the chain ends with an exception rather than a
        // false result.
        var reboot3 = await RunPnpUtilAsync(infPath, update, progress, ct, stageOnly: false);
        var ver3 = DriverBackupService.GetRegistryDriverVersion(update.DeviceInstanceId);
        App.Log($"[DriverInstaller] Attempt 3 complete: reboot={reboot3} ver='{ver3}'");
        return (reboot3, "Force-install (pnputil fallback)");
    }

    // Runs pnputil with the given arguments synchronously, returns (exitCode, stdout, stderr)
    private static (int exitCode, string stdout, string stderr) RunPnputilForceSync(string args)
    {
        // Never throws: a start failure or an exception becomes exit code -1, with the message
        // placed in the stderr slot.
        try
        {
            using var proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName               = "pnputil",
                Arguments              = args,
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true
            });
            if (proc == null) return (-1, "", "Failed to start pnputil");
            // These are blocking reads; the only caller shown runs this method through Task.Run.
            var stdout = proc.StandardOutput.ReadToEnd();
            var stderr = proc.StandardError.ReadToEnd();
            proc.WaitForExit();
            return (proc.ExitCode, stdout, stderr);
        }
        catch (Exception ex)
        {
            return (-1, "", ex.Message);
        }
    }
    /// <summary>
    /// Has two modes. Stage-only runs "/add-driver" once and returns false unless a signature error
    /// is found. Install mode runs "/add-driver /install" (plus /force when requested) up to
    /// MaxPnpRetries times, retrying only for the busy-installer code, and stages without
    /// installing if that code persists. Exit codes 0, 3010 and 0x103 count as success, and any
    /// other final code throws InvalidOperationException.
    /// </summary>
    private static async Task<bool> RunPnpUtilAsync(
        string infPath, DriverUpdate update, IProgress<string> progress, CancellationToken ct,
        bool stageOnly = false)
    {
        if (stageOnly)
        {
            progress.Report("Staging driver package…");
            App.Log($"[DriverInstaller] pnputil /add-driver \"{infPath}\" (stage only — printer)");
            var stagePsi = new System.Diagnostics.ProcessStartInfo
            {
                FileName               = "pnputil",
                Arguments              = $"/add-driver \"{infPath}\"",
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true
            };
            using var procS = System.Diagnostics.Process.Start(stagePsi)
                ?? throw new InvalidOperationException("Failed to launch pnputil.");
            var stdoutS = await procS.StandardOutput.ReadToEndAsync(ct);
            var stderrS = await procS.StandardError.ReadToEndAsync(ct);
            await procS.WaitForExitAsync(ct);
            // In stage-only mode the exit code is only logged. A failure that is not a signature
            // error still returns false.
            App.Log($"[DriverInstaller] pnputil stage exit={procS.ExitCode} ({GetErrorName(procS.ExitCode)})");
            if (!string.IsNullOrWhiteSpace(stdoutS)) App.Log($"[DriverInstaller] pnputil stdout: {stdoutS.Trim()}");
            if (!string.IsNullOrWhiteSpace(stderrS)) App.Log($"[DriverInstaller] pnputil stderr: {stderrS.Trim()}");
            // Signature errors are detected from the stdout text, not from the exit code.
            if (IsPnpSignatureError(stdoutS)) ThrowSignatureError(stdoutS, infPath);
            return false;
        }

        string addDriverArgs = update.Force
            ? $"/add-driver \"{infPath}\" /install /force"
            : $"/add-driver \"{infPath}\" /install";

        progress.Report("Installing via pnputil…");
        App.Log($"[DriverInstaller] pnputil {addDriverArgs}");

        // These are declared outside the loop so the last attempt's results are still available to
        // the staging fallback and the final error message.
        int    exitCode = 0;
        string stdout   = "";
        string stderr   = "";
        // Set as soon as any attempt returns the busy code. It later chooses the busy-specific tip
        // in the error message.
        var disBusy = false;

        // Each pass launches a fresh pnputil. The loop exits early on success, on an unexpected
        // error, or on a busy result at the fifth attempt, and a signature error throws out of it.
        for (var attempt = 1; attempt <= MaxPnpRetries; attempt++)
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName               = "pnputil",
                Arguments              = addDriverArgs,
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true
            };
            using var proc = System.Diagnostics.Process.Start(psi)
                ?? throw new InvalidOperationException("Failed to launch pnputil.");
            stdout   = await proc.StandardOutput.ReadToEndAsync(ct);
            stderr   = await proc.StandardError.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);
            exitCode = proc.ExitCode;
            App.Log($"[DriverInstaller] pnputil exit={exitCode} ({GetErrorName(exitCode)}) attempt={attempt}/{MaxPnpRetries}");
            if (!string.IsNullOrWhiteSpace(stdout)) App.Log($"[DriverInstaller] pnputil stdout: {stdout.Trim()}");
            if (!string.IsNullOrWhiteSpace(stderr)) App.Log($"[DriverInstaller] pnputil stderr: {stderr.Trim()}");

            // 0x103 is 259, which GetErrorName labels as staged but with no matching device yet.
            // 3010 means success with a reboot needed. Both end the loop as success.
            if (exitCode == 0 || exitCode == 3010 || exitCode == 0x103)
                break;

            // This check comes before the busy-code check, so a signature error is never retried.
            // Diagnostics are collected first, and then ThrowSignatureError always throws.
            if (IsPnpSignatureError(stdout))
            {
                App.Log("[Diagnostics] Signature/catalog error detected in pnputil output — not retrying.");
                LogSystemDriverPolicy();
                LogSetupApiTail();
                await LogDriverSigningAsync(Path.GetDirectoryName(infPath), ct);
                await LogPnpUtilStagedDriverAsync(Path.GetFileName(infPath), ct);
                ThrowSignatureError(stdout, infPath);
            }

            // Busy: the setupapi tail is logged at 40 lines instead of 120. Unless this was the
            // last attempt, drvinst is killed, the install services are restarted, and the loop
            // waits 8 s before trying again. Example: busy on attempts 1 to 5 gives four
            // restart-and-wait cycles, then the loop exits with disBusy true.
            if (exitCode == Pnputil_DeviceInstallerNotReady)
            {
                disBusy = true;
                LogSetupApiTail(40);

                if (attempt >= MaxPnpRetries)
                    break;

                progress.Report($"Device installer busy — clearing lock and retrying ({attempt}/{MaxPnpRetries})…");
                KillDrvInst();
                await RestartDeviceInstallServiceAsync(ct);
                await Task.Delay(PnpRetryDelayMs, ct);
                continue;
            }

            // Unexpected failure
            App.Log("[Diagnostics] Unexpected pnputil failure — capturing diagnostic snapshot:");
            LogSystemDriverPolicy();
            LogSetupApiTail();
            await LogDriverSigningAsync(Path.GetDirectoryName(infPath), ct);
            await LogPnpUtilStagedDriverAsync(Path.GetFileName(infPath), ct);
            break;
        }

        // Reached only when the final attempt was still busy. The package is staged without
        // /install, and the progress text asks for a reconnect or reboot. A staging result of 0 or
        // 0x103 returns false instead of throwing.
        if (disBusy && exitCode == Pnputil_DeviceInstallerNotReady)
        {
            progress.Report("Device installer still busy — staging driver for deferred install…");
            App.Log($"[DriverInstaller] All {MaxPnpRetries} DIS-busy retries failed. Staging only: {infPath}");
            LogSystemDriverPolicy();
            LogSetupApiTail();

            var stagePsi = new System.Diagnostics.ProcessStartInfo
            {
                FileName               = "pnputil",
                Arguments              = $"/add-driver \"{infPath}\"",
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true
            };
            using var procS = System.Diagnostics.Process.Start(stagePsi)
                ?? throw new InvalidOperationException("Failed to launch pnputil.");
            stdout   = await procS.StandardOutput.ReadToEndAsync(ct);
            stderr   = await procS.StandardError.ReadToEndAsync(ct);
            await procS.WaitForExitAsync(ct);
            // Overwrites exitCode, so the error check below sees the staging result. Because
            // disBusy stays true, that error still carries the busy tip.
            exitCode = procS.ExitCode;
            App.Log($"[DriverInstaller] pnputil /add-driver (no install) exit={exitCode} ({GetErrorName(exitCode)})");
            if (!string.IsNullOrWhiteSpace(stdout)) App.Log($"[DriverInstaller] stdout: {stdout.Trim()}");
            if (!string.IsNullOrWhiteSpace(stderr)) App.Log($"[DriverInstaller] stderr: {stderr.Trim()}");

            if (IsPnpSignatureError(stdout))
            {
                await LogDriverSigningAsync(Path.GetDirectoryName(infPath), ct);
                ThrowSignatureError(stdout, infPath);
            }

            await LogPnpUtilStagedDriverAsync(Path.GetFileName(infPath), ct);

            if (exitCode == 0 || exitCode == 0x103)
            {
                progress.Report("Driver staged — reconnect or reboot the device to complete installation.");
                return false;
            }

            await LogDriverSigningAsync(Path.GetDirectoryName(infPath), ct);
        }

        // The same three success codes apply here. A staging result of 3010 is not returned early
        // above, but it passes this check and reports a reboot.
        if (exitCode != 0 && exitCode != 3010 && exitCode != 0x103)
        {
            var name = GetErrorName(exitCode);
            // The busy tip replaces pnputil's stderr entirely. Otherwise the message carries the
            // code's name and stderr.
            var tip  = disBusy
                ? "The Windows device installer is still busy after multiple retries.\n\n" +
                  "Common fixes:\n" +
                  "• Keyboard / mouse / HID device: unplug the device, run the update, then plug it back in.\n" +
                  "• Bluetooth device: disconnect it in Settings → Bluetooth, run the update, then reconnect.\n" +
                  "• Windows Update running: pause it (Settings → Windows Update → Pause) and retry."
                : $"Error: {name}\n{stderr.Trim()}";
            App.Log($"[DriverInstaller] pnputil FAILED — {name}. Log: {App.LogPath}");
            throw new InvalidOperationException($"pnputil failed ({name}).\n{tip}");
        }

        // Only 3010 reports a reboot; 0 and 0x103 return false.
        var rebootRequired = exitCode == 3010; // ERROR_SUCCESS_REBOOT_REQUIRED
        App.Log($"[DriverInstaller] pnputil succeeded — {GetErrorName(exitCode)}");
        return rebootRequired;
    }

    // -----------------------------------------------------------------------
    // Package validation helpers
    // -----------------------------------------------------------------------

    /// <summary>
    /// Returns true if the INF is a Windows inbox driver
    /// (PnpLockdown=1 + Provider contains "MSFT"/"Microsoft") which cannot be
    /// distributed as a third-party package — no standalone .cat file exists.
    /// </summary>
    private static bool IsPackageInboxInf(string infPath)
    {
        // Reads only the [Version] section. Lines before it are skipped, and the first section
        // header after it ends the scan. Keys are matched case-insensitively, lockdown needs a
        // value of exactly "1", and surrounding percent signs are stripped from the provider, so
        // "%MSFT%" becomes "MSFT".
        try
        {
            bool pnpLockdown = false;
            string? provider = null;
            bool inVer = false;
            foreach (var raw in File.ReadLines(infPath))
            {
                var line = raw.Trim();
                // StartsWith, rather than Equals, also accepts a header followed by a comment,
                // such as "[Version] ; note".
                if (line.StartsWith("[Version]", StringComparison.OrdinalIgnoreCase)) { inVer = true; continue; }
                if (inVer && line.StartsWith("[")) break;
                if (!inVer) continue;

                // Lines without "=", such as blank lines and most comments, are ignored. A later
                // duplicate key overwrites an earlier one.
                var eq = line.IndexOf('=');
                if (eq < 0) continue;
                var key   = line[..eq].Trim();
                var value = line[(eq+1)..].Trim();

                if (key.Equals("PnpLockdown", StringComparison.OrdinalIgnoreCase))
                    pnpLockdown = value == "1";
                else if (key.Equals("Provider", StringComparison.OrdinalIgnoreCase))
                    provider = value.Trim('%');
            }
            // Both conditions are needed. A locked-down package from another provider returns
            // false, and so does a matching provider without lockdown. An unreadable file also
            // returns false, so the install goes on to pnputil.
            return pnpLockdown && provider != null &&
                   (provider.Contains("MSFT", StringComparison.OrdinalIgnoreCase) ||
                    provider.Contains("Microsoft", StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns true if pnputil stdout indicates a signature or catalog verification failure.
    /// These errors cannot be fixed by retrying — the caller must remove the driver from the
    /// server and re-export with the missing .cat file included.
    /// </summary>
    private static bool IsPnpSignatureError(string stdout)
        => stdout.Contains("digital signature", StringComparison.OrdinalIgnoreCase)
        || stdout.Contains("not contain digital", StringComparison.OrdinalIgnoreCase)
        || stdout.Contains("catalog", StringComparison.OrdinalIgnoreCase)
        || stdout.Contains("not signed", StringComparison.OrdinalIgnoreCase)
        || stdout.Contains("signature information", StringComparison.OrdinalIgnoreCase);

    /// <summary>Builds and throws a human-readable signature/catalog error, distinguishing inbox drivers.</summary>
    private static void ThrowSignatureError(string pnpStdout, string infPath)
    {
        // The detail text is the first stdout line starting with "Failed", or the whole trimmed
        // output when there is no such line.
        var detail = pnpStdout.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("Failed", StringComparison.OrdinalIgnoreCase))
                     ?? pnpStdout.Trim();
        var infName = Path.GetFileName(infPath);
        bool isInbox = false;
        try
        {
            // This inbox check reads the INF with the same file name under %WINDIR%\INF, not the
            // package copy. It reports inbox only when such a file exists and its [Version]
            // section has PnpLockdown=1 and a matching provider.
            var fullPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", infName);
            if (File.Exists(fullPath))
            {
                bool lockdown = false; string? provider = null; bool inVer = false;
                foreach (var raw in File.ReadAllLines(fullPath))
                {
                    var l = raw.Trim();
                    if (l.StartsWith("[Version]", StringComparison.OrdinalIgnoreCase)) { inVer = true; continue; }
                    if (inVer && l.StartsWith("[")) break;
                    // Keys are matched by prefix here, and only lines whose "=" is at position 1
                    // or later are read.
                    if (inVer && l.StartsWith("PnpLockdown", StringComparison.OrdinalIgnoreCase))
                    { var eq = l.IndexOf('='); if (eq > 0 && l[(eq+1)..].Trim() == "1") lockdown = true; }
                    if (inVer && l.StartsWith("Provider", StringComparison.OrdinalIgnoreCase))
                    { var eq = l.IndexOf('='); if (eq > 0) provider = l[(eq+1)..].Trim().Trim('%'); }
                }
                isInbox = lockdown && provider != null &&
                          (provider.Contains("MSFT", StringComparison.OrdinalIgnoreCase) ||
                           provider.Contains("Microsoft", StringComparison.OrdinalIgnoreCase));
            }
        }
        catch { }

        // An InvalidOperationException is thrown in both cases; only the message differs.
        var msg = isInbox
            ? $"'{infName}' is a Windows inbox driver and cannot be installed as a third-party package.\n\n" +
              "Windows inbox drivers are signed by Windows' built-in system catalog — they have no standalone .cat file " +
              "and cannot be distributed through Driver Manager.\n\nThis driver is updated automatically by Windows Update.\n" +
              "Action: delete this driver from the server — it should not have been uploaded."
            : "Driver package is missing its .cat catalog file.\n\n" +
              $"{detail}\n\n" +
              "A .cat file must be included in the ZIP alongside the .inf so pnputil can verify the driver signature.\n" +
              "Action: re-export and re-upload the complete driver package.";
        App.Log($"[DriverInstaller] Signature error (inbox={isInbox}) — {detail}. Log: {App.LogPath}");
        throw new InvalidOperationException(msg);
    }

    // -----------------------------------------------------------------------
    // DeviceInstall service recovery helpers
    // -----------------------------------------------------------------------

    // Kills all drvinst.exe processes. Used to unblock a busy device installer.
    private static void KillDrvInst()
    {
        // Every error is logged and swallowed, so the retry loop that calls this always continues.
        try
        {
            // Processes are killed one at a time, and each Process object is disposed in finally
            // even when Kill fails.
            foreach (var proc in System.Diagnostics.Process.GetProcessesByName("drvinst"))
            {
                try
                {
                    proc.Kill();
                    App.Log($"[DriverInstaller] Killed drvinst.exe (PID {proc.Id})");
                }
                catch (Exception ex) { App.Log($"[DriverInstaller] Could not kill drvinst.exe PID {proc.Id}: {ex.Message}"); }
                finally { proc.Dispose(); }
            }
        }
        catch (Exception ex) { App.Log($"[DriverInstaller] KillDrvInst error: {ex.Message}"); }
    }

    // Stops BthSerEnum and restarts the DeviceInstall and DsmSvc services. Used during the retry loop.
    private static async Task RestartDeviceInstallServiceAsync(CancellationToken ct)
    {
        App.Log("[DriverInstaller] Restarting DeviceInstall + DsmSvc + BthSerEnum services");
        // Commands run in the order listed, with DeviceInstall started again before DsmSvc.
        // BthSerEnum is stopped but not started again in this sequence. Each command is followed
        // by a one-second pause, so the full sequence takes at least five seconds.
        foreach (var args in new[] { "stop BthSerEnum", "stop DsmSvc", "stop DeviceInstall", "start DeviceInstall", "start DsmSvc" })
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName               = "sc",
                    Arguments              = args,
                    UseShellExecute        = false,
                    CreateNoWindow         = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true
                };
                using var proc = System.Diagnostics.Process.Start(psi);
                // If sc cannot be started, that command is skipped, along with its pause.
                // Exceptions are logged, and the pause after them still runs, so one failing
                // command does not stop the rest.
                if (proc == null) continue;
                await proc.WaitForExitAsync(ct);
                App.Log($"[DriverInstaller] sc {args} exit={proc.ExitCode}");
            }
            catch (Exception ex) { App.Log($"[DriverInstaller] RestartDeviceInstall error: {ex.Message}"); }
            await Task.Delay(1_000, ct);
        }
    }

    // Explicitly binds a driver to a device instance using the Windows native API.
    // Returns (success, rebootRequired) where rebootRequired is true when Windows sets *RebootRequired.
    private static async Task<(bool ok, bool rebootRequired)> BindDriverToDeviceAsync(
        string infPath, string deviceInstanceId, IProgress<string> progress, CancellationToken ct)
    {
        progress.Report("Binding driver to device…");
        // A missing hardware ID returns (false, false), which the caller treats as a failed bind.
        var hwId = DriverBackupService.GetDeviceHardwareId(deviceInstanceId);
        if (string.IsNullOrEmpty(hwId))
        {
            App.Log($"[DriverInstaller] BindDriverToDevice: no hardware ID for '{deviceInstanceId}' — skipped");
            return (false, false);
        }

        // The blocking native call runs on a thread-pool thread, and the token only cancels it
        // before it starts.
        return await Task.Run(() =>
        {
            App.Log($"[DriverInstaller] UpdateDriverForPlugAndPlayDevices hwid='{hwId}' inf='{infPath}'");
            var ok = NativeMethods.UpdateDriverForPlugAndPlayDevices(
                IntPtr.Zero, hwId, infPath, NativeMethods.INSTALLFLAG_FORCE, out var reboot);
            // Read straight after the native call, so no other call can replace the error value.
            var err = Marshal.GetLastWin32Error();
            App.Log($"[DriverInstaller] UpdateDriverForPlugAndPlayDevices ok={ok} err=0x{err:X8} reboot={reboot}");
            return (ok, reboot);
        }, ct);
    }

    // -----------------------------------------------------------------------
    // Printer driver registration + recovery helpers
    // -----------------------------------------------------------------------
    private static async Task RegisterPrinterDriverAsync(
        string driverName, string infPath, IProgress<string> progress, CancellationToken ct)
    {
        // An empty or whitespace name returns without registering anything and without an error.
        if (string.IsNullOrWhiteSpace(driverName)) return;
        progress.Report("Registering driver with print spooler…");
        App.Log($"[DriverInstaller] Add-PrinterDriver '{driverName}' inf='{infPath}'");
        // Single quotes are doubled because both values go inside single-quoted PowerShell
        // strings, where '' stands for one literal quote. For example, the name A'B is written as
        // 'A''B'.
        var escapedName = driverName.Replace("'", "''");
        var escapedPath = infPath.Replace("'", "''");
        // The command is written to a uniquely named .ps1 file and run with -File, so the name and
        // path never appear on the command line. The script file is deleted in finally.
        var ps1 = Path.Combine(Path.GetTempPath(), $"reg_drv_{Guid.NewGuid():N}.ps1");
        // The environment is fixed to "Windows x64". -ErrorAction Stop turns a cmdlet error into a
        // terminating error, which makes PowerShell exit with a non-zero code.
        await File.WriteAllTextAsync(ps1,
            $"Add-PrinterDriver -Name '{escapedName}' -InfPath '{escapedPath}' " +
            $"-PrinterEnvironment 'Windows x64' -ErrorAction Stop",
            ct);
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName               = "powershell",
                Arguments              = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{ps1}\"",
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            // If PowerShell cannot be started, the method returns the same way as after a
            // successful registration.
            if (proc == null) return;
            // Only stderr is read; stdout is redirected but left unread.
            var stderr = await proc.StandardError.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);
            App.Log($"[DriverInstaller] Add-PrinterDriver exit={proc.ExitCode}{(string.IsNullOrWhiteSpace(stderr) ? "" : " err=" + stderr.Trim())}");
            if (proc.ExitCode != 0)
                throw new InvalidOperationException($"Could not register '{driverName}' with the print spooler.\n{stderr.Trim()}");
        }
        finally { try { File.Delete(ps1); } catch { } }
    }

    /// <summary>
    /// Runs "net stop spooler" and then "net start spooler". Exit codes are logged but not checked,
    /// so a failed stop or start does not throw.
    /// </summary>
    private static async Task RestartSpoolerAsync(IProgress<string> progress, CancellationToken ct)
    {
        progress.Report("Restarting print spooler…");
        App.Log("[DriverInstaller] Restarting print spooler");
        foreach (var args in new[] { "stop spooler", "start spooler" })
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName               = "net",
                Arguments              = args,
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null) continue;
            await proc.WaitForExitAsync(ct);
            App.Log($"[DriverInstaller] net {args} exit={proc.ExitCode}");
        }
    }

    // -----------------------------------------------------------------------
    // EXE installer support
    // -----------------------------------------------------------------------
    private static async Task<bool> RunInstallerExeAsync(
        string exePath, string driverName, IProgress<string> progress, CancellationToken ct)
    {
        progress.Report($"Running installer for {driverName}…");
        App.Log($"[DriverInstaller] Running installer: \"{exePath}\"");

        // The installer is always started with /quiet /norestart. How a particular EXE responds to
        // those switches depends on that installer.
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName               = exePath,
            Arguments              = "/quiet /norestart",
            UseShellExecute        = false,
            CreateNoWindow         = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true
        };
        using var proc = System.Diagnostics.Process.Start(psi)
            ?? throw new InvalidOperationException("Failed to launch installer.");
        var stdout = await proc.StandardOutput.ReadToEndAsync(ct);
        var stderr = await proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);
        App.Log($"[DriverInstaller] Installer exit={proc.ExitCode} out={stdout.Trim()} err={stderr.Trim()}");

        // Exit codes 3010 and 1641 are treated as success with a reboot needed. They return before
        // the duplicate-printer cleanup runs.
        if (proc.ExitCode == 3010 || proc.ExitCode == 1641) return true; // reboot required
        if (proc.ExitCode != 0)
            throw new InvalidOperationException($"Installer exited with code {proc.ExitCode}.{(string.IsNullOrWhiteSpace(stderr) ? "" : "\n" + stderr.Trim())}");

        // The cleanup runs only after a clean exit code of 0.
        progress.Report("Cleaning up duplicate printers…");
        await RemoveCopyPrintersAsync(driverName, ct);
        return false;
    }

    // -----------------------------------------------------------------------
    // Replace driver files in Windows driver store (last-resort fallback)
    // -----------------------------------------------------------------------
    private static async Task<bool> ReplaceDriverFilesAsync(
        string sourceDir, string driverName, string knownDriverDir,
        IProgress<string> progress, CancellationToken ct)
    {
        // Builds a PowerShell script from a template by text substitution, writes it to a temp
        // .ps1 file, runs it, and returns false unless it throws.
        progress.Report($"Locating driver store path for '{driverName}'…");
        App.Log($"[DriverInstaller] ReplaceDriverFiles: driver='{driverName}' knownDir='{knownDriverDir}' source='{sourceDir}'");

        // Each value is escaped for a single-quoted PowerShell string before it is substituted
        // into the template.
        var escapedDriverName = driverName.Replace("'", "''");
        var escapedSourceDir  = sourceDir.Replace("'", "''");
        var escapedKnownDir   = knownDriverDir.Replace("'", "''");

        // The script uses the known directory if there is one. Otherwise it takes the parent
        // folder of the first non-empty DriverPath, ConfigFile or DataFile of the named printer
        // driver, and falls back to the x64 version-3 spool folder. It creates that folder if
        // needed, stops the spooler, and copies each top-level source file. Base files that
        // already exist are skipped, and failed copies are logged and skipped. The spooler is
        // started again in finally; any other error restarts it and exits with code 1.
        var script = @"
$ErrorActionPreference = 'Stop'
try {
    $driverDir = 'KNOWN_DRIVER_DIR'

    if ([string]::IsNullOrEmpty($driverDir)) {
        $driver = Get-PrinterDriver -Name 'DRIVER_NAME' -ErrorAction SilentlyContinue
        if ($driver) {
            foreach ($prop in @('DriverPath', 'ConfigFile', 'DataFile')) {
                $val = $driver.$prop
                if (-not [string]::IsNullOrEmpty($val)) {
                    $driverDir = Split-Path $val -Parent
                    break
                }
            }
        }
    }

    if ([string]::IsNullOrEmpty($driverDir)) {
        $driverDir = Join-Path $env:SystemRoot 'System32\spool\drivers\x64\3'
        Write-Host ""Falling back to standard driver directory: $driverDir""
    }

    Write-Host ""DriverDir: $driverDir""
    if (-not (Test-Path $driverDir)) { New-Item -ItemType Directory -Path $driverDir -Force | Out-Null }

    $windowsFiles = @(
        'UNIDRV.DLL', 'UNIDRVUI.DLL', 'UNIDRV.HLP', 'UNIRES.DLL',
        'PSCRIPT5.DLL', 'PS5UI.DLL', 'PSCRIPT.HLP', 'PSCRIPT.NTF',
        'MSXPSINC.PPD', 'STDNAMES.GPD'
    )

    Stop-Service Spooler -Force
    Start-Sleep -Milliseconds 500

    try {
        Get-ChildItem -LiteralPath 'SOURCE_DIR' -File | ForEach-Object {
            $dest = Join-Path $driverDir $_.Name
            if (($windowsFiles -contains $_.Name) -and (Test-Path $dest)) {
                Write-Host ""Skipped (Windows file exists): $($_.Name)""
                return
            }
            try {
                Copy-Item $_.FullName -Destination $dest -Force -ErrorAction Stop
                Write-Host ""Copied: $($_.Name)""
            } catch {
                Write-Host ""Warning (skipped locked file): $($_.Name) - $($_.Exception.Message)""
            }
        }
    } finally {
        Start-Service Spooler
    }

    Write-Host 'Done'
} catch {
    try { Start-Service Spooler -ErrorAction SilentlyContinue } catch {}
    Write-Error $_.Exception.Message
    exit 1
}
"
        .Replace("KNOWN_DRIVER_DIR", escapedKnownDir)
        .Replace("DRIVER_NAME", escapedDriverName)
        .Replace("SOURCE_DIR", escapedSourceDir);

        // The GUID in the script name keeps concurrent runs from sharing one script file.
        var ps1 = Path.Combine(Path.GetTempPath(), $"replace_drv_{Guid.NewGuid():N}.ps1");
        await File.WriteAllTextAsync(ps1, script, ct);
        try
        {
            progress.Report("Replacing driver files (spooler restarts briefly)…");
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName               = "powershell",
                Arguments              = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{ps1}\"",
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true
            };
            using var proc = System.Diagnostics.Process.Start(psi)
                ?? throw new InvalidOperationException("Failed to launch PowerShell.");
            var stdout = await proc.StandardOutput.ReadToEndAsync(ct);
            var stderr = await proc.StandardError.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);
            App.Log($"[DriverInstaller] ReplaceDriverFiles exit={proc.ExitCode} " +
                    $"out={stdout.Trim()} err={stderr.Trim()}");

            // Per-file copy failures only print warnings. A non-zero exit therefore means an error
            // outside the copy loop, such as stopping the spooler or listing the source folder.
            if (proc.ExitCode != 0)
                throw new InvalidOperationException($"Failed to replace driver files.\n{stderr.Trim()}");

            // No reboot is reported, because the script has already started the spooler again.
            return false;
        }
        finally { try { File.Delete(ps1); } catch { } }
    }

    /// <summary>
    /// Removes printers named like "&lt;driverName&gt; (Copy...". It polls up to five times with a
    /// 2 s wait before each run and stops at the first run that prints anything. When nothing is
    /// found, it waits about 10 s in total.
    /// </summary>
    private static async Task RemoveCopyPrintersAsync(string driverName, CancellationToken ct)
    {
        var escaped = driverName.Replace("'", "''");
        var ps1     = Path.Combine(Path.GetTempPath(), $"rm_copy_{Guid.NewGuid():N}.ps1");
        // Doubled braces in the interpolated string become single braces in the script block.
        // -like ignores case, and the trailing * matches any suffix, so both "Name (Copy)" and
        // "Name (Copy 1)" are matched.
        await File.WriteAllTextAsync(ps1,
            $"Get-Printer | Where-Object {{ $_.Name -like '{escaped} (Copy*' }} | " +
            $"ForEach-Object {{ Remove-Printer -Name $_.Name -ErrorAction SilentlyContinue; " +
            $"Write-Host \"Removed: $($_.Name)\" }}",
            ct);
        try
        {
            for (var attempt = 1; attempt <= 5; attempt++)
            {
                // The delay comes before each attempt, so even the first check waits 2 s, and a
                // cancellation during a wait throws.
                await Task.Delay(2000, ct);
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName               = "powershell",
                    Arguments              = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{ps1}\"",
                    UseShellExecute        = false,
                    CreateNoWindow         = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true
                };
                using var proc = System.Diagnostics.Process.Start(psi);
                if (proc == null) continue;
                var output = await proc.StandardOutput.ReadToEndAsync(ct);
                await proc.WaitForExitAsync(ct);
                // Output appears only when a printer was removed, and that ends the polling. An
                // empty result leads to another attempt.
                if (!string.IsNullOrWhiteSpace(output))
                {
                    App.Log($"[DriverInstaller] RemoveCopyPrinters attempt {attempt}: {output.Trim()}");
                    break;
                }
            }
        }
        finally { try { File.Delete(ps1); } catch { } }
    }

    // -----------------------------------------------------------------------
    // Helpers
    // -----------------------------------------------------------------------
    private static void FlattenDriverFiles(string sourceDir, string destDir)
    {
        // Copies every file in the tree into one folder and resolves duplicate names by
        // architecture. If any file's immediate parent folder is named for an architecture, files
        // in the other architecture's folders are dropped. Files in this OS's folders then replace
        // same-named files found elsewhere. Example on a 64-bit OS: x64\a.dll, i386\a.dll and a
        // root b.inf give a.dll from x64 plus b.inf.
        string[] arch64 = { "x64", "amd64", "win64", "x86_64" };
        string[] arch32 = { "x86", "i386", "win32", "i686" };
        // Environment.Is64BitOperatingSystem reports the OS bitness, not the bitness of the
        // current process.
        var localArch  = Environment.Is64BitOperatingSystem ? arch64 : arch32;
        var otherArch  = Environment.Is64BitOperatingSystem ? arch32 : arch64;

        var allFiles  = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
        // Only a file's immediate parent folder name counts, so a file in x64\sub\ is not treated
        // as architecture-specific.
        var hasArchDirs = allFiles.Any(f =>
        {
            var d = Path.GetFileName(Path.GetDirectoryName(f))!;
            return (arch64.Concat(arch32)).Any(a => string.Equals(a, d, StringComparison.OrdinalIgnoreCase));
        });

        var preferred = new List<string>();
        var rest      = new List<string>();
        foreach (var f in allFiles)
        {
            var dirName = Path.GetFileName(Path.GetDirectoryName(f))!;
            // Always skip files in the other-arch directory
            if (hasArchDirs && otherArch.Any(a => string.Equals(a, dirName, StringComparison.OrdinalIgnoreCase)))
                continue;
            if (hasArchDirs && localArch.Any(a => string.Equals(a, dirName, StringComparison.OrdinalIgnoreCase)))
                preferred.Add(f);
            else
                rest.Add(f);
        }

        // Local-arch files win; fill in anything missing from rest.
        var winner = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // rest is applied first and preferred second, so a local-architecture file overwrites a
        // same-named file from anywhere else. Within one list, the file enumerated last wins.
        foreach (var f in rest)      winner[Path.GetFileName(f)] = f;
        foreach (var f in preferred) winner[Path.GetFileName(f)] = f;

        Directory.CreateDirectory(destDir);
        // Copies overwrite same-named files that are already in destDir.
        foreach (var (name, path) in winner)
            File.Copy(path, Path.Combine(destDir, name), overwrite: true);
    }

    private static bool FileNamesMatch(string packageDir, string driverDir)
    {
        // False when the driver directory is unknown or absent, which sends a corrupted printer to
        // the spooler-restart branch.
        if (string.IsNullOrEmpty(driverDir) || !Directory.Exists(driverDir)) return false;
        // Only top-level package files are compared, with the ten base driver files removed. A
        // package made only of base files gives an empty set, and the method returns false.
        var pkgFiles = new HashSet<string>(
            Directory.GetFiles(packageDir).Select(Path.GetFileName).Where(f => !_windowsDriverFiles.Contains(f!))!,
            StringComparer.OrdinalIgnoreCase);
        if (pkgFiles.Count == 0) return false;
        var existingFiles = new HashSet<string>(
            Directory.GetFiles(driverDir).Select(Path.GetFileName)!,
            StringComparer.OrdinalIgnoreCase);
        // One shared name is enough: Overlaps returns true on the first file name the two sets
        // have in common, ignoring case.
        return pkgFiles.Overlaps(existingFiles);
    }

    private static string? FindInfFile(string dir, string? preferredName)
    {
        // The preferred name is used as the search pattern. The first match in the tree is
        // returned, and no match throws.
        if (!string.IsNullOrWhiteSpace(preferredName))
        {
            var match = Directory.GetFiles(dir, preferredName, SearchOption.AllDirectories).FirstOrDefault();
            if (match == null)
                throw new FileNotFoundException($"INF '{preferredName}' not found in package.");
            return match;
        }
        // Without a preferred name, returns the first .inf found, or null when there is none.
        return Directory.GetFiles(dir, "*.inf", SearchOption.AllDirectories).FirstOrDefault();
    }

    /// <summary>
    /// Switches to MB at 1,048,576 bytes. Smaller values are shown in KB with one decimal, so
    /// 512,000 bytes gives "500.0 KB".
    /// </summary>
    private static string FormatMB(long bytes)
        => bytes >= 1_048_576
            ? $"{bytes / 1_048_576.0:F1} MB"
            : $"{bytes / 1024.0:F1} KB";

    // -----------------------------------------------------------------------
    // Diagnostics helpers
    // -----------------------------------------------------------------------

    internal static string GetErrorName(int code) => code switch
    {
        Pnputil_DeviceInstallerNotReady => "SPAPI_E_DEVICE_INSTALLER_NOT_READY (PnP manager busy)",
        unchecked((int)0xE0000241) => "SPAPI_E_FILE_HASH_NOT_IN_CATALOG (driver file not in .cat — signing issue)",
        unchecked((int)0xE0000242) => "SPAPI_E_FILE_HASH_NOT_IN_CATALOG",
        unchecked((int)0xE0000247) => "SPAPI_E_SIGNATURE_OSATTRIBUTE_MISMATCH (driver not compatible with this Windows version)",
        unchecked((int)0xE000023F) => "SPAPI_E_NON_WINDOWS_DRIVER (not WHQL-signed for Windows)",
        unchecked((int)0xE0000203) => "SPAPI_E_INVALID_INF (malformed INF file)",
        unchecked((int)0xE0000209) => "SPAPI_E_NO_CATALOG_FOR_OEM_INF (missing .cat file)",
        unchecked((int)0xE0000210) => "SPAPI_E_INF_IN_USE_BY_DEVICES (INF locked by an installed device)",
        unchecked((int)0xE0000235) => "SPAPI_E_AUTHENTICODE_DISALLOWED (Authenticode signature rejected by policy)",
        unchecked((int)0x80070422) => "ERROR_SERVICE_DISABLED (Device Install service disabled)",
        unchecked((int)0x80070103) => "ERROR_NO_MORE_ITEMS (no matching device for this driver)",
        unchecked((int)0x800B0101) => "TRUST_E_CERT_SIGNATURE (certificate signature invalid or expired)",
        unchecked((int)0x800B0109) => "CERT_E_UNTRUSTEDROOT (root certificate not trusted by this machine)",
        unchecked((int)0x800B010A) => "CERT_E_CHAINING (certificate chain broken or incomplete)",
        unchecked((int)0x800B0003) => "TRUST_E_SUBJECT_FORM_UNKNOWN (unrecognised trust format)",
        unchecked((int)0x80070005) => "ERROR_ACCESS_DENIED",
        unchecked((int)0x80004005) => "E_FAIL (generic failure)",
        259                        => "ERROR_NO_MORE_ITEMS — driver staged but no matching device found yet",
        3010                       => "ERROR_SUCCESS_REBOOT_REQUIRED — success, reboot needed",
        0                          => "SUCCESS",
        _                          => $"0x{code:X8}"
    };

    /// <summary>
    /// Writes the OS version and several code-integrity registry values to the log. Each read has
    /// its own try, so one missing or denied key does not stop the others. A missing key logs the
    /// fallback text instead of failing.
    /// </summary>
    internal static void LogSystemDriverPolicy()
    {
        try
        {
            App.Log($"[Diagnostics] OS: {Environment.OSVersion}  64-bit={Environment.Is64BitOperatingSystem}");

            try
            {
                using var sbKey = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
                // OpenSubKey returns null for a missing key, and ?. then makes the value null too,
                // so the fallback text is logged.
                var sb = sbKey?.GetValue("UEFISecureBootEnabled");
                App.Log($"[Diagnostics] SecureBoot: {sb ?? "key not found"}");
            }
            catch (Exception ex) { App.Log($"[Diagnostics] SecureBoot: read failed ({ex.Message})"); }

            try
            {
                using var hvciKey = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity");
                var hvci = hvciKey?.GetValue("Enabled");
                App.Log($"[Diagnostics] HVCI/MemoryIntegrity Enabled: {hvci ?? "not configured (off)"}");
            }
            catch (Exception ex) { App.Log($"[Diagnostics] HVCI: read failed ({ex.Message})"); }

            try
            {
                using var ciKey = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CI\Policy");
                var skipWhql = ciKey?.GetValue("SkipWhqlEnforcement");
                App.Log($"[Diagnostics] CI SkipWhqlEnforcement: {skipWhql ?? "not set (normal)"}");
            }
            catch { }

            try
            {
                using var ciConfKey = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CI\Config");
                var blocklist = ciConfKey?.GetValue("VulnerableDriverBlocklistEnable");
                App.Log($"[Diagnostics] VulnerableDriverBlocklistEnable: {blocklist ?? "default"}");
            }
            catch { }

            App.Log($"[Diagnostics] Log file: {App.LogPath}");
        }
        catch (Exception ex) { App.Log($"[Diagnostics] LogSystemDriverPolicy exception: {ex.Message}"); }
    }

    /// <summary>
    /// Logs every file with its path relative to the package root and its size; errors are logged
    /// and swallowed.
    /// </summary>
    internal static void LogPackageContents(string dir)
    {
        try
        {
            var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            App.Log($"[Diagnostics] Package contents — {files.Length} file(s) in '{dir}':");
            foreach (var f in files)
                App.Log($"[Diagnostics]   {Path.GetRelativePath(dir, f)}  ({new FileInfo(f).Length:N0} bytes)");
        }
        catch (Exception ex) { App.Log($"[Diagnostics] LogPackageContents exception: {ex.Message}"); }
    }

    /// <summary>
    /// Unlike IsPackageInboxInf, this needs the trimmed header to equal "[Version]" exactly. Blank
    /// lines and comment lines starting with ";" are not logged.
    /// </summary>
    internal static void LogInfHeader(string infPath)
    {
        try
        {
            App.Log($"[Diagnostics] INF [Version] — {infPath}:");
            var lines  = File.ReadAllLines(infPath);
            bool inVer = false;
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (trimmed.Equals("[Version]", StringComparison.OrdinalIgnoreCase)) { inVer = true; continue; }
                if (inVer && trimmed.StartsWith("[")) break;
                if (inVer && trimmed.Length > 0 && !trimmed.StartsWith(";"))
                    App.Log($"[Diagnostics]   {trimmed}");
            }
        }
        catch (Exception ex) { App.Log($"[Diagnostics] LogInfHeader exception: {ex.Message}"); }
    }

    /// <summary>
    /// Checks at most eight files, taken as .sys first, then .cat, then .dll. A package with eight
    /// or more .sys files therefore shows no .cat or .dll results.
    /// </summary>
    internal static async Task LogDriverSigningAsync(string? dir, CancellationToken ct)
    {
        try
        {
            // A null dir makes GetFiles throw ArgumentNullException, which the outer catch logs.
            var files = Directory.GetFiles(dir!, "*.sys", SearchOption.AllDirectories)
                        .Concat(Directory.GetFiles(dir!, "*.cat",  SearchOption.AllDirectories))
                        .Concat(Directory.GetFiles(dir!, "*.dll",  SearchOption.AllDirectories))
                        .Take(8)
                        .ToList();

            if (files.Count == 0)
            {
                App.Log($"[Diagnostics] No .sys/.cat/.dll files found to check signing.");
                return;
            }

            // The script text is built line by line, and each path is single-quoted with any
            // embedded quotes doubled.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("$files = @(");
            foreach (var f in files)
                sb.AppendLine($"  '{f.Replace("'", "''")}'");
            sb.AppendLine(")");
            sb.AppendLine("$files | ForEach-Object {");
            sb.AppendLine("  $sig = Get-AuthenticodeSignature $_");
            sb.AppendLine("  $name = [System.IO.Path]::GetFileName($_)");
            sb.AppendLine("  $subj = $sig.SignerCertificate?.Subject");
            sb.AppendLine("  $thumb = $sig.SignerCertificate?.Thumbprint");
            sb.AppendLine("  $exp   = $sig.SignerCertificate?.NotAfter");
            sb.AppendLine("  Write-Host \"$name | $($sig.Status) | $subj | exp=$exp | thumb=$thumb\"");
            sb.AppendLine("}");

            var ps1 = Path.Combine(Path.GetTempPath(), $"sig_{Guid.NewGuid():N}.ps1");
            await File.WriteAllTextAsync(ps1, sb.ToString(), ct);
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName               = "powershell",
                    Arguments              = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{ps1}\"",
                    UseShellExecute        = false,
                    CreateNoWindow         = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true
                };
                using var proc = System.Diagnostics.Process.Start(psi);
                if (proc != null)
                {
                    // Only stdout is read. Each non-blank line, in the form "name | status |
                    // subject | exp=... | thumb=...", is logged.
                    var output = await proc.StandardOutput.ReadToEndAsync(ct);
                    await proc.WaitForExitAsync(ct);
                    App.Log($"[Diagnostics] Driver signing status:");
                    foreach (var line in output.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)))
                        App.Log($"[Diagnostics]   {line.Trim()}");
                }
            }
            finally { try { File.Delete(ps1); } catch { } }
        }
        catch (Exception ex) { App.Log($"[Diagnostics] LogDriverSigningAsync exception: {ex.Message}"); }
    }

    // Logs the last N lines of setupapi.dev.log — contains the actual INF-level error
    // (missing CatalogFile, bad signature, copy failure) even on seemingly clean failures.
    internal static void LogSetupApiTail(int maxLines = 120)
    {
        // Reads the whole log once while keeping a sliding window of its last maxLines lines.
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                @"INF\setupapi.dev.log");

            if (!File.Exists(path))
            {
                App.Log("[Diagnostics] setupapi.dev.log not found.");
                return;
            }

            var ring = new System.Collections.Generic.List<string>(maxLines + 1);
            // FileShare.ReadWrite allows the file to be opened even while another process has it
            // open for writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            {
                string? line;
                while ((line = sr.ReadLine()) != null)
                {
                    ring.Add(line);
                    if (ring.Count > maxLines) ring.RemoveAt(0);
                }
            }

            App.Log($"[Diagnostics] ─── setupapi.dev.log last {ring.Count} lines ───");
            foreach (var l in ring) App.Log($"[SetupAPI] {l}");
            App.Log($"[Diagnostics] ─── end setupapi.dev.log ───");
        }
        catch (Exception ex) { App.Log($"[Diagnostics] LogSetupApiTail exception: {ex.Message}"); }
    }

    /// <summary>
    /// Lists the driver store with pnputil /enum-drivers and logs each blank-line-separated block
    /// that contains the INF's base name. Errors are logged and swallowed.
    /// </summary>
    internal static async Task LogPnpUtilStagedDriverAsync(string? infFileName, CancellationToken ct)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName               = "pnputil",
                Arguments              = "/enum-drivers",
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true
            };

            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null) return;
            var output = await proc.StandardOutput.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);

            // The extension is dropped, so "abc.inf" matches any block that contains "abc". A null
            // or empty name matches nothing.
            var nameMin = Path.GetFileNameWithoutExtension(infFileName ?? "").ToLowerInvariant();
            // Blocks are split on blank lines in either CRLF or LF form.
            var blocks  = output.Split(new[] { "\r\n\r\n", "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
            var matches = string.IsNullOrEmpty(nameMin)
                ? Array.Empty<string>()
                : blocks.Where(b => b.Contains(nameMin, StringComparison.OrdinalIgnoreCase)).ToArray();

            if (matches.Length > 0)
            {
                App.Log($"[Diagnostics] pnputil /enum-drivers — driver IS staged:");
                foreach (var m in matches)
                    App.Log($"[Diagnostics] {m.Trim()}");
            }
            else
            {
                App.Log($"[Diagnostics] pnputil /enum-drivers — driver NOT found in driver store (staging failed or different OEM INF name).");
            }
        }
        catch (Exception ex) { App.Log($"[Diagnostics] LogPnpUtilStagedDriverAsync exception: {ex.Message}"); }
    }
}
