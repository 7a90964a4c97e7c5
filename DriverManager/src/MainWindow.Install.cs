/*
 * Runs the main window's driver install flow, split into three steps meant to be called in order.
 * PrepareInstallAsync checks free disk space and can create a restore point. RunInstallAsync
 * installs Windows Update targets through the Windows Update Agent COM API, asks PnP to rebind
 * each device, and backs up drivers before installing each server target. It rolls back a target
 * whose install throws, writes history entries and builds one result per target.
 * ShowInstallSummary then shows those results and reloads the driver list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DriverCore;
using DriverManager.Services;

namespace DriverManager
{
    public partial class MainWindow : Window
    {
        // The run's one summary, shown when the whole install run has ended; the driver list then
        // reloads once.
        private void ShowInstallSummary(List<DriverUpdateResult> results, bool anySuccess, bool reboot)
        {
            // ShowDialog blocks until the user closes the summary, so the reload below starts only
            // after that.
            new UpdateSummaryDialog(this, results, reboot).ShowDialog();
            if (anySuccess) LoadDriversAsync();
        }

        // Runs once per install run, before its first install. False when the user stops the run
        // at the low-disk question.
        private async Task<bool> PrepareInstallAsync(string restoreMode, List<DriverUpdate> serverTargets)
        {
            // ── Free disk space (downloads + extraction + backup) ─────────────
            long totalBytes = serverTargets.Sum(t => t.FileSizeBytes);
            // An empty target list, or targets that all report a size of zero, skips the disk
            // check entirely.
            if (totalBytes > 0)
            {
                try
                {
                    // The drive that holds the temp folder is the one measured, not the system or
                    // install drive.
                    var root = Path.GetPathRoot(Path.GetTempPath());
                    long available = new DriveInfo(root).AvailableFreeSpace;
                    // Three times the package size covers the three copies named above. For
                    // example, 200 MB of packages needs 600 MB free.
                    long needed = totalBytes * 3;
                    if (available < needed)
                    {
                        // Dividing by 1048576 turns bytes into whole MB, and integer division
                        // drops the remainder. For example, 1572863 bytes shows as 1 MB.
                        string msg = $"Low disk space on {root}\n\n" + $"Needed:    {needed / 1048576} MB\n" + $"Available: {available / 1048576} MB\n\n" + "Continue anyway?";
                        // The question goes through the dispatcher so the message box is shown on
                        // the UI thread. Any exception in this block, such as an unreadable drive,
                        // is swallowed and the run continues as if space were enough.
                        if (Dispatcher.Invoke(() => MessageBox.Show(msg, "Low Disk Space", MessageBoxButton.YesNo, MessageBoxImage.Warning)) == MessageBoxResult.No)
                        {
                            // Cancelling here happens before any restore point, download or
                            // install, so nothing needs undoing; the caller ends the run.
                            return false;
                        }
                    }
                }
                catch { }
            }

            // ── Restore point ─────────────────────────────────────────────────
            if (restoreMode == "BeforeInstall")
            {
                Dispatcher.Invoke(() => TxtLoadingDetail.Text = "Creating system restore point…");
                // The restore point is awaited, so no download or install starts before it
                // finishes. Any other restoreMode value skips this step.
                await SystemRestoreService.CreateRestorePointAsync("Driver Manager – Pre-Installation Backup",
                    new Progress<string>(p => Dispatcher.Invoke(() => TxtLoadingDetail.Text = p)));
            }
            return true;
        }

        // Runs off the UI thread; every UI access goes through the dispatcher. Returns each
        // target's outcome and whether a restart is needed, for the run's summary.
        private async Task<(List<DriverUpdateResult> Results, bool Reboot)> RunInstallAsync(
            List<DriverUpdate> serverTargets, List<DriverUpdate> wuaTargets, string installMethod)
        {
            // This flag starts true, so a thrown exception below leaves it true. The wuDone > 0
            // check is what then keeps the bind step from running.
            bool wuSucceeded = true;
            bool reboot = false;
            int wuDone = 0;
            var errors = new List<string>();
            var wuaBindResults = new List<(DriverUpdate Update, bool Bound, string? Error)>();

            // ── Windows Update ────────────────────────────────────────────────
            if (wuaTargets.Count > 0)
            {
                try
                {
                    // Both ProgIDs are late-bound COM objects driven through dynamic. If either
                    // cannot be created, the exception lands in the catch below and no Windows
                    // Update target is installed.
                    dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session")!)!;
                    session.ClientApplicationID = "DriverManager";
                    dynamic updates = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl")!)!;
                    foreach (var wu in wuaTargets)
                        updates.Add(wu.WuaUpdate);

                    Dispatcher.Invoke(() => TxtLoadingDetail.Text = $"Downloading {wuaTargets.Count} Windows Update(s)...");
                    dynamic downloader = session.CreateUpdateDownloader();
                    downloader.Updates = updates;
                    // Download and Install are synchronous COM calls that block this thread until
                    // they finish.
                    downloader.Download();

                    Dispatcher.Invoke(() => TxtLoadingDetail.Text = "Installing Windows Update(s)...");
                    dynamic installer = session.CreateUpdateInstaller();
                    installer.Updates = updates;
                    dynamic result = installer.Install();

                    // 2 = Succeeded, 3 = SucceededWithErrors
                    int resultCode = (int)result.ResultCode;
                    wuSucceeded = resultCode is 2 or 3;
                    reboot = (bool)result.RebootRequired;

                    // Success is judged for the whole batch from one result code, so either every
                    // Windows Update target counts as done or none does.
                    if (wuSucceeded)
                        wuDone = wuaTargets.Count;
                    else
                        errors.Add("Windows Update installation finished with errors.");
                }
                catch (Exception ex)
                {
                    // After an exception wuDone stays 0, so no bind results exist. The summary
                    // then reports every Windows Update target with the generic failure text.
                    errors.Add("Windows Update: " + ex.Message);
                }

                // WUA only stages the package; make PnP rebind each device and confirm the version.
                if (wuSucceeded && wuDone > 0)
                {
                    // wuDone is either 0 or the full count, so Take(wuDone) here always yields
                    // every Windows Update target.
                    foreach (var wu in wuaTargets.Take(wuDone))
                    {
                        // An empty instance id is normalised to null so both cases take the "no
                        // device" branch below.
                        string? instanceId = !string.IsNullOrEmpty(wu.DeviceInstanceId) ? wu.DeviceInstanceId : null;
                        bool bound = false;
                        string? bindError = null;

                        if (!string.IsNullOrEmpty(instanceId))
                        {
                            Dispatcher.Invoke(() => TxtLoadingDetail.Text = $"Binding {wu.DeviceName}...");
                            try
                            {
                                var psi = new ProcessStartInfo
                                {
                                    FileName = "pnputil",
                                    UseShellExecute = false,
                                    CreateNoWindow = true,
                                    RedirectStandardOutput = true,
                                    RedirectStandardError = true,
                                };
                                // Arguments go through ArgumentList, so an instance id containing
                                // spaces or backslashes reaches pnputil as one argument.
                                psi.ArgumentList.Add("/scan-devices");
                                psi.ArgumentList.Add("/instanceid");
                                psi.ArgumentList.Add(instanceId);

                                using (var proc = Process.Start(psi))
                                {
                                    if (proc != null)
                                    {
                                        // Standard output is drained before waiting for exit, so a
                                        // full output pipe cannot stall the child process while
                                        // this code waits.
                                        string output = await proc.StandardOutput.ReadToEndAsync();
                                        await proc.WaitForExitAsync();
                                        App.Log($"[WUA] /scan-devices '{wu.DeviceName}' " + $"exit={proc.ExitCode} out={output.Trim()}");
                                    }

                                    // The version check runs even if pnputil could not be started.
                                    // A device counts as bound only when the target version is
                                    // non-empty and the current version matches it, ignoring case.
                                    // For example, a target of 2.1 with the device on 2.0 gives
                                    // the "still on 2.0" error.
                                    string current = GetCurrentInstalledVersion(wu.DeviceName, false, instanceId);
                                    if (!string.IsNullOrEmpty(wu.NewVersion) && current.Equals(wu.NewVersion, StringComparison.OrdinalIgnoreCase))
                                        bound = true;
                                    else
                                        bindError = string.IsNullOrEmpty(current)
                                            ? "Driver staged but could not confirm it was bound to the device."
                                            : $"Driver staged but device is still on {current} (target was {wu.NewVersion}).";
                                }
                            }
                            catch (Exception ex)
                            {
                                bindError = "Device bind failed: " + ex.Message;
                                App.Log("[WUA] bind failed for '" + wu.DeviceName + "': " + ex.Message);
                            }
                        }
                        else
                        {
                            // Without an instance id no rescan is tried, and the target is
                            // recorded as not bound.
                            bindError = "No installed device matched this update (hardware ID lookup failed)";
                            App.Log("[WUA] No DeviceInstanceId for '" + wu.DeviceName + "' — bind skipped");
                        }

                        // Exactly one bind entry is added per Windows Update target, and later the
                        // history loop and the summary lookup read these entries.
                        wuaBindResults.Add((wu, bound, bindError));
                    }
                }

                Dispatcher.Invoke(() => TxtLoadingDetail.Text = $"Windows Update: {wuDone} of {wuaTargets.Count} installed");
            }

            // ── Back up current drivers for rollback ──────────────────────────
            var backups = new Dictionary<string, DriverBackupInfo?>(StringComparer.OrdinalIgnoreCase);
            var backupFailures = new List<string>();
            // && binds tighter than ||, so a target qualifies when it has a DriverDir, or when it
            // is NonPrinter with a DeviceInstanceId.
            foreach (var target in serverTargets.Where(t =>
                         !string.IsNullOrWhiteSpace(t.DriverDir) ||
                         t.DriverType == "NonPrinter" && !string.IsNullOrWhiteSpace(t.DeviceInstanceId)))
            {
                var backup = await DriverBackupService.BackupAsync(target,
                    new Progress<string>(p => Dispatcher.Invoke(() => TxtLoadingDetail.Text = p)));
                // Backups are keyed by device name, ignoring case, so two targets with the same
                // name share one slot and the later backup replaces the earlier one.
                backups[target.DeviceName] = backup;
                // A null backup marks a failed backup. The install still goes ahead, but that
                // target has nothing to restore if it throws.
                if (backup == null)
                    backupFailures.Add(target.DeviceName);
            }
            if (backupFailures.Count > 0)
                App.Log("[RunInstall] Backup failed for: " + string.Join(", ", backupFailures) + " — install will proceed without rollback capability.");

            // ── Driver Server installs ────────────────────────────────────────
            int srvDone = 0;
            int processed = 0;
            // Holds one entry per server target name: an empty string means success, and any other
            // text is the error. The summary and the attempt report both read it this way.
            var srvResults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var target in serverTargets)
            {
                try
                {
                    // needsReboot is OR-ed into the run's flag, which may already be set by
                    // Windows Update, so one target needing a restart is enough.
                    var (needsReboot, technique) = await DriverInstaller.InstallDriverAsync(target,
                        new Progress<string>(p => Dispatcher.Invoke(() => TxtLoadingDetail.Text = p)), default);
                    if (needsReboot)
                        reboot = true;

                    // The installed version is read again after the install so that a reported
                    // success can be checked against what the device actually runs.
                    string after = GetCurrentInstalledVersion(target.DeviceName, target.DriverType == "Printer", target.DeviceInstanceId);
                    if (IsSilentFailedUpdate(target.VersionBefore, target.NewVersion, after))
                    {
                        string error = $"Install reported success but the device is still on {after} (target was {target.NewVersion}).";
                        App.Log($"[DriverIssue] '{target.DeviceName}' — install reported success but " + $"version stayed at {after} (target {target.NewVersion}).");
                        SendCorruptedReportsAsync(new List<CorruptedDriverReport>
                        {
                            new CorruptedDriverReport
                            {
                                ReportType       = "DriverIssue",
                                DriverName       = target.DeviceName,
                                DriverType       = target.DriverType,
                                Manufacturer     = target.Publisher,
                                DriverVersion    = after,
                                VersionAttempted = target.NewVersion,
                                DriverDir        = target.DriverDir,
                                DeviceInstanceId = target.DeviceInstanceId,
                            }
                        });
                        // The version check overrides the installer's reported success, so this
                        // target is shown as failed and srvDone is not counted. No rollback
                        // happens on this path.
                        srvResults[target.DeviceName] = error;
                        UpdateHistoryService.AppendEntry(new UpdateHistoryEntry
                        {
                            DriverName       = target.DeviceName,
                            VersionBefore    = target.VersionBefore,
                            VersionAfter     = after,
                            DriverType       = target.DriverType,
                            InstalledAt      = DateTime.Now,
                            Source           = "DriverServer",
                            Success          = false,
                            Error            = error,
                            ServerPath       = BuildServerPath(target.DownloadUrl),
                            InstallMethod    = installMethod,
                            InstallTechnique = technique,
                        });
                    }
                    else
                    {
                        // The empty string is the success marker that the summary loop tests with
                        // IsNullOrEmpty.
                        srvResults[target.DeviceName] = "";
                        srvDone++;
                        UpdateHistoryService.AppendEntry(new UpdateHistoryEntry
                        {
                            DriverName       = target.DeviceName,
                            VersionBefore    = target.VersionBefore,
                            VersionAfter     = target.NewVersion,
                            DriverType       = target.DriverType,
                            InstalledAt      = DateTime.Now,
                            Source           = "DriverServer",
                            Success          = true,
                            ServerPath       = BuildServerPath(target.DownloadUrl),
                            InstallMethod    = installMethod,
                            InstallTechnique = technique,
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Only a thrown exception leads to the rollback attempt below. The history
                    // entry records that the install failed before completion.
                    srvResults[target.DeviceName] = ex.Message;
                    UpdateHistoryService.AppendEntry(new UpdateHistoryEntry
                    {
                        DriverName       = target.DeviceName,
                        VersionBefore    = target.VersionBefore,
                        DriverType       = target.DriverType,
                        InstalledAt      = DateTime.Now,
                        Source           = "DriverServer",
                        Success          = false,
                        Error            = ex.Message,
                        ServerPath       = BuildServerPath(target.DownloadUrl),
                        InstallMethod    = installMethod,
                        InstallTechnique = "Failed before completion",
                    });

                    // A restore is tried only when a backup was taken for this name and did not
                    // fail.
                    if (backups.TryGetValue(target.DeviceName, out var backup) && backup != null)
                    {
                        Dispatcher.Invoke(() => TxtLoadingDetail.Text = $"Restoring previous driver for {target.DeviceName}…");
                        bool restored = await DriverBackupService.RestoreAsync(backup,
                            new Progress<string>(p => Dispatcher.Invoke(() => TxtLoadingDetail.Text = p)));
                        // The error text says whether the previous driver came back, while
                        // srvResults still holds the raw exception message.
                        errors.Add(restored
                            ? target.DeviceName + ": Install failed — previous driver restored. (" + ex.Message + ")"
                            : target.DeviceName + ": Install failed, rollback also failed. (" + ex.Message + ")");
                    }
                    else
                    {
                        errors.Add(target.DeviceName + ": " + ex.Message);
                    }
                }

                // The counter keeps going on both success and failure, and every Windows Update
                // target was attempted above, so the progress figure reaches the total. For example,
                // with 2 WU updates and 3 server targets, the last update reads "5 of 5 processed".
                processed++;
                Dispatcher.Invoke(() => TxtLoadingDetail.Text = $"{wuaTargets.Count + processed} of {wuaTargets.Count + serverTargets.Count} processed");
            }

            // ── History for Windows Update binds ──────────────────────────────
            foreach (var (wu, bound, bindError) in wuaBindResults)
            {
                // Windows Update history is written after the server installs. A failed bind
                // records VersionBefore as the after-version, since the device did not move.
                UpdateHistoryService.AppendEntry(new UpdateHistoryEntry
                {
                    DriverName    = wu.DeviceName,
                    VersionBefore = wu.VersionBefore,
                    VersionAfter  = bound ? wu.NewVersion : wu.VersionBefore,
                    DriverType    = "WindowsUpdate",
                    InstalledAt   = DateTime.Now,
                    Source        = "WindowsUpdate",
                    Success       = bound,
                    Error         = bound ? null : bindError,
                    InstallMethod = installMethod,
                });
            }

            // Only server targets with a DriverType are reported, together with the per-name
            // outcomes gathered above.
            var attempted = serverTargets.Where(t => !string.IsNullOrEmpty(t.DriverType)).ToList();
            if (attempted.Count > 0)
                ReportUpdateAttemptsAsync(attempted, srvResults);

            // ── Summary ───────────────────────────────────────────────────────
            var bindLookup = wuaBindResults.ToDictionary(r => r.Update, r => (r.Bound, r.Error));
            var summaryResults = new List<DriverUpdateResult>();
            foreach (var wu in wuaTargets)
            {
                bool ok;
                string? error;
                // A missing entry means the Windows Update batch failed or threw, so no bind was
                // tried for that target.
                if (!bindLookup.TryGetValue(wu, out var bind))
                {
                    ok = false;
                    error = "Windows Update installation finished with errors";
                }
                else
                {
                    ok = bind.Bound;
                    error = bind.Error;
                }
                // Missing versions become empty strings, and the server path is null because
                // Windows Update targets have no download URL here.
                summaryResults.Add(new DriverUpdateResult(wu.DeviceName, wu.VersionBefore ?? "", wu.NewVersion ?? "",
                    "Windows Update", ok, ok ? null : error, null));
            }
            foreach (var target in serverTargets)
            {
                // A target counts as successful only if it has an entry and that entry is empty.
                // Targets sharing a device name share the last written entry.
                bool ok = srvResults.TryGetValue(target.DeviceName, out var error) && string.IsNullOrEmpty(error);
                summaryResults.Add(new DriverUpdateResult(target.DeviceName, target.VersionBefore ?? "", target.NewVersion ?? "",
                    "Driver Server", ok, ok ? null : error, BuildServerPath(target.DownloadUrl)));
            }

            // The results list holds Windows Update targets first, then server targets, each in
            // its input order.
            return (summaryResults, reboot);
        }
    }
}
