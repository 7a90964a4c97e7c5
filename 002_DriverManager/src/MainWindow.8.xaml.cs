using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DriverCore;

namespace DriverManager;

public partial class MainWindow
{
    /// <summary>
    /// Centres the header text within a group made of a reserved glyph slot, the measured caps text
    /// and a reserved search slot, then turns that into left and right margins on the TextBlock.
    /// </summary>
    private void TxtSectionHeader_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBlock tb) return;

        void ApplySectionHeader(double width)
        {
            // Skips layout passes that report an infinite, NaN or zero width, which would
            // otherwise produce meaningless margins.
            if (!double.IsFinite(width) || width <= 0) return;
            const double fontSize = 11;
            const double reservedGlyph = 38;
            const double reservedSearch = 68;
            double text = SectionHeaders.MeasureCapsTextWidth(tb.Text, fontSize, tb.FontFamily, tb.FontWeight, 1.6);
            double leading = SectionHeaders.LeadingGap(fontSize, tb.Text);
            double trailing = SectionHeaders.TrailingGap(fontSize);
            // Rounded up so the group never measures narrower than its parts. With text 100,
            // leading 4 and trailing 4 it is ceil(38 + 100 + 68 + 4 + 4) = 214.
            double groupWidth = Math.Ceiling(reservedGlyph + text + reservedSearch + leading + trailing);
            // Rounded down so the group never starts right of centre. Width 400 and group 214 give
            // floor(186 / 2) = 93.
            double leftOffset = Math.Floor((width - groupWidth) / 2.0);
            // The left margin is clamped at zero so a container narrower than the group still gets
            // a valid Thickness.
            double start = Math.Max(0, leftOffset + reservedGlyph + leading);
            // The right edge is clamped to the width, and line 39 clamps the derived right margin
            // at zero too.
            double end = Math.Min(width, leftOffset + reservedGlyph + text + reservedSearch - trailing);
            RecordUi("section-header", $"{tb.Name}:width={width:F1} text={text:F1} left={start:F1} right={Math.Max(0, width - end):F1}");
            tb.Margin = new Thickness(start, 0, Math.Max(0, width - end), 0);
        }

        // Applied once for the current size and again on every resize. Each Loaded event adds
        // another SizeChanged handler.
        ApplySectionHeader(tb.ActualWidth);
        tb.SizeChanged += (_, e) => ApplySectionHeader(e.NewSize.Width);
    }
    private void BtnCheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        _ = CheckUpdatesAsync();
    }

    /// <summary>
    /// Clears the previous results, runs either the filesystem-plus-metadata scan or the full scan,
    /// filters and merges the updates by source, then reports counts, badges and errors in the UI.
    /// </summary>
    private async Task CheckUpdatesAsync()
    {
        _driverUpdates.Clear();
        RecordUi("state", "results");
        SetUpdateUiState("results");
        UpdatesList.ItemsSource = null;
        UpdatesListEmpty.Visibility = Visibility.Collapsed;
        UpdatesList.Visibility = Visibility.Visible;
        StartUpdateHeaderSpinner();
        TxtUpdateCount.Text = "Checking...";
        TxtUpdateRingIcon.Visibility = Visibility.Collapsed;
        TxtUpdateRingCount.Visibility = Visibility.Collapsed;
        AppendLog("Scanning for driver updates...");
        AppendLog("Loading Windows Update and Server");
        TxtUpdateStatus.Text = "Starting driver scan";
        TxtInstallStatus.Text = "";
        HideScanBanner();

        // The driver table is rebuilt from the alias cache before scanning, so the scanned-driver
        // count reflects the cache rather than the scan results.
        _allDrivers.Clear();
        foreach (var kvp in AliasCache.Entries)
            _allDrivers[kvp.Key] = new DriverRow(kvp.Key, kvp.Value.DeviceName, kvp.Value.ClassName);
        List<DriverUpdate> fullUpdates = [];
        Exception? updateError = null;
        string? wuError = null;
        string? serverError = null;

        // Gate flags are read before the scan and read again after it (lines 175 and 176), because
        // the scan may change the identity engine's last result.
        var identityResult = _identityEngine.LastResult;
        var metadataWuGateComplete = identityResult?.WuGateComplete == true;
        var metadataWuGatePassed = identityResult?.WuGatePassed == true;

        try
        {
            var cancelSource = new CancellationTokenSource();
            var progressStages = _smoke ? new[] { "Scanning Device Drivers" } : null;
            void StopTrayRotation()
            {
                UpdatingWindow?.Close();
            }

            void setStage(int index)
            {
                // Stage 2 maps to the update-check phase and stage 1 to the local-store phase. Any
                // other index, including 3, leaves the phase unchanged.
                if (index == 2)
                {
                    FrontendSession?.AdvancePhase(FrontendScanPhase.CheckingForUpdates,
                        "Checking for driver updates...");
                    return;
                }
                if (index != 1) return;
                FrontendSession?.AdvancePhase(FrontendScanPhase.LoadingDatabase,
                    "Scanning local driver stores...");
            }

            UpdateResult result;

            if (_sessionGateDone)
            {
                setStage(1);

                var fsUpdates = await DriverScanner.ScanFilesystemAsync();

                setStage(2);

                result = await DriverScanner.CheckWindowsUpdatesAsync(progressStages, cancelSource.Token, null, "both");

                setStage(3);

                // Determine WUA metadata status for filtering
                var metadataTag = DriverScanner.GetLastGlobalWuMetadataGateTag();
                // The gate tag is parsed by substring. It counts as passed only with both "
                // passed=True" and " partial=False", and as complete if it passed or aborted
                // without being partial.
                var passed = metadataTag.Contains(" passed=True") && metadataTag.Contains(" partial=False");
                var aborted = metadataTag.Contains(" aborted=True");
                var complete = passed || (aborted && metadataTag.Contains(" partial=False"));

                // Filter metadata updates from filesystem scan
                var filteredFs = fsUpdates.Where(u =>
                {
                    // Non-Windows-Update entries from the filesystem scan are always kept. Windows
                    // Update entries are kept only when the gate completed and passed.
                    if (u.Source != UpdateSource.WindowsUpdate) return true;
                    if (!complete) return false;
                    return passed;
                }).ToList();

                // Rebuild result: filtered filesystem + fresh metadata + status messages
                var statusUpdates = result.DriverUpdates.Where(u =>
                    u.DeviceName.StartsWith("WUA ", StringComparison.OrdinalIgnoreCase)).ToList();
                // Status rows whose name starts with "WUA " are excluded here so they are not
                // added twice alongside statusUpdates.
                var metadataUpdates = result.DriverUpdates.Where(u =>
                    u.Source == UpdateSource.WindowsUpdate && !u.DeviceName.StartsWith("WUA ", StringComparison.OrdinalIgnoreCase));

                // Duplicates are collapsed on instance id plus source, with a NUL separator so two
                // different pairs cannot join into the same key. The first occurrence wins, so the
                // filesystem entries take precedence over the metadata entries.
                result = new UpdateResult(filteredFs
                    .Concat(metadataUpdates)
                    .Concat(statusUpdates)
                    .GroupBy(u => u.DeviceInstanceId + "\0" + u.Source, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList(),
                    result.DeviceCount,
                    result.UpToDate,
                    result.NotCompatible);
            }
            else
            {
                var scanTask = DriverScanner.CheckForUpdatesAsync(progressStages, cancelSource.Token);
                // If the scan finishes within 400 ms, no progress overlay is shown and the spinner
                // is stopped instead.
                var spinnerShown = await Task.WhenAny(scanTask, Task.Delay(400)) == scanTask;
                if (!spinnerShown) StopUpdateSpinner();
                ModernProgressOverlay? progressOverlay = spinnerShown ? await ShowModernProgressOverlayAsync(
                    cancelSource,
                    this,
                    isInstall: false,
                    $"Scanning {Environment.MachineName} for driver updates") : null;
                try
                {
                    void onStage(int index)
                    {
                        setStage(index);
                        progressOverlay?.SetStage(index);
                    }
                    // Without an overlay, only stage 1 is reported, because onStage is not passed
                    // to the scan.
                    if (!spinnerShown) onStage(1);
                    result = await scanTask;
                }
                finally
                {
                    // The overlay and the updating window are closed even when the scan throws.
                    if (progressOverlay is not null) await progressOverlay.CloseAsync();
                    StopTrayRotation();
                }
            }

            // Reload settings and sync identity gate from last result
            _settingsEngine.Load();
            metadataWuGateComplete = _identityEngine.LastResult?.WuGateComplete == true;
            metadataWuGatePassed = _identityEngine.LastResult?.WuGatePassed == true;

            // Connect to driver engine and decorate updates
            _driverConnect.ConnectAsync().ContinueWith(_ =>
            {
                Dispatcher.Invoke(() => _driverEngine.DecorateUpdates(result.DriverUpdates));
            }, TaskScheduler.Default);

            var wuUpdates = result.DriverUpdates.Where(u => u.Source == UpdateSource.WindowsUpdate).ToList();
            var serverUpdates = result.DriverUpdates.Where(u => u.Source == UpdateSource.DriverServer).ToList();

            // Filter WUA updates based on metadata gate
            if (metadataWuGateComplete)
            {
                // Once the gate is complete, Windows Update entries survive only if it passed. An
                // incomplete gate keeps them all.
                wuUpdates = wuUpdates.Where(u => metadataWuGatePassed).ToList();
            }

            // Server matches need enough confidence, with a separate threshold for generic
            // devices, and a device name that agrees with the matched name. A null matched name is
            // compared as empty.
            serverUpdates = serverUpdates.Where(u =>
                u.ServerMatchConfidence >= (u.IsGeneric ? GenericMatchThreshold : MatchThreshold)
                && NamesMatch(u.DeviceName, u.ServerMatchedDeviceName ?? ""))
                .ToList();

            // Build set of driver names that have verified server updates
            var serverDriverNames = serverUpdates.Select(u => u.DeviceName).ToList();

            // Remove generic Windows Update entries for devices the driver server lists.
            var suppressedWuUpdates = wuUpdates.Where(u =>
                u.Source == UpdateSource.WindowsUpdate && u.IsGeneric && serverDriverNames.Any(sn =>
                    sn.Contains(u.DeviceName, StringComparison.OrdinalIgnoreCase) ||
                    u.DeviceName.Contains(sn, StringComparison.OrdinalIgnoreCase) ||
                    SharesDeviceWord(u.DeviceName, sn)))
                .ToList();
            wuUpdates = wuUpdates.Except(suppressedWuUpdates).ToList();

            foreach (var u in wuUpdates) u.Source = UpdateSource.WindowsUpdate;
            foreach (var u in serverUpdates) u.Source = UpdateSource.DriverServer;

            // Keep components that have an update (via real WUA or server) or are not current.
            fullUpdates = [.. wuUpdates.Concat(serverUpdates)
                .Concat(result.UpToDateComponents.Where(c =>
                    wuUpdates.Any(wu => wu.DeviceInstanceId == c.InstanceId) ||
                    serverUpdates.Any(su => su.DeviceInstanceId == c.InstanceId) ||
                    !c.IsCurrent))
                .GroupBy(u => (u.DeviceInstanceId + "\0" + u.Source).ToLowerInvariant())
                .Select(g => g.First())];
        }
        catch (DriverManager.ScanAbortedException cancelled)
        {
            // ??= keeps the first recorded failure reason, so a later failure cannot overwrite the
            // one that happened first.
            _smokeFailureReason ??= $"Scan aborted before results were ready: {cancelled.Message}";
            StopUpdateSpinner();
            BtnCheckUpdates.IsEnabled = true;
            BtnUpdateSelected.IsEnabled = true;
            BtnUpdateAll.IsEnabled = true;
            TxtUpdateRingIcon.Visibility = Visibility.Visible;
            TxtUpdateRingCount.Visibility = Visibility.Collapsed;
            SetUpdateUiState("idle");
            TxtUpdateStatus.Text = "Scan aborted. No results available.";
            TxtInstallStatus.Text = "";
            new ConfirmDialog(this, "Scan Aborted", cancelled.Message, "OK", null, ConfirmDialogKind.Warning, cancelled.Message)
                .ShowDialog();
            return;
        }
        catch (Exception ex)
        {
            _smokeFailureReason ??= $"Check for Updates failed: {ex.Message}";
            updateError = ex;
        }
        StopUpdateSpinner();
        StopUpdateHeaderSpinner();
        HideScanBanner();
        BtnCheckUpdates.IsEnabled = true;
        BtnUpdateSelected.IsEnabled = true;
        BtnUpdateAll.IsEnabled = true;
        // A general failure still re-enables the buttons and stops the spinners above before the
        // dialog is shown.
        if (updateError != null)
        {
            TxtUpdateRingIcon.Visibility = Visibility.Visible;
            TxtUpdateRingCount.Visibility = Visibility.Collapsed;
            SetUpdateUiState("idle");
            TxtUpdateStatus.Text = "Update check failed.";
            new ConfirmDialog(this, "Update Check Failed", updateError.Message, "OK", null, ConfirmDialogKind.Danger, updateError.Message)
                .ShowDialog();
            return;
        }
        _fullScanDone = true;
        AddNoDriverDevices();
        AddUpToDateDrivers();

        // A Windows Update row without a WUA update object counts as needing attention, not as an
        // installable update.
        var wuCount = _driverUpdates.Count(u => u.Source == UpdateSource.WindowsUpdate && u.WuaUpdate != null);
        var srvCount = _driverUpdates.Count(u => u.Source == UpdateSource.DriverServer && u.CanUpdate);
        var needsAttention = _driverUpdates.Count(u => u.Source == UpdateSource.WindowsUpdate && u.WuaUpdate == null);

        if (_driverUpdates.Count == 0)
        {
            TxtUpdateRingIcon.Visibility = Visibility.Visible;
            TxtUpdateRingCount.Visibility = Visibility.Collapsed;
            // wuError and serverError are never assigned in this method, so this branch is
            // currently never taken.
            if (wuError != null || serverError != null)
            {
                var sb = new System.Text.StringBuilder();
                if (wuError != null) { sb.AppendLine("Windows Update"); sb.AppendLine(wuError); }
                if (serverError != null) { if (sb.Length > 0) sb.AppendLine(); sb.AppendLine("Driver Manager Server"); sb.AppendLine(serverError); }
                var msg = sb.ToString().TrimEnd();
                SetUpdateUiState("idle");
                TxtUpdateStatus.Text = wuError != null ? "Could not contact Windows Update." : "Could not reach Driver Manager server.";
                new ConfirmDialog(this, "Check for Updates Failed", msg, "OK", null, ConfirmDialogKind.Warning, msg)
                    .ShowDialog();
                return;
            }
            SetUpdateUiState("noresults");
            TxtUpdateStatus.Text = "All drivers are up to date.";
            return;
        }

        TxtUpdateStatus.Text = $"Last scanned {DateTime.Now:hh:mm tt}";
        TxtInstallStatus.Text = "";

        // Render health badges
        BadgeWU.Visibility = wuCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        BadgeSrv.Visibility = srvCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        BadgeAttn.Visibility = needsAttention > 0 ? Visibility.Visible : Visibility.Collapsed;
        BadgeWUText.Text = $"{wuCount} WU Update{(wuCount != 1 ? "s" : "")} Found";
        BadgeSrvText.Text = $"{srvCount} Outdated Driver{(srvCount != 1 ? "s" : "")} Found";
        BadgeAttnText.Text = $"{needsAttention} Driver{(needsAttention != 1 ? "s" : "")} Need Attention";
        HealthBadgesPanel.Visibility = (wuCount + srvCount + needsAttention) > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Set stats from last scan
        IdleDriversScannedCount.Text = _allDrivers.Count.ToString();

        SaveScanCache();

        // Set idle stats
        IdleWuCount.Text = wuCount.ToString();
        IdleSrvCount.Text = srvCount.ToString();

        IdleCorruptedCount.Text = _driverUpdates.Count(u => u.UpdateCategory == "Corrupted").ToString();
        IdleNoDriverCount.Text = _driverUpdates.Count(u => u.UpdateCategory == "No Driver Installed").ToString();

        // The switch to the results view is delayed by 2 s and posted back to the dispatcher,
        // because the continuation runs off the UI thread.
        _ = Task.Delay(2000).ContinueWith(_ => Dispatcher.BeginInvoke(() =>
        {
            SetUpdateUiState("results");
        }));
        return;
    }

    private void ShowDriversPage()
    {
        NavDrivers.IsChecked = true;
    }

    /// <summary>
    /// Creates a restore point, or asks for confirmation when that setting is off. It then installs
    /// server updates in parallel with sequential Windows Update installs, and afterwards rescans
    /// to summarise what changed.
    /// </summary>
    private async Task InstallUpdatesAsync(List<DriverUpdate> updatesToInstall)
    {
        var total = updatesToInstall.Count;
        RecordUi("install-begin", $"selected={total}");
        AppendLog($"Installing {total} update(s) via {_settings.InstallMethod}...");
        // The progress maximum is at least 1, so an empty selection does not produce a zero range.
        ResetLogProgress(max: Math.Max(1, total));
        ClearError();
        FrontendSession?.AdvancePhase(FrontendScanPhase.PerformingDriverUpdates,
            $"Updating Driver{(total == 1 ? "" : "s")}");
        _ = FrontendSession?.RecordCounterAsync("selected", total);
        StartUpdateSpinner();

        // System restore point
        if (_settings.CreateRestorePoint)
        {
            FrontendSession?.AdvancePhase(FrontendScanPhase.PerformingDriverUpdates,
                "Creating a system restore point...");
            TxtLoadingDetail.Text = "Creating system restore point…";
            AppendLog("Creating system restore point...");
            var restoreResult = await DriverInstaller.CreateRestorePointAsync($"Driver Manager {total} driver update(s)", msg =>
                Dispatcher.Invoke(() => TxtLoadingDetail.Text = msg));
            // If a restore point was requested and could not be created, installation is aborted
            // before any driver is touched.
            if (restoreResult.Created)
                AppendLog("System restore point created successfully");
            else
            {
                var restoreFailure = string.IsNullOrWhiteSpace(restoreResult.Message)
                    ? "Restore point was not created."
                    : restoreResult.Message!;
                SetUpdateLoading(false);
                ErrorDotPanel.Visibility = Visibility.Visible;
                ErrorDotIcon.Visibility = Visibility.Visible;
                ErrorDotLabel.Text = "Restore point failed";
                UpdateErrorBanner();
                TxtInstallStatus.Text = "Installation not started";
                new ConfirmDialog(this, "Restore Point Failed",
                    $"{restoreFailure}\n\nInstallation was not started to keep Driver Manager reversible.",
                    "OK", null, ConfirmDialogKind.Warning, restoreFailure).ShowDialog();
                FrontendSession?.AdvancePhase(FrontendScanPhase.FailedRestorePoint,
                    restoreFailure);
                AppendLog($"Installation stopped: {restoreFailure}");
                return;
            }
        }
        else
        {
            var noRestoreMessage = "Driver updates may modify device software that is normally protected by manufacturer signing.";
            var proceed = await ConfirmStartAsync(
                "Create Restore Point Disabled",
                noRestoreMessage,
                "Proceed...");
            if (!proceed)
            {
                SetUpdateLoading(false);
                TxtInstallStatus.Text = "Installation not started";
                FrontendSession?.AdvancePhase(FrontendScanPhase.Cancelled,
                    "Update cancelled by user");
                AppendLog("Installation cancelled by user");
                return;
            }
        }

        var overlayWindow = _loadingOverlay;
        var overlayText = updatesToInstall.Count == 1 ? updatesToInstall[0].DeviceName : "Driver updates";
        var overlayCancel = new CancellationTokenSource();
        var modernDownload = await ShowModernProgressOverlayAsync(overlayCancel, overlayWindow, true, overlayText);
        CancellationTokenSource? phaseCancel = null;
        Task? phaseTask = null;
        var serversFaulted = false;

        // Each start replaces phaseCancel and phaseTask. Callers must stop the running animation
        // first, or it keeps running untracked.
        void StartPhaseAnimation(Func<string> getMessage, Action<string> setMessage, CancellationToken ct)
        {
            phaseCancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
            phaseTask = DriverDownloadAnimator.RunAsync(phaseCancel.Token, getMessage, text => Dispatcher.Invoke(() => setMessage(text)));
        }

        async Task StopPhaseAnimationAsync()
        {
            phaseCancel?.Cancel();
            if (phaseTask is not null)
            {
                try { await phaseTask; }
                catch (OperationCanceledException) { }
            }
            phaseCancel = null;
            phaseTask = null;
        }

        try
        {
            var serverTargets = updatesToInstall.Where(u => u.Source == UpdateSource.DriverServer && u.CanUpdate).ToList();
            // The URL and install method are captured before the work moves to a background
            // thread.
            var serverUrlSnap = serverUrl;
            var installMethod = _settings.InstallMethod;

            var wuaTargets = updatesToInstall.Where(u => u.Source == UpdateSource.WindowsUpdate && u.WuaUpdate != null).ToList();
            // Server targets that already have a driver store package do not need a download.
            // Every WUA target is counted as a download.
            var driverDownloadSet = new HashSet<DriverUpdate>(
                serverTargets
                    .Where(update => !DriverCore.DriverStoreValidator.HasDriverStorePackage(update.DeviceInstanceId))
                    .Concat(wuaTargets));
            if (driverDownloadSet.Count > 0)
            {
                FrontendSession?.AdvancePhase(FrontendScanPhase.DownloadingDriver,
                    $"Downloading {driverDownloadSet.Count} Driver Update{(driverDownloadSet.Count == 1 ? "" : "s")}...");
                await AdvanceModernPhaseAsync(modernDownload, "Downloading", driverDownloadSet.Count == 1 ? driverDownloadSet.First().DeviceName : $"{driverDownloadSet.Count} Driver Updates");
            }

            // Install via Server in parallel with Windows Update.
            Task<(bool Ok, string Error)> serverTask = Task.FromResult((true, ""));
            if (serverTargets.Count > 0)
            {
                if (serverTargets.Any(update => !DriverCore.DriverStoreValidator.HasDriverStorePackage(update.DeviceInstanceId)))
                {
                    _lastActiveDownloadPhase = -1;
                    StartPhaseAnimation(() => $"Downloading {serverTargets.Count} driver(s) from Server", msg => TxtLoadingDetail.Text = msg, overlayCancel.Token);
                }
                serverTask = Task.Run(async () =>
                {
                    void progress(string msg)
                    {
                        AppendLog(msg);
                        Dispatcher.Invoke(() => TxtLoadingDetail.Text = msg);
                    }
                    // Runs on a thread-pool thread. progress updates the UI through
                    // Dispatcher.Invoke.
                    var (installed, deferred) = await _driverConnect.InstallBatchDecoratedAsync(
                        serverTargets,
                        _driverUpdates,
                        _settings,
                        _baseline,
                        _allDrivers,
                        update => Task.CompletedTask,
                        (configuredUrl, batch, onProgress) => DriverInstaller.InstallDriversAsync(configuredUrl, serverUrlSnap, batch, _cacheDir, _rebootedMachine, installMethod, onProgress, progress),
                        onProgress: progress);
                    AppendLog($"Server results: {installed} installed, {deferred.Count} deferred to Windows Update.");
                    // Deferred updates and server targets that did not install are both counted as
                    // failures. Only the first five are named in the message.
                    var failures = deferred.Concat(serverTargets.Where(update => !update.Installed)).Distinct().ToList();
                    var failed = string.Join("; ", failures.Take(5).Select(update => $"{update.DeviceName}: {update.LastError ?? "download or install failed"}"));
                    return (failures.Count == 0, failed);
                });
            }

            // Only updates that are not yet ready to install are staged. Any that are still not
            // ready afterwards are skipped in the loop below.
            var wuDownloadQueue = wuaTargets.Where(u => !u.WuaInstallReady).ToList();
            if (wuDownloadQueue.Count > 0)
            {
                Dispatcher.Invoke(() => TxtLoadingDetail.Text = $"Downloading {wuaTargets.Count} Windows Update(s)...");
                await DriverInstaller.PrepareWindowsUpdateStagingAsync(wuDownloadQueue,
                    outcomes =>
                    {
                        foreach (var update in wuDownloadQueue)
                            if (outcomes.TryGetValue(update.DeviceInstanceId, out var text))
                                AppendLog($"{update.DeviceName}: {text}.");
                    });
            }
            if (wuaTargets.Count > 0)
                Dispatcher.Invoke(() => TxtLoadingDetail.Text = "Installing Windows Update(s)...");
            foreach (var update in wuaTargets)
            {
                if (!update.WuaInstallReady) continue;
                AppendLog($"{update.DeviceName}: installing");
                // Per-run state is reset before each install so results from an earlier attempt do
                // not show through.
                update.Failed = false;
                update.LastError = null;
                update.WaveProgress = 0;
                update.InstallResult = null;
                update.Installing = true;
                update.InstallProgress = 0;
                try
                {
                    var result = await DriverInstaller.InitiateWindowsUpdateInstallAsync(update, outcome => AppendLog($"{update.DeviceName}: {outcome}"), (message, _) => Dispatcher.Invoke(() => TxtLoadingDetail.Text = message));
                    update.InstallResult = result;
                    update.Canceled = result == DriverCore.UpdateOrchestrator.InstallResult.Cancelled;
                    if (result != DriverCore.UpdateOrchestrator.InstallResult.Succeeded)
                    {
                        // ??= keeps any more specific error the installer already set.
                        update.LastError ??= result == DriverCore.UpdateOrchestrator.InstallResult.Cancelled ? "Installation cancelled." : "Installation failed.";
                        update.Failed = true;
                    }
                    else
                    {
                        update.Pending = false; update.Installed = true;
                    }
                }
                finally
                {
                    // The finally block logs a state and clears the installing flag even if the
                    // install call throws. A reboot-required result is reported as such.
                    AppendLog($"{update.DeviceName}: {(update.InstallResult == DriverCore.UpdateOrchestrator.InstallResult.RebootRequired ? "reboot required" : update.Installed ? "installed" : update.Failed ? "failed" : "cancelled")}");
                    update.Installing = false;
                    update.InstallProgress = 0;
                }
            }

            // The server batch is awaited only after every Windows Update install has run, so the
            // two sources overlap.
            var (serverOk, serverFailures) = await serverTask;
            if (!serverOk)
            {
                serversFaulted = true;
                AppendLog($"Server install failures: {serverFailures}");
            }
            BringToFrontForInstaller();
        }
        catch (Exception ex)
        {
            _smokeFailureReason ??= $"Update workflow failed: {ex.Message}";
            // The finally block stops the animation again. That is harmless because the stop
            // method clears its fields after the first call.
            await StopPhaseAnimationAsync();
        }
        finally
        {
            await StopPhaseAnimationAsync();
            if (modernDownload is not null) await modernDownload.CloseAsync();
            BringToFrontForInstaller();
            if (serversFaulted)
            {
                const string serversUnavailable = "Some DriverManager.Servers endpoint(s) are unavailable";

                _smokeFailureReason ??= $"{serversUnavailable}.";

                FrontendSession?.RecordFailure(FrontendScanPhase.Failed,
                    serversUnavailable,
                    new InvalidOperationException(serversUnavailable));
            }
        }
        SetUpdateLoading(false);
        StopUpdateSpinner();
        BtnCheckUpdates.IsEnabled = true;
        BtnUpdateSelected.IsEnabled = true;
        BtnUpdateAll.IsEnabled = true;
        SetUpdateUiState("results");

        // Reached even after a caught failure, so the buttons and the results state are always
        // restored.
        TxtInstallStatus.Text = updatesToInstall.Count > 0
            ? $"Integration - {updatesToInstall.Count}"
            : "";
        AppendLog($"Installation queued for {total} updates");
        FrontendSession?.AdvancePhase(FrontendScanPhase.Completed,
            $"Installation started for {total} update(s)");
        await ApplianceLifecycle.StopLoadingOverlayAsync();

        // Re-validate updates after installation by running a fresh scan
        _ = Task.Run(async () =>
        {
            try
            {
                var afterResult = await DriverScanner.CheckForUpdatesAsync();
                var afterWu = afterResult.DriverUpdates.Where(u => u.Source == UpdateSource.WindowsUpdate).ToList();
                var afterSrv = afterResult.DriverUpdates.Where(u => u.Source == UpdateSource.DriverServer).ToList();
                var beforeGenCount = _baseline.Generic.Count;
                var beforeKnownCount = _baseline.KnownDrivers.Count;
                _baseline = afterResult.Baseline;
                _baseline.Save();

                var parts = new System.Collections.Generic.List<string>();
                // Sums the absolute changes in specific and generic counts. Going from 10 to 12
                // specific and 5 to 4 generic gives 2 + 1 = 3.
                var driverChanges = Math.Abs(_baseline.SpecificCount - beforeKnownCount) + Math.Abs(_baseline.Generic.Count - beforeGenCount);
                parts.Add($"DriverServer Baseline - {(driverChanges > 0 ? $"{driverChanges} driver{(driverChanges != 1 ? "s" : "")} changed" : "no changes")}");
                parts.Add($"Windows Update - {afterWu.Count} unresolved update{(afterWu.Count != 1 ? "s" : "")}");
                parts.Add($"Server Updates - {afterSrv.Count} inconsistent update{(afterSrv.Count != 1 ? "s" : "")}");

                var containsDriverUpdates = afterSrv.Count > 0 || afterWu.Count > 0;
                var summary = string.Join("\n", parts);
                var message = containsDriverUpdates ? "Driver updates completed before installation finished." : $"{summary}\n\nCheck Windows Update settings and review logs for details.";
                if (containsDriverUpdates)
                {
                    FrontendSession?.AdvancePhase(FrontendScanPhase.CheckingForUpdates,
                        "Driver update run completed. Driver updates were not installed.");
                }

                Dispatcher.Invoke(() =>
                {
                    new ConfirmDialog(this, containsDriverUpdates ? "Driver Update Result" : "Driver Update Incomplete", message, "OK", null,
                        containsDriverUpdates ? ConfirmDialogKind.Info : ConfirmDialogKind.Warning, message).ShowDialog();
                });
            }
            catch (OperationCanceledException)
            {
                FrontendSession?.AdvancePhase(FrontendScanPhase.CheckingForUpdates,
                    "Driver update run completed. Driver-side changes were deferred to Windows Update or Driver Manager recovered the driver package. Review the plan and run Check Updates again to see the current state. Driver Manager did not reboot.");
            }
            catch (Exception)
            {
                // Scan failed - don't show incorrect baseline summary
            }
        });
    }

}
