using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DriverCore;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace DriverManager;

public partial class MainWindow
{
    // ── Updates tab ───────────────────────────────────────────────────────────

    private MenuItem MakeMenuItem(string header, string icon, string? resourceKey = null)
    {
        // Falls back to the system menu text brush when the theme resource is absent. FindResource
        // would throw in that case.
        Brush iconFg = resourceKey is null
            ? (Brush)(TryFindResource("TextPrimary") ?? SystemColors.MenuTextBrush)
            : (Brush)(TryFindResource(resourceKey)    ?? SystemColors.MenuTextBrush);

        TextBlock iconBlock = new()
        {
            Text              = icon,
            FontFamily        = new FontFamily("Segoe MDL2 Assets"),
            FontSize          = 13,
            Foreground        = iconFg,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A dynamic resource reference replaces the static brush above, so the icon follows a
        // theme change.
        if (resourceKey is not null)
            iconBlock.SetResourceReference(TextBlock.ForegroundProperty, resourceKey);

        MenuItem mi = new()
        {
            Header     = header,
            Foreground = iconFg,
            Icon       = iconBlock,
            Style      = (Style)FindResource("ThemedMenuItem"),
        };
        // Same for the header text: a keyed item tracks theme changes, while an unkeyed one keeps
        // the brush captured at creation.
        if (resourceKey is not null)
            mi.SetResourceReference(MenuItem.ForegroundProperty, resourceKey);
        return mi;
    }

    private void BtnCheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        TxtLoadingTitle.Text = "Checking for Updates";
        SetUpdateUiState("loading");
        TxtUpdateStatus.Text = "Contacting Windows Update…";
        TxtLoadingDetail.Text = "Contacting Windows Update…";
        BtnCheckUpdates.IsEnabled  = false;
        BtnUpdateSelected.IsEnabled = false;
        BtnUpdateAll.IsEnabled      = false;
        StartUpdateSpinner();
        StartUpdateHeaderSpinner();
        // A fresh empty collection is bound immediately, so rows from a previous check vanish
        // while the new scan runs.
        _driverUpdates = new System.Collections.ObjectModel.ObservableCollection<DriverUpdate>();
        RefreshUpdatesDisplay();
        TxtUpdateRingIcon.Visibility  = Visibility.Visible;
        TxtUpdateRingCount.Visibility = Visibility.Collapsed;
        TxtUpdateRingCount.Text       = "";

        // Server URL is read from app settings (Settings → Driver Update Server).
        _ = _driverServerUrl;

        // The scan runs on a pool thread, and the WUA call is awaited there so the UI stays
        // responsive. Everything after it also runs off the UI thread until the Dispatcher.Invoke
        // below.
        System.Threading.Tasks.Task.Run(async () =>
        {
            // 1. Windows Update scan (single COM call) off the UI thread so the UI stays live.
            List<DriverUpdate> wuaList = await Program.ScanWindowsUpdatesAsync();

            // 2. Problem devices + printer driver-store updates.
            List<DriverUpdate> problematic  = GetProblematicUpdates();
            // Store updates are never matched against WUA. They are kept or dropped only by the
            // driver-name filter further down.
            List<DriverUpdate> storeUpdates = GetPrinterUpdatesFromDriverStore();

            // 3. Match by driver name. Records a WUA result for any device that got one.
            foreach (DriverUpdate p in problematic)
            {
                // Matching is by display name, case-insensitive, first hit wins. Two devices with
                // the same name receive the same WUA update.
                DriverUpdate? match = wuaList
                    .FirstOrDefault(w => w.DeviceName.Equals(p.DeviceName, StringComparison.OrdinalIgnoreCase));
                p.WuaUpdate = match?.WuaUpdate;
            }

            // 4. Compute versions.
            foreach (DriverUpdate u in problematic.Concat(storeUpdates).Concat(wuaList))
                u.ComputeVersions();

            // 5. Filter.
            //    Problematic → WUA match, or hardware IDs recognised (Intel/Realtek/Nvidia/AMD).
            //    Store       → driver-name shape filter.
            //    Everything else (audio, HID, printers, displays, camera, etc.) is dropped —
            //    only System Devices belong in this list. Updates the user hid stay out.
            List<DriverUpdate> results = problematic
                .Where(u => !u.IsNoUpdateFound &&
                    (u.WuaUpdate is not null || DriverMatchesKnownFamily(u.DeviceName)))
                .Concat(storeUpdates.Where(u => DriverNameLooksLikeUpdatable(u.DeviceName)))
                .Where(u => !_hiddenUpdates.Contains(u.DeviceName))
                .OrderBy(u => u.CategorySortKey)
                .ThenBy(u => u.DeviceName)
                .ToList();

            // Each row's PropertyChanged is subscribed here, after the collection is built. The
            // ring count and header checkbox then react to selection changes.
            Dispatcher.Invoke(() =>
            {
                _driverUpdates = new System.Collections.ObjectModel.ObservableCollection<DriverUpdate>(results);
                RefreshUpdatesDisplay();
                foreach (DriverUpdate u in results) u.PropertyChanged += Update_PropertyChanged;
                UpdateUpdateRingCount();
                TxtUpdateRingIcon.Visibility        = Visibility.Collapsed;
                TxtUpdateRingCount.Visibility       = Visibility.Visible;
                UpdateHeaderCheckboxState();
                StopUpdateSpinner();
                BtnCheckUpdates.IsEnabled           = true;
                // Install buttons are enabled only when at least one row has a WUA update, a
                // server download URL or a driver-store package.
                bool installable = results.Any(u => u.WuaUpdate is not null || !string.IsNullOrEmpty(u.DownloadUrl) || u.IsDriverStorePackage);
                BtnUpdateSelected.IsEnabled         = installable;
                BtnUpdateAll.IsEnabled              = installable;

                int wuaCount    = results.Count(u => u.WuaUpdate    is not null);
                int serverCount = results.Count(u => !string.IsNullOrEmpty(u.DownloadUrl));

                // The message shows the server count only when there are no WUA results. Otherwise
                // it shows the WUA count, even when server updates exist too.
                string statusMsg = results.Count == 0
                    ? "All drivers are up-to-date."
                    : (serverCount > 0 && wuaCount == 0)
                        ? $"{serverCount} update(s) available from Driver Server."
                        : $"{wuaCount} update(s) available.";
                TxtUpdateStatus.Text  = statusMsg;

                SetUpdateUiState(results.Count == 0 ? "noUpdates" : "results");
                SaveScanCache();
                LoadScanCache();

                if (results.Count == 0)
                    Services.AuditLog.LogCheckUpdates("no updates found");
                else
                    Services.AuditLog.LogCheckUpdates($"{results.Count} update(s) found (wua {wuaCount}, server {serverCount})");
            });
        });
    }

    private void HeaderCheckAll_Changed(object sender, RoutedEventArgs e)
    {
        // An indeterminate (null) header state counts as unchecked. Rows that cannot be updated
        // are never touched.
        bool check = ((CheckBox)sender).IsChecked == true;
        foreach (DriverUpdate item in _driverUpdates.Where(u => u.CanUpdate))
            item.IsSelected = check;
    }

    private void BtnUpdateSelected_Click(object sender, RoutedEventArgs e)
    {
        List<DriverUpdate> selected = _driverUpdates.Where(u => u.IsSelected && u.CanUpdate).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("Please tick at least one driver to update.",
                "Driver Manager", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        RunInstall(selected);
    }

    private void BtnUpdateAll_Click(object sender, RoutedEventArgs e) =>
        RunInstall(_driverUpdates.Where(u => u.CanUpdate).ToList(), "Update All");

    private async void RunInstall(List<DriverUpdate> targets, string installMethod = "Update Selected")
    {
        // Not elevated: the install is abandoned and, if the user agrees, the app restarts
        // elevated. Nothing after this line runs without admin rights.
        if (!IsAdmin()) { if (ShowElevationDialog("Installing driver updates")) RestartAsAdmin(); return; }

        // Driver Server updates with no downloaded file yet: check the server NOW
        // (while we still have the UI thread) and resolve the latest version's
        // DownloadUrl before the background install task starts.
        List<string> needServerCheck = targets
            .Where(u => u.Source != UpdateSource.WindowsUpdate && string.IsNullOrEmpty(u.DownloadUrl) && !u.IsDriverStorePackage)
            .Select(u => u.DeviceName)
            .ToList();

        // This block runs on the UI thread across the await, so setting controls directly is valid
        // here.
        if (needServerCheck.Count > 0)
        {
            // Show a spinner, block the install until we know if an update exists
            BtnCheckUpdates.IsEnabled  = false;
            BtnUpdateSelected.IsEnabled = false;
            BtnUpdateAll.IsEnabled      = false;
            TxtLoadingTitle.Text = "Updating Drivers";
            SetUpdateUiState("loading");
            StartUpdateSpinner();
            TxtLoadingDetail.Text = "Checking Driver Server…";

            var infos = await DriverServerClient.GetUpdatesForDriversAsync(
                _driverServerUrl, needServerCheck);
            // ToDictionary throws if the server returns two entries whose names differ only in
            // case.
            var infoByName = infos.ToDictionary(
                s => s.DeviceName, StringComparer.OrdinalIgnoreCase);

            // The resolved server object replaces the target in the list. Per-row state from the
            // scan is copied onto it first, so selection, status and the before-version survive
            // the swap.
            for (int i = 0; i < targets.Count; i++)
            {
                if (infoByName.TryGetValue(targets[i].DeviceName, out DriverUpdate? resolved))
                {
                    resolved.IsSelected    = targets[i].IsSelected;
                    resolved.Status        = targets[i].Status;
                    resolved.StatusColor   = targets[i].StatusColor;
                    resolved.DriverDir     = targets[i].DriverDir;
                    resolved.VersionBefore = targets[i].VersionBefore;
                    resolved.DriverType    = targets[i].DriverType;
                    resolved.MissingFiles  = targets[i].MissingFiles;
                    resolved.DriverOwnedFiles = targets[i].DriverOwnedFiles;
                    resolved.DeviceInstanceId = targets[i].DeviceInstanceId;
                    targets[i] = resolved;
                }
            }

            // If no server target has a DownloadUrl AND there's no WUA target either, bail out
            List<DriverUpdate> stillMissing = targets
                .Where(u => u.Source != UpdateSource.WindowsUpdate && string.IsNullOrEmpty(u.DownloadUrl) && !u.IsDriverStorePackage)
                .ToList();
            // True when any target is a Windows Update row, already has a DownloadUrl or is a
            // driver-store package. The install goes ahead unless every server target is
            // unresolved and none is installable.
            bool hasInstallableTarget = targets.Any(u => u.Source == UpdateSource.WindowsUpdate || !string.IsNullOrEmpty(u.DownloadUrl) || u.IsDriverStorePackage);

            if (stillMissing.Count > 0 && !hasInstallableTarget)
            {
                StopUpdateSpinner();
                BtnCheckUpdates.IsEnabled   = true;
                BtnUpdateSelected.IsEnabled = true;
                BtnUpdateAll.IsEnabled      = true;
                SetUpdateUiState("results");
                MessageBox.Show(
                    "No Driver Server update found for:\n• " + string.Join("\n• ", stillMissing.Select(u => u.DeviceName)) +
                    "\n\nUpload the driver package to the server first.",
                    "Driver Manager", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }

        List<DriverUpdate> wuaTargets    = targets.Where(u => u.Source == UpdateSource.WindowsUpdate &&
                                                             u.WuaUpdate is not null).ToList();
        // WUA targets without a WuaUpdate object, and non-WUA targets whose source is not
        // DriverServer, fall into neither list and are not installed. Server targets include the
        // printer packages the driver store already holds.
        List<DriverUpdate> serverTargets = targets.Where(u => u.Source == UpdateSource.DriverServer).ToList();

        // Printers use a granular step (~100/total) reserved out of the 98% main bar.
        const double FixStepPct = 1.5;

        // total is the denominator for every progress figure below. When it is 0, the ring shows
        // "0/0".
        int total = wuaTargets.Count + serverTargets.Count;

        Dispatcher.Invoke(() =>
        {
            BtnCheckUpdates.IsEnabled   = false;
            BtnUpdateSelected.IsEnabled = false;
            BtnUpdateAll.IsEnabled      = false;
            TxtInstallStatus.Text        = $"Preparing {total} update(s)...";
            TxtLoadingDetail.Text        = $"Preparing {total} update(s)...";
            TxtLoadingTitle.Text         = "Updating Drivers";
            SetUpdateUiState("loading");
            StartUpdateSpinner();
            TxtUpdateRingIcon.Visibility  = Visibility.Collapsed;
            TxtUpdateRingCount.Visibility = Visibility.Visible;
            TxtUpdateRingCount.Text       = $"0/{total}";
        });

        // Settings are snapshotted on the UI thread before the background task starts, so a
        // settings change mid-install does not affect this run.
        string restoreMode = _restorePointMode;
        string serverUrlSnap = _driverServerUrl;

        System.Threading.Tasks.Task.Run(async () =>
        {
            List<string> successes = [];
            List<string> failures  = [];
            Dictionary<string, string> results = new(StringComparer.OrdinalIgnoreCase);

            int wuaDone    = 0;
            int serverDone = 0;
            int printerDone = 0;
            double wuaBase = 0;

            // Tick updates the outcome map and the ring for one finished item. A failure recorded
            // for a name stands; a later pass cannot turn it into a success. Counters are local to
            // this task, so ref access happens without locking.
            void Tick(ref int counter, string name, bool ok, string? err = null)
            {
                counter++;
                int count = counter;
                // Outcome values start with "Installed" on success. Later passes test that prefix,
                // so any other wording counts as a failure.
                if (!results.TryGetValue(name, out string? recorded) || recorded.StartsWith("Installed"))
                    results[name] = ok ? "Installed" : err ?? "failed";
                // Runs synchronously on the UI thread. When Tick is called from code already on
                // the UI thread, Invoke runs the delegate inline.
                Dispatcher.Invoke(() =>
                {
                    // With total = 0 this yields NaN or infinity. With total = 4 and 2 done: 2/4 ×
                    // (90 + 3) = 46.5%. At 10 or more items the scale is exactly 90.
                    double done = wuaDone + serverDone + printerDone;
                    // Printers no longer advance the bar granularly during install
                    // (the install itself freezes the UI for the whole pnputil/sc duration),
                    // but the end-of-install verification sweep below does bump it.
                    double pct = done / total * (90 + (total >= 10 ? 0 : total * 0.75));
                    // ↑ Driver-install progress caps near 90%; the printer steps after it
                    //   occupy the rest up to 100%.
                    SetUpdateProgress(pct);

                    // Ring: "✓ name" or "✗ name (reason)"
                    string mark = ok ? "✓ " : "✗ ";
                    string suffix = ok ? "" : $" — {err ?? "failed"}";
                    TxtUpdateRingCount.Text  = $"{count}/{total} · {mark}{name}{suffix}";
                    TxtUpdateRingIcon.Visibility  = Visibility.Collapsed;
                    TxtUpdateRingCount.Visibility = Visibility.Visible;
                });
            }

            // ── Disk space and restore point, once for the whole run ──────────
            if (!await PrepareInstallAsync(restoreMode, serverTargets))
            {
                // "No" at the low-disk question ends the run before anything is installed.
                Dispatcher.Invoke(() =>
                {
                    StopUpdateSpinner();
                    TxtInstallStatus.Text       = "";
                    BtnCheckUpdates.IsEnabled   = true;
                    BtnUpdateSelected.IsEnabled = true;
                    BtnUpdateAll.IsEnabled      = true;
                    SetUpdateUiState("results");
                    UpdateUpdateRingCount();
                });
                return;
            }

            // Every target's outcome and whether a restart is needed, for the one summary at the end.
            List<DriverUpdateResult> summary = [];
            bool reboot = false;

            // One Rollback → History entry for an install that RunInstallAsync does not record.
            void History(DriverUpdate u, string? err, string source) => UpdateHistoryService.AppendEntry(new UpdateHistoryEntry
            {
                DriverName    = u.DeviceName,
                VersionBefore = u.VersionBefore,
                VersionAfter  = err is null ? u.NewVersion : u.VersionBefore,
                DriverType    = source == "WindowsUpdate" ? source : u.DriverType,
                InstalledAt   = DateTime.Now,
                Source        = source,
                Success       = err is null,
                Error         = err,
                InstallMethod = installMethod,
            });

            // A printer package the driver store already holds, installed by driver name.
            async Task StoreInstallAsync(DriverUpdate u, IProgress<int> status, DriverServerDialog dialog)
            {
                string? err = await DriverServerClient.InstallPrinterDriverFromStoreAsync(
                    u, status, new Progress<int>(pct => dialog.SizeText = pct >= 0 ? $"{pct}% complete" : ""), dialog);
                Tick(ref printerDone, u.DeviceName, err is null, err);
                History(u, err, "DriverStore");
            }

            // Driver Server packages go through RunInstallAsync (backup, install, version
            // read-back, history, attempt report); driver-store packages are installed by name.
            async Task InstallPackagesAsync(List<DriverUpdate> rows)
            {
                var (done, needsReboot) = await RunInstallAsync(rows.Where(u => !u.IsDriverStorePackage).ToList(), [], installMethod);
                reboot |= needsReboot;
                summary.AddRange(done);
                foreach (DriverUpdateResult r in done)
                    Tick(ref serverDone, r.DriverName, r.Success, r.Error);
                List<DriverUpdate> store = rows.Where(u => u.IsDriverStorePackage).ToList();
                if (store.Count == 0) return;
                await Dispatcher.Invoke(async () =>
                {
                    DriverServerDialog dialog = new() { Owner = this };
                    dialog.Show();
                    foreach (DriverUpdate u in store)
                        await StoreInstallAsync(u, IncrementalStatus, dialog);
                    dialog.Close();
                });
            }

            // Count printers that actually hit an error (union of both sources).
            List<DriverUpdate> printerTargets = targets
                .Where(u => u.DriverType == "Printer" &&
                       (u.Status?.StartsWith("Corrupted") == true ||
                        u.Status?.StartsWith("Printer Offline") == true))
                .ToList();

            // ── Driver Server and driver-store packages; flagged printers wait for Phase A ──
            await InstallPackagesAsync(serverTargets.Where(u => !printerTargets.Contains(u)).ToList());

            // ── WUA driver updates ────────────────────────────────────────────
            List<DriverUpdate> wuaUpdates = wuaTargets.Where(u => u.WuaUpdate is not null).ToList();
            // These lists are drawn from wuaTargets, which already required a non-null WuaUpdate,
            // so httpUpdates is always empty here.
            List<DriverUpdate> httpUpdates = wuaTargets.Where(u => u.WuaUpdate is null && !string.IsNullOrEmpty(u.DownloadUrl)).ToList();

            if (wuaUpdates.Count > 0 || httpUpdates.Count > 0)
            {
                // 2% step per installable driver → brief buffer at 98→100 for the summary.
                wuaBase = wuaUpdates.Count * 2.0;
                Dispatcher.Invoke(() =>
                {
                    TxtInstallStatus.Text = $"Installing {wuaUpdates.Count + httpUpdates.Count} driver update(s)...";
                    TxtLoadingDetail.Text = $"Installing {wuaUpdates.Count + httpUpdates.Count} driver update(s)...";
                    SetUpdateProgress(0);
                });

                Progress<int> wuaProgress = new(pct =>
                    Dispatcher.Invoke(() =>
                    {
                        // A WUA percentage of 0–100 maps to 0 to wuaBase × 100/98. With wuaBase =
                        // 6, a value of 50 shows about 3.06%.
                        double scaled = wuaBase / 98 * pct;
                        SetUpdateProgress(scaled);
                        // Surface granular progress inside the ring icon area too
                        string phaseLabel = pct < 35  ? "Scanning…"
                                         : pct < 55  ? "Downloading…"
                                         : pct < 60  ? "Downloaded…"
                                         : pct < 95  ? "Installing…"
                                         :              "Finishing…";
                        TxtUpdateRingCount.Text = $"{wuaDone}/{total} · {phaseLabel}";
                    }));

                if (wuaUpdates.Count > 0)
                {
                    // Results are keyed by device name. A device with no entry, or an empty error,
                    // counts as installed.
                    var wuaResults = await Program.InstallViaWUAWithResultsAsync(
                        wuaUpdates, IncrementalStatus, wuaProgress);

                    reboot |= Program.RebootRequired;

                    // Per-driver outcome
                    foreach (DriverUpdate u in wuaUpdates)
                    {
                        wuaResults.TryGetValue(u.DeviceName, out string? err);
                        Tick(ref wuaDone, u.DeviceName, string.IsNullOrEmpty(err), err);
                        History(u, string.IsNullOrEmpty(err) ? null : err, "WindowsUpdate");
                        if (string.IsNullOrEmpty(err)) _wuaInstalledThisSession.Add(u.DeviceName);
                    }

                    // Fold in driver package updates from HTTP, or make any Windows
                    // Update-missed ones searchable via pnputil.
                    if (httpUpdates.Count > 0 || wuaUpdates.Count == 0)
                    {
                        // The lambda is async, so Invoke returns its Task, and the outer await
                        // waits for the whole dialog loop on the UI thread.
                        await Dispatcher.Invoke(async () =>
                        {
                            DriverServerDialog installProgress = new();
                            installProgress.Owner = this;
                            installProgress.Show();
                            installProgress.Status = $"Preparing...";

                            int current = 0;
                            List<DriverUpdate> httpList = httpUpdates;
                            // Under this branch wuaUpdates.Count is greater than 0, so this
                            // fallback never applies here.
                            if (wuaUpdates.Count == 0) // If no WUA updates at all, include all in install list
                                httpList = wuaTargets;
                            
                            foreach (DriverUpdate c in httpList)
                            {
                                current++;
                                installProgress.Status   = $"Downloading: {c.DeviceName}";
                                installProgress.Progress = $"{current} / {httpList.Count} driver(s)...";
                                installProgress.UpdateLayout();

                                await DriverServerClient.DownloadAndInstallAsync(
                                    c, IncrementalStatus, new Progress<int>(pct =>
                                    {
                                        installProgress.SizeText  = pct >= 0 ? $"{pct}% complete" : "";
                                        installProgress.UpdateLayout();
                                    }),
                                    installProgress);
                            }
                            installProgress.Close();
                        });
                    }
                }
                else
                {
                    // No WUA updates available — process all as HTTP Driver Server updates
                    await Dispatcher.Invoke(async () =>
                    {
                        DriverServerDialog installProgress = new();
                        installProgress.Owner = this;
                        installProgress.Show();
                        installProgress.Status = $"Preparing...";

                        int current = 0;
                        List<DriverUpdate> httpList = wuaTargets;
                        
                        foreach (DriverUpdate c in httpList)
                        {
                            current++;
                            installProgress.Status   = $"Downloading: {c.DeviceName}";
                            installProgress.Progress = $"{current} / {httpList.Count} driver(s)...";
                            installProgress.UpdateLayout();

                            bool ok = await DriverServerClient.DownloadAndInstallWithStatusAsync(
                                c, IncrementalStatus, new Progress<int>(pct =>
                                {
                                    installProgress.SizeText  = pct >= 0 ? $"{pct}% complete" : "";
                                    installProgress.UpdateLayout();
                                }),
                                installProgress);
                            Tick(ref wuaDone, c.DeviceName, ok);
                        }
                        installProgress.Close();
                    });
                }

                // Snaps the bar to the end of the WUA band once every item has finished, whatever
                // the last progress report was.
                Dispatcher.Invoke(() => SetUpdateProgress(wuaBase));
            }

            // Driver progress caps at 90% so /printerfix and the post-install verification
            // sweep can safely run to 100% — /printerfix now runs FIRST, before the driver
            // installs, so a .ppd copied next to a freshly-restarted spooler can't be
            // regenerated/wiped out from under the new driver package.
            double driverPhaseEnd    = 90;
            // With driverPhaseEnd = 90, printers own the final 10 percentage points.
            double printerBandWidth  = 100 - driverPhaseEnd;

            HashSet<string> healedNames = [];

            // The printers-only sweep runs when nothing is flagged. Note that a leftover "else if"
            // would always be true.
            if (printerTargets.Count == 0)
            {
                // Nothing flagged — still run one unconditional sweep. A printer queue or
                // port silently dropped by a driver removal does NOT surface as a
                // Win32_Printer.DriverName device error, so the flag-driven path above
                // misses exactly this failure.
                Dispatcher.Invoke(() =>
                {
                    TxtInstallStatus.Text             = "No driver issues detected — checking printers…";
                    TxtLoadingDetail.Text             = "Checking printer driver links…";
                    TxtUpdateRingIcon.Visibility      = Visibility.Collapsed;
                    TxtUpdateRingCount.Visibility     = Visibility.Visible;
                    TxtUpdateRingCount.Text           = "No printer driver issues";
                    SetUpdateProgress(driverPhaseEnd);
                });
                // FixPrintersSilentlyAsync returns one entry per printer it touched. An empty
                // error means success.
                List<(string name, string? err)> preFix = await FixPrintersSilentlyAsync();
                DriverBackupService.FixDownPrinterQueues(suppressRetry: false);
                // Re-run the driver↔printer link repair once the sweep (and the queue
                // restart above) may have changed the printer store.
                DriverBackupService.AutoBindPrintersToDrivers();

                // Called from inside Invoke, so each Tick's nested Dispatcher.Invoke runs inline
                // on the UI thread.
                Dispatcher.Invoke(() =>
                {
                    foreach ((string name, string? err) in preFix)
                    {
                        bool ok = string.IsNullOrEmpty(err);
                        Tick(ref printerDone, name, ok, err);
                    }
                });
            }
            else if (printerTargets.Count > 0)
            {
                Dispatcher.Invoke(() =>
                {
                    int n = printerTargets.Count;
                    TxtInstallStatus.Text         = $"Fixing {n} printer{(n > 1 ? "s" : "")}…";
                    TxtLoadingDetail.Text         = $"Fixing {n} printer{(n > 1 ? "s" : "")}…";
                    TxtUpdateRingIcon.Visibility  = Visibility.Collapsed;
                    TxtUpdateRingCount.Visibility = Visibility.Visible;
                    TxtUpdateRingCount.Text       = $"90/100 · fixing printers";
                    SetUpdateProgress(driverPhaseEnd);
                });

                // Snapshot of flagged printer names — /printerfix runs printui /dl /n <name>
                // against each one and won't regenerate its .ppd from a driver we haven't
                // installed yet (the driver copy lands it later in this same batch).
                foreach (DriverUpdate f in printerTargets)
                    if (!string.IsNullOrWhiteSpace(f.DeviceName)) healedNames.Add(f.DeviceName);

                // ── Phase A: /printerfix BEFORE the driver install ────────────────────────
                // printui /dl /n <printer> reads the existing .ppd from disk and re-parses
                // it — it never regenerates from the currently-installed driver. And a
                // printserverprintqueueinstance restart can clear/rewrite %SystemRoot%\
                // System32\spool\drivers files for every driver generation it knows about,
                // INCLUDING one not yet installed at that moment (which is exactly why the
                // sweep ran after the install before this change). Healing first means:
                // driver package copies next → driver store knows the new generation →
                // THEN the single PrintQueueInstanceManager restart at the end of
                // /printerfix loads a genuinely new, complete ppd+cpi+gpd fileset rather
                // than risking wiping that out afterward.
                Dispatcher.Invoke(() =>
                {
                    TxtInstallStatus.Text         = "Healing printers before driver update…";
                    TxtLoadingDetail.Text         = "Healing printers before driver update…";
                    TxtUpdateRingCount.Text       = "90/100 · healing printers first";
                    SetUpdateProgress(driverPhaseEnd);
                });
                DriverBackupService.HealPrinterQueues(healedNames);
                DriverBackupService.AutoBindPrintersToDrivers();

                // Brief pause so the Win32_PnPEntity cache catches up before the install
                // sweep's verification reads — if it rebinds a stale entry over a successful
                // heal, the recheck loop below compensates.
                System.Threading.Thread.Sleep(5000);

                // ── Phase B: driver installs (freezes the UI via blocking p/invoke) ───────
                // Flagged printers with a server or driver-store package are installed here, once.
                await InstallPackagesAsync(serverTargets.Where(printerTargets.Contains).ToList());

                double driverStepSize = wuaUpdates.Count > 0 || httpUpdates.Count > 0
                    ? (int)Math.Ceiling((Program.WuaWithResults.Count +
                                        (httpUpdates.Count > 0 ? httpUpdates.Count : 0)) * 2.0)
                    : total * FixStepPct;

                // The cap keeps the printer band start below 89, whatever the step size.
                double fixBase = Math.Min(driverPhaseEnd - 1, driverStepSize);

                Progress<int> streamProgress = new(pct =>
                    Dispatcher.Invoke(() =>
                    {
                        // A value of 0–100 maps onto fixBase … fixBase + 8.16. For example,
                        // fixBase 6 at 50 gives 10.08%.
                        double scaled = fixBase + (printerBandWidth - 2) / 98 * pct;
                        SetUpdateProgress(scaled);
                        TxtUpdateRingCount.Text = $"{fixBase}/{scaled:F0} · installing driver…";
                    }));
                
                // This count includes WuaWithResults, a static on Program, so it can include items
                // from outside this batch.
                int driversToInstall = wuaUpdates.Count > 0 || httpUpdates.Count > 0
                    ? Program.WuaWithResults.Count + (httpUpdates.Count > 0 ? httpUpdates.Count : 0)
                    : total;
                
                if (driversToInstall > 0)
                {
                    await Dispatcher.Invoke(async () =>
                    {
                        // driversToInstall — count of updates flagged with driver errors (printers + system devices)
                        DriverServerDialog installProgress = new();
                        installProgress.Owner = this;
                        installProgress.Show();
                        installProgress.Status = $"Preparing {driversToInstall} driver update(s)…";

                        if (wuaUpdates.Count > 0 || httpUpdates.Count > 0)
                        {
                            // WUA or HTTP updates available; rows Windows Update installed above are skipped
                            foreach (DriverUpdate c in wuaUpdates.Where(u => !_wuaInstalledThisSession.Contains(u.DeviceName)))
                            {
                                installProgress.Status   = $"Downloading: {c.DeviceName}";
                                installProgress.Progress = $"{wuaDone + 1} / {driversToInstall} driver(s)…";
                                installProgress.UpdateLayout();

                                await DriverServerClient.DownloadAndInstallAsync(
                                    c, streamProgress, new Progress<int>(pct =>
                                    {
                                        installProgress.SizeText  = pct >= 0 ? $"{pct}% complete" : "";
                                        installProgress.UpdateLayout();
                                    }),
                                    installProgress);
                            }
                            foreach (DriverUpdate c in httpUpdates)
                            {
                                installProgress.Status   = $"Downloading: {c.DeviceName}";
                                installProgress.Progress = $"{wuaDone + 1} / {driversToInstall} driver(s)…";
                                installProgress.UpdateLayout();

                                await DriverServerClient.DownloadAndInstallAsync(
                                    c, streamProgress, new Progress<int>(pct =>
                                    {
                                        installProgress.SizeText  = pct >= 0 ? $"{pct}% complete" : "";
                                        installProgress.UpdateLayout();
                                    }),
                                    installProgress);
                            }
                        }
                        else if (printerTargets.Count > 0)
                        {
                            // No WUA or HTTP updates — try to find and install printer drivers from
                            // driver store (those with a package were installed above)
                            foreach (DriverUpdate u in printerTargets.Where(p => !serverTargets.Contains(p)))
                            {
                                installProgress.Status   = $"Searching driver store for: {u.DeviceName}";
                                installProgress.Progress = $"{wuaDone + 1} / {driversToInstall} driver(s)…";
                                installProgress.UpdateLayout();

                                await StoreInstallAsync(u, streamProgress, installProgress);
                            }
                        }

                        installProgress.Close();
                    });
                }

                // The bar ends at fixBase + 10, not 100, before the verify step sets it to 95.
                Dispatcher.Invoke(() => SetUpdateProgress(fixBase + printerBandWidth));

                // ── Phase C: late re-link + verify the healed printers ────────────────────
                // Phase A healed against the OLD driver set, and the sweep above rebound
                // queues from a Win32_Printer cache that can lag the spooler restart — so a
                // just-healed printer may now point at a stale/wrong DriverName. Neither
                // anything flagged before this batch nor the end-of-batch verification
                // reliably reads the *fresh* store state, hence this dedicated recheck:
                // re-link + settle until each healed queue actually reports online with its
                // matching driver (or we give up and /printerverify flags it).
                Dispatcher.Invoke(() =>
                {
                    TxtInstallStatus.Text         = "Verifying printers…";
                    TxtLoadingDetail.Text         = "Verifying printers…";
                    TxtUpdateRingCount.Text       = "95/100 · verifying printers";
                    SetUpdateProgress(95);
                });
                // Re-links and verifies only the healed set captured before the installs. Printers
                // outside that set are left alone.
                DriverBackupService.VerifyAndHealPrinters(healedNames);

                // Every flagged printer is ticked as a success without checking its result; a
                // failure its install recorded stands (see Tick). Real health is re-read from the
                // printer store below.
                foreach (DriverUpdate u in printerTargets)
                    Tick(ref printerDone, u.DeviceName, true);
            }

            // Verification re-query — clears stale status flags for drivers that ARE
            // healthy now (e.g. a "Driver Integrity" row the /printerfix sweeps just
            // repaired, or a reinstall served off fallback source that brought it
            // back). Every other case within this window is by design a Corrupted
            // report remaining after an UPDATE, so it now submits DriverIssue records.
            Dispatcher.Invoke(() =>
            {
                TxtUpdateRingCount.Text = "99/100 · verifying";
                SetUpdateProgress(99);
            });

            // Runs on another pool thread and is awaited.
            var scanResults = await System.Threading.Tasks.Task.Run(() =>
                Program.VerifyInstalledDrivers(targets));

            // Human-readable target name per device, for the summary
            Dictionary<string, DriverUpdate> targetByName = new(
                targets.DistinctBy(t => t.DeviceName, StringComparer.OrdinalIgnoreCase)
                    .Select(t => new KeyValuePair<string, DriverUpdate>(t.DeviceName, t)),
                StringComparer.OrdinalIgnoreCase);

            // Every successfully-installed report gets a DriverIssue submission after
            // this install batch — whatever flag remains now means the device's existing
            // driver is still unhealthy. Re-read the actual flags fresh from disk.
            Dictionary<string, DriverInfo> afterFlagsByName = Program.FindDrivers().ToDictionary(
                d => d.DeviceName,
                d => d,
                StringComparer.OrdinalIgnoreCase);
            // results holds one entry per ticked name. Any value not starting with "Installed" is
            // a failure, including "failed" and error text.
            foreach (KeyValuePair<string, string> kv in results)
            {
                if (!kv.Value.StartsWith("Installed"))
                {
                    failures.Add(kv.Key);
                    continue;
                }
                // "Install Complete" over WinRM means the job was handed to the target
                // machine — it doesn't guarantee the pnputil run found the package or
                // that the device bound it. Surface it so an "installed" driver that
                // never actually replaced the file isn't reported as success.
                if (kv.Value.Contains("(remote)", StringComparison.OrdinalIgnoreCase))
                {
                    string target  = targetByName.TryGetValue(kv.Key, out DriverUpdate? ru)
                        ? ru.DisplayName
                        : "";
                    string kind    = target.Trim().Equals("Microsoft Update Catalog", StringComparison.OrdinalIgnoreCase)
                        ? "Microsoft Update Catalog"
                        : "Driver Server";
                    string suffix  = string.IsNullOrWhiteSpace(target) ? "" : $" (from {kind})";
                    successes.Add($"{kv.Key}{suffix}");
                }
                else
                {
                    successes.Add(kv.Key);
                }
            }
            // Let the Windows Update progress state return to idle
            Program.ClearWuaProgressState();

            // Record the outcome of every install attempt so the Driver Server can see which
            // devices can't self-update (so flag one out) instead of it being implied by silence.
            // RunInstallAsync already reported the server packages it installed.
            List<DriverUpdate> otherOutcomes = targets
                .Where(t => results.ContainsKey(t.DeviceName) && (t.Source != UpdateSource.DriverServer || t.IsDriverStorePackage))
                .ToList();
            await ReportUpdateAttemptsAsync(otherOutcomes, results);

            // ── Printers: three consecutive all-clear verifies 1s apart before done ──
            // A single verify can pass and still flicker offline moments later
            // (binding lag); require the queues to stay green across three
            // consecutive verifies, and if not, log why.
            Dispatcher.Invoke(() =>
            {
                TxtLoadingDetail.Text   = "Confirming printers…";
                TxtUpdateRingCount.Text = "99/100 · confirming printers";
                SetUpdateProgress(99);
            });

            // Runs the stability check off the current thread. It returns the unresolved names and
            // a reason the heal was blocked.
            DriverBackupService.PrinterHealAssessment healScan =
                await System.Threading.Tasks.Task.Run(() => VerifyPrintersStable(healedNames));

            // Live-filter healAssessment: only to keep the summary/log self-consistent
            // when the recheck cleared a flag after the Tick() calls above already ran.
            DriverBackupService.PrinterHealAssessment healAssessment = healScan with
            {
                Unresolved = healScan.Unresolved.Where(name =>
                    targetByName.Values.Any(t =>
                        t.DriverType == "Printer" &&
                        t.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase))).ToList(),
            };
            // An empty set together with a non-empty healed set clears the stored heal note.
            HashSet<string> unhealedNames = healAssessment.Unresolved.ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (unhealedNames.Count > 0)
            {
                App.Log($"[Printer] Post-update queue re-check — {string.Join(", ", unhealedNames)}");
            }
            else if (healedNames.Count > 0)
            {
                // Entire healed set verified online after the install — no epilogue needed;
                // this clears the "retried after driver install" note on the audit Health page.
                DriverBackupService.ClearHealNote();
            }

            // Driver Server reports describe this machine's update attempt outcome
            // — one entry per successful install in this batch, each carrying a
            // DriverIssue note that clears on a later Healthy report.
            HashSet<string> serverReportedHealthy =
                await DriverServerClient.GetHealthyDriversAsync(serverUrlSnap);
            System.Text.Json.Nodes.JsonArray issueFlags = new();
            // Fetched once per batch instead of once per device.
            string machineFqdn = System.Net.Dns.GetHostEntry("").HostName;
            string machineUser = System.Environment.UserName;
            foreach (KeyValuePair<string, string> kv in results)
            {
                // Only successful installs are checked. Failures were already reported as attempt
                // results.
                if (!kv.Value.StartsWith("Installed")) continue;
                string devName = kv.Key;
                if (!targetByName.TryGetValue(devName, out DriverUpdate? target)
                    || string.IsNullOrWhiteSpace(target.DeviceInstanceId))
                    continue;

                // A device is flagged only when it still has a non-healthy status, is a System
                // Device, and has owned or missing files to point at. All other devices are
                // skipped.
                if (!afterFlagsByName.TryGetValue(devName, out DriverInfo? after)
                    || after.Status == "OK"
                    || after.Status == "Online"
                    || after.Status == "Offline"
                    || !after.Category.StartsWith("System Device")
                    || (after.DriverOwnedFiles.Length == 0 && after.MissingFiles.Length == 0))
                    continue;

                // If the server already lists the instance as healthy, no flag is built. So the
                // null branch in InstanceKeys below never triggers.
                if (serverReportedHealthy.Contains(target.DeviceInstanceId))
                {
                    App.Log($"[DriverIssue] Suppressed late re-add of '{devName}' — server already healthy.");
                    continue;
                }

                const string note = "DriverIssue:Driver not Working after Update";
                string       instanceId = target.DeviceInstanceId;

                issueFlags.Add(new System.Text.Json.Nodes.JsonObject
                {
                    ["FQDN"]         = machineFqdn,
                    ["UserName"]     = machineUser,
                    ["DeviceInstanceId"] = instanceId,
                    ["DriverName"]   = devName,
                    ["InstanceKeys"] = serverReportedHealthy.Contains(instanceId)
                                           ? System.Text.Json.Nodes.JsonValue.Create(null as string)
                                           : System.Text.Json.Nodes.JsonValue.Create(note),
                });
            }

            // Refresh the corrupted state on disk so the GUI reflects it — and clock a
            // printer-state change since the scan above, so widget consumers (DriverHealth)
            // re-read the filesystem instead of serving their 30s-cached scan.
            DriverBackupService.ScanCorruptedDriverFiles();
            // Must follow the disk scan so that consumers re-reading after the signal see fresh
            // files.
            DriverHealthSignal.SignalDriverChange();

            // Re-read the REAL printer queue state from the Win32_Printer store —
            // never reconstruct it from name-matching arithmetic (a pre-existing
            // offline printer that was never in this batch would otherwise be
            // mislabelled "fixed").
            List<string>    stillBroken       = DriverBackupService.GetBrokenPrinters();
            // Comparison is case-insensitive, matching the store's names. A healed printer counts
            // as online only when it is absent from the broken list.
            HashSet<string> healedOnline      = healedNames
                .Where(n => !stillBroken.Contains(n, StringComparer.OrdinalIgnoreCase))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Any printer in the install batch whose queue is still down made a
            // PRINTER_DRIVER_ERROR even though its driver package copied cleanly.
            string?         stmt;
            string?         audit;
            // Printers that reported an install success but whose queue is still listed as broken.
            List<DriverUpdate> driverOnlyFailures = targets
                .Where(u => u.DriverType == "Printer" && results.ContainsKey(u.DeviceName) &&
                            results[u.DeviceName].StartsWith("Installed"))
                .Where(u => stillBroken.Contains(u.DeviceName, StringComparer.OrdinalIgnoreCase))
                .ToList();

            List<DriverUpdate> allPrinterTargets = targets.Where(u => u.DriverType == "Printer").ToList();
            if (healedNames.Count > 0 || driverOnlyFailures.Count > 0 || unhealedNames.Count > 0)
            {
                // All healed means every printer target in the batch is back online and nothing
                // remains unresolved or driver-only.
                bool allHealed    = healedOnline.Count == allPrinterTargets.Count && driverOnlyFailures.Count == 0 && unhealedNames.Count == 0;
                bool bindFailure  = healAssessment.Reason == HealBlockReason.AclDenied ||
                                    healAssessment.Reason == HealBlockReason.BindLag;

                List<string> parts = [];
                if (healedOnline.Count    > 0) parts.Add($"{healedOnline.Count} healed by /printerfix — online");
                if (driverOnlyFailures.Count > 0) parts.Add($"{driverOnlyFailures.Count} driver-only (healing unavailable this run — retried after install)");
                if (unhealedNames.Count   > 0) parts.Add(!bindFailure
                        ? $"{unhealedNames.Count} flagged — list entry/port missing, /printerverify to link"
                        : $"{unhealedNames.Count} flagged — driver only, rebind exhausted, see log ({healAssessment.Reason})");

                // The summary statement depends on the three counts, the method and whether
                // binding failed.
                stmt  = CompletionStmtForCounts(healedOnline.Count, driverOnlyFailures.Count, unhealedNames.Count, installMethod, bindFailure);

                string verb = installMethod switch
                {
                    "Check Printers" => "Check Printers",
                    "Update Selected" => "Selected driver updated",
                    _ => "All drivers updated",
                };
                // Audit text is written only when something was healed. Otherwise audit stays null
                // and nothing is logged.
                audit = healedNames.Count > 0
                    ? $"{verb}: {parts.Count} device(s) (heal: {string.Join("; ", parts)})"
                    : null;
            }
            else
            {
                List<DriverUpdate> driverTargets = targets.Where(u => u.DriverType != "Printer").ToList();

                // Switch arms are evaluated in order, so an "Update Selected" run whose one target
                // is a printer gets the first message.
                stmt = installMethod switch
                {
                    "Check Printers" => "No printer driver issues found",
                    "Update Selected" when driverTargets.Count == 0 && allPrinterTargets.Count == 1 => "Only your Printer needs healing driver",
                    "Update Selected" when printerTargets.Count == 0 => "Driver healing complete",
                    "Update Selected" when driverTargets.Count == 0 => "Printer driver healing complete",
                    _ when printerTargets.Count == 0 => "Driver healing complete",
                    _ => "Driver & Printer healing complete",
                };

                audit = printerTargets.Count > 0
                    ? $"Check Printers verified {printerTargets.Count} printer(s) live"
                    : null;
            }

            List<string> unhealedNamesList = unhealedNames.ToList();
            if (!string.IsNullOrWhiteSpace(audit))
                Services.AuditLog.LogUpdateDrivers(audit, targets.Count);

            List<CorruptedDriverReport> lateReconcileTargets = targets
                .Where(u => u.Source == UpdateSource.DriverServer)
                .Select(u => new CorruptedDriverReport
                {
                    DriverName       = u.DeviceName,
                    DriverType       = u.DriverType,
                    DeviceInstanceId = u.DeviceInstanceId,
                })
                .ToList();

            Dispatcher.Invoke(() =>
            {
                // Every row gets an interim "Updating…" label. The real version appears only after
                // a later check.
                foreach (DriverUpdate t in targets)
                    t.VersionAfter = $"Updating… (was {t.VersionBefore})";

                SetUpdateUiState("complete");
                UpdatesGrid.UpdateLayout();
                _ = TypeStatus(TxtInstallStatus, stmt);

                BtnCheckUpdates.IsEnabled           = true;
                // Selected is re-enabled only when some row is still ticked. Update All is enabled
                // for any row that has an update.
                BtnUpdateSelected.IsEnabled         = _driverUpdates.Any(u => u.IsSelected);
                BtnUpdateAll.IsEnabled              = _driverUpdates.Any(u => !u.IsNoUpdateFound);
                StopUpdateSpinner();

                RefreshUpdatesDisplay();

                int fixed_ = failures.Count(healedOnline.Contains);

                // Suppress the warning dialog when every failure is a printer healed online since
                // (fixed = failures.Count); surface it only when a printer or driver truly failed.
                if (failures.Count > 0 && fixed_ < failures.Count)
                {
                    int actualFailures = failures.Count - fixed_;
                    new ConfirmDialog(this, "Driver Manager",
                        $"Updated {successes.Count} driver(s).\n\n" +
                        $"{actualFailures} driver{(actualFailures > 1 ? "s" : "")} failed to install.",
                        "OK", null, ConfirmDialogKind.Warning).ShowDialog();
                }
            });

            // Integrity re-check: the precise service binary is accepted as fixed by the
            // SERVER's newest report, not this machine's deployment history.
            string appHash = LicenseService.GetAppHash("DriverManager|Company|v1");
            Dictionary<string, string> integrityReplacements = [];
            string integrityFqdn = System.Net.Dns.GetHostEntry("").HostName;
            string integrityUser = System.Environment.UserName;
            foreach (DriverUpdate t in targets)
            {
                // Only successful installs that have a device instance ID are reported healthy
                // here; their attempt report was sent above.
                if (!results.TryGetValue(t.DeviceName, out string status) ||
                    !status.StartsWith("Installed", StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(t.DeviceInstanceId))
                    continue;

                // The target version is reported: the row's VersionAfter holds the interim
                // "Updating…" text set above.
                var heal = await DriverServerClient.ReportHealthyDriversAsync(
                    serverUrlSnap,
                    appHash,
                    [new HealthyDriverReport
                    {
                        DeviceInstanceId = t.DeviceInstanceId,
                        DriverName       = t.DeviceName,
                        DriverVersion    = t.NewVersion,
                    }]);

                if (!heal.Clean)
                    App.Log($"[DriverIntegrity] Post-install healthy report not sent — {t.DeviceName}");

                // If the server returns a variant other than "Healthy", that variant is recorded
                // per instance and applied to the matching issue flag below.
                var reconcile = await DriverServerClient.ReconcileHealedDriversAsync(serverUrlSnap, t.DeviceInstanceId);
                if (!reconcile.Clean)
                    App.Log($"[DriverIssue] Reconcile failed for {t.DeviceName} — server may keep a stale DriverIssue flag.");

                if (!string.IsNullOrWhiteSpace(reconcile.HealthyVersion) && !reconcile.HealthyVersion.Equals("Healthy", StringComparison.OrdinalIgnoreCase))
                    integrityReplacements[t.DeviceInstanceId] = reconcile.HealthyVersion;
            }
            // Swap only what the server answered with — device→filename. Each
            // integrity device carries its own precise variant; never fan one
            // token out across the whole flag set (wrong paths → Try Fix fail).
            foreach (System.Text.Json.Nodes.JsonObject flag in issueFlags)
            {
                // The flag's device instance ID picks the variant that replaces its note.
                string? inst = flag["DeviceInstanceId"]?.ToString();
                if (inst is null)
                    continue;
                if (integrityReplacements.TryGetValue(inst, out string? replacement))
                    flag["InstanceKeys"] = System.Text.Json.Nodes.JsonValue.Create(replacement);
            }
            // Reconciles only DriverServer targets under the DriverIssue type, letting the server
            // drop issue entries for devices not in this list.
            await ReconcileCorruptedDriversAsync(lateReconcileTargets, "DriverIssue");

            if (issueFlags.Count > 0)
                await DriverServerClient.ReportIssueFlagsAsync(serverUrlSnap, appHash, issueFlags);

            // The run's one summary: RunInstallAsync's server rows, then every other target's outcome.
            foreach (DriverUpdate t in otherOutcomes)
            {
                bool ok = results[t.DeviceName].StartsWith("Installed");
                summary.Add(new DriverUpdateResult(t.DeviceName, t.VersionBefore, t.NewVersion,
                    wuaTargets.Contains(t) ? "Windows Update" : "Driver Server", ok, ok ? null : results[t.DeviceName]));
            }

            Dispatcher.Invoke(() =>
            {
                StatusWindow.ShowStatus(this, stmt);
                // After 10 seconds the status reverts to "Ready", but only if the text still shows
                // this run's statement. A null statement is never cleared.
                _ = System.Threading.Tasks.Task.Delay(10_000).ContinueWith(_ =>
                {
                    if (stmt is null)
                        return;
                    Dispatcher.Invoke(() =>
                    {
                        // Don't clear if user has moved to a new (persistent) status
                        if (TxtInstallStatus.Text == stmt)
                            TxtInstallStatus.Text = "Ready";
                    });
                });
                ShowInstallSummary(summary, summary.Any(r => r.Success), reboot);
            });
        });
    }

    private List<DriverUpdate> GetProblematicUpdates()
    {
        // Every non-OK driver becomes a candidate. The printer type is inferred solely from an
        // exact "Corrupted" status, since this list does not carry DeviceClass.
        return _allDrivers
            .Where(d => d.Status != "OK")
            .Select(d => new DriverUpdate
            {
                IsSelected      = false,
                DeviceName      = d.DeviceName,
                Publisher       = d.Manufacturer,
                NewVersion      = "",
                SizeDisplay     = "",
                Status          = d.Status,
                StatusColor     = d.StatusColor,
                DriverDir       = d.DriverDir,
                VersionBefore   = d.DriverVersion,
                DriverType      = d.Status == "Corrupted" ? "Printer" : "NonPrinter",
                MissingFiles    = d.MissingFiles,
                DriverOwnedFiles= d.DriverOwnedFiles,
                DeviceInstanceId= d.DeviceInstanceId,
                WuaUpdate       = null,
            })
            .ToList();
    }

    private System.ComponentModel.ICollectionView SetupUpdatesView()
    {
        ICollectionView view = CollectionViewSource.GetDefaultView(_driverUpdates);
        // DeferRefresh batches the sort, group and filter changes into one refresh. The default
        // view is shared, so this resets any earlier configuration on the same collection.
        using (view.DeferRefresh())
        {
            view.SortDescriptions.Clear();
            view.GroupDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription(
                nameof(DriverUpdate.CategorySortKey), ListSortDirection.Ascending));
            view.GroupDescriptions.Add(new PropertyGroupDescription(
                nameof(DriverUpdate.UpdateCategory)));
            view.Filter = DriverSearchFilter;
        }
        return view;
    }

    private bool DriverSearchFilter(object obj)
    {
        // A blank term shows every row.
        if (string.IsNullOrWhiteSpace(_driverSearchTerm))
            return true;

        if (obj is not DriverUpdate item)
            return false;

        string t = _driverSearchTerm.Trim();
        // An empty search term would have returned earlier. The fields searched are assumed to be
        // non-null, because Contains on a null string throws.
        return item.DeviceName.Contains(t, StringComparison.OrdinalIgnoreCase) ||
               item.Publisher.Contains(t, StringComparison.OrdinalIgnoreCase) ||
               item.VersionBefore.Contains(t, StringComparison.OrdinalIgnoreCase) ||
               item.NewVersion.Contains(t, StringComparison.OrdinalIgnoreCase) ||
               item.UpdateCategory.Contains(t, StringComparison.OrdinalIgnoreCase);
    }

    private void TxtDriverSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        _driverSearchTerm = TxtDriverSearch.Text;
        BtnClearSearch.Visibility = string.IsNullOrEmpty(_driverSearchTerm)
            ? Visibility.Collapsed
            : Visibility.Visible;
        // The page and the pager are worked out again from the rows that match the new term.
        RefreshUpdatesDisplay();
    }

    private void BtnClearSearch_Click(object sender, RoutedEventArgs e)
    {
        // Setting the text raises TextChanged, which clears the term, hides this button and
        // refreshes the view.
        TxtDriverSearch.Text = "";
        TxtDriverSearch.Focus();
    }

    // ── Updates tab helpers ───────────────────────────────────────────────────

    private void Update_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DriverUpdate.IsSelected)) return;
        UpdateUpdateRingCount();
        UpdateHeaderCheckboxState();
    }

    private void UpdateUpdateRingCount() =>
        TxtUpdateRingCount.Text = _driverUpdates.Count(u => u.IsSelected && u.CanUpdate).ToString();

    /// <summary>Ticked when every updatable row is ticked, empty when none is, mixed otherwise.</summary>
    private void UpdateHeaderCheckboxState()
    {
        List<DriverUpdate> rows = _driverUpdates.Where(u => u.CanUpdate).ToList();
        int ticked = rows.Count(u => u.IsSelected);
        HeaderCheckAll.IsChecked = ticked == 0 ? false : ticked == rows.Count ? true : null;
    }

    /// <summary>
    /// Shows one of the Updates page's states: "idle", "loading", "results"/"complete" or
    /// "noresults"/"noUpdates".
    /// </summary>
    private void SetUpdateUiState(string state)
    {
        IdlePanel.Visibility          = state == "idle" ? Visibility.Visible : Visibility.Collapsed;
        LoadingOverlay.Visibility     = state == "loading" ? Visibility.Visible : Visibility.Collapsed;
        UpdateResultsPanel.Visibility = state is "results" or "complete" ? Visibility.Visible : Visibility.Collapsed;
        NoUpdatesPanel.Visibility     = state is "noresults" or "noUpdates" ? Visibility.Visible : Visibility.Collapsed;
        if (state == "loading") SetUpdateProgress(0);
    }

    // Callers may pass NaN or more than 100 (see Tick), so the bar gets a clamped value.
    private void SetUpdateProgress(double pct) =>
        UpdateProgressBar.Value = double.IsFinite(pct) ? Math.Clamp(pct, 0, 100) : 0;

    private void StartUpdateSpinner() =>
        UpdateSpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, SpinAnim);

    private void StartUpdateHeaderSpinner()
    {
        HeaderSpinner.Visibility = Visibility.Visible;
        HeaderSpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, SpinAnim);
    }

    private void StopUpdateSpinner()
    {
        UpdateSpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, null);
        HeaderSpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, null);
        HeaderSpinner.Visibility = Visibility.Collapsed;
    }

    /// <summary>The share of the current install step that is done, shown in the status line.</summary>
    private IProgress<int> IncrementalStatus => new Progress<int>(pct =>
        Dispatcher.Invoke(() => TxtInstallStatus.Text = $"Installing… {pct}%"));

    /// <summary>Device names of the vendors whose drivers Windows Update reliably carries.</summary>
    private static bool DriverMatchesKnownFamily(string deviceName) =>
        Regex.IsMatch(deviceName, @"\b(Intel|Realtek|NVIDIA|AMD)\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// A vendor driver name with a model number, e.g. "Contoso Laser 4200 PCL 6"; Microsoft's in-box
    /// and generic drivers do not qualify.
    /// </summary>
    private static bool DriverNameLooksLikeUpdatable(string driverName) =>
        driverName.Any(char.IsDigit)
        && !driverName.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)
        && !driverName.StartsWith("Generic", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Installed printer drivers for which the driver store holds a newer package: the package's
    /// INF (a copy sits in %windir%\INF under its published name) names the driver.
    /// </summary>
    private static List<DriverUpdate> GetPrinterUpdatesFromDriverStore()
    {
        List<DriverUpdate> updates = [];
        try
        {
            var (exit, stdout, _) = DriverExporter.RunAsync("pnputil", "/enum-drivers /class Printer").GetAwaiter().GetResult();
            if (exit != 0) return updates;
            var installed = GetPrinterDrivers();
            string infDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
            // pnputil prints one block of "Label: value" lines per package, blocks split by blank lines.
            foreach (string block in Regex.Split(stdout.Replace("\r", ""), @"\n\s*\n"))
            {
                string Field(string label) => Regex.Match(block, $@"^{label}:\s*(.+)$", RegexOptions.Multiline).Groups[1].Value.Trim();
                string published = Field("Published Name");
                // "Driver Version: 05/06/2021 61.255.4.25274" — the version follows the date.
                string storeVersion = Field("Driver Version").Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
                string infPath = Path.Combine(infDir, published);
                if (published.Length == 0 || !Version.TryParse(storeVersion, out var sv) || !File.Exists(infPath)) continue;
                string inf = File.ReadAllText(infPath);
                foreach (var p in installed)
                {
                    if (!inf.Contains($"\"{p.Name}\"", StringComparison.OrdinalIgnoreCase)) continue;
                    if (Version.TryParse(p.Version, out var iv) && sv <= iv) continue;
                    updates.Add(new DriverUpdate
                    {
                        IsSelected       = true,
                        DeviceName       = p.Name,
                        Publisher        = Field("Provider Name"),
                        NewVersion       = storeVersion,
                        VersionBefore    = p.Version,
                        InfFileName      = published,
                        DriverDir        = p.Dir,
                        DriverOwnedFiles = p.OwnedFiles,
                        MissingFiles     = p.MissingFiles,
                        Status           = p.Status,
                        DriverType       = "Printer",
                        Source           = UpdateSource.DriverServer,
                    });
                }
            }
        }
        catch (Exception ex) { App.Log($"[DriverStore] Printer package scan failed: {ex.Message}"); }
        return updates;
    }

    /// <summary>
    /// Heals every printer driver whose queue is down, without asking: one entry per driver
    /// touched, with a null error when its queue came back.
    /// </summary>
    private static Task<List<(string name, string? err)>> FixPrintersSilentlyAsync() => Task.Run(() =>
    {
        List<string> broken = DriverBackupService.GetBrokenPrinters();
        if (broken.Count == 0) return new List<(string name, string? err)>();
        DriverBackupService.HealPrinterQueues(broken);
        HashSet<string> still = DriverBackupService.GetBrokenPrinters().ToHashSet(StringComparer.OrdinalIgnoreCase);
        return broken.Select(n => (n, still.Contains(n) ? "printer queue still offline" : (string?)null)).ToList();
    });

    /// <summary>
    /// The healed printers count as stable only after three all-clear checks one second apart;
    /// the first check that finds one unresolved is returned.
    /// </summary>
    private static DriverBackupService.PrinterHealAssessment VerifyPrintersStable(IEnumerable<string> driverNames)
    {
        List<string> names = driverNames.ToList();
        DriverBackupService.PrinterHealAssessment assessment = DriverBackupService.AssessPrinterHeal(names);
        for (int pass = 1; pass < 3 && names.Count > 0 && assessment.Unresolved.Count == 0; pass++)
        {
            Thread.Sleep(1000);
            assessment = DriverBackupService.AssessPrinterHeal(names);
        }
        if (assessment.Unresolved.Count > 0)
            App.Log($"[Printer] Not stable: {string.Join(", ", assessment.Unresolved)} ({assessment.Reason})");
        return assessment;
    }

    private static string CompletionStmtForCounts(int healedOnline, int driverOnly, int unhealed,
        string installMethod, bool bindFailure)
    {
        string scope = installMethod == "Check Printers" ? "Printer check" : "Driver & printer healing";
        if (unhealed > 0)
            return bindFailure
                ? $"{scope} finished — {unhealed} printer(s) could not be re-linked to their driver"
                : $"{scope} finished — {unhealed} printer(s) still need attention";
        if (driverOnly > 0)
            return $"{scope} finished — {driverOnly} printer driver(s) updated, queue still offline";
        return $"{scope} complete — {healedOnline} printer(s) online";
    }

    /// <summary>Types the statement into the status line a few characters at a time.</summary>
    private static async Task TypeStatus(TextBlock target, string? text)
    {
        target.Text = "";
        foreach (char c in text ?? "")
        {
            target.Text += c;
            await Task.Delay(15);
        }
    }
}
