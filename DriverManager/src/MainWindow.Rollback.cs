/*
 * Drives several panels of the main window from shared window state. The update details panel
 * reads hardware and signed-driver properties for one device over WMI on a worker thread, then
 * fills its text fields on the UI thread unless `_detailsUpdate` has moved on to another update.
 * Hiding an update stores its device name, saves config and refreshes the update list. The restore
 * section creates and lists system restore points and opens the Windows wizard. The rollback tab
 * shows restorable backups and update history, restores the checked backups one by one while
 * logging each attempt, and shows a server-versions overlay where a request counter drops results
 * from superseded calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DriverManager.Services;

namespace DriverManager
{
    public partial class MainWindow
    {
        // ─── Update Details Panel ─────────────────────────────────────────────

        private async Task LoadHardwareInfoAsync(DriverUpdate forUpdate, string deviceInstanceId)
        {
            // Both WMI queries run on a thread-pool thread so the window stays responsive, and
            // every property comes back in a single tuple.
            var props = await Task.Run(() =>
            {
                // These defaults stay in place when a query returns no row or throws, and the
                // panel then shows a dash or "Not signed" for them.
                var hwIds      = Array.Empty<string>();
                var compatIds  = Array.Empty<string>();
                var svc        = "";
                var classGuid  = "";
                var pnpClass   = "";
                var manufacturer = "";
                var inf        = "";
                var infSection = "";
                var isSigned   = false;
                var signer     = "";
                var provider   = "";
                var location   = "";
                var errorCode  = 0u;

                // An exception from either query keeps whatever was read before it and the
                // defaults for the rest.
                try
                {
                    // Backslashes and single quotes are escaped for the WQL string literal, so an
                    // ID such as A\B becomes A\\B inside the query.
                    var escaped = deviceInstanceId.Replace("\\", "\\\\").Replace("'", "\\'");

                    using (var entitySearcher = new System.Management.ManagementObjectSearcher(
                        $"SELECT HardwareID, CompatibleID, Service, ClassGuid, PNPClass, Manufacturer, ConfigManagerErrorCode " +
                        $"FROM Win32_PnPEntity WHERE DeviceID = '{escaped}'"))
                    {
                        // Only the first matching entity is read; the break stops after it.
                        foreach (var obj in entitySearcher.Get())
                        {
                            hwIds      = obj["HardwareID"] as string[] ?? Array.Empty<string>();
                            compatIds  = obj["CompatibleID"] as string[] ?? Array.Empty<string>();
                            svc        = obj["Service"]?.ToString() ?? "";
                            classGuid  = obj["ClassGuid"]?.ToString() ?? "";
                            pnpClass   = obj["PNPClass"]?.ToString() ?? "";
                            manufacturer = obj["Manufacturer"]?.ToString() ?? "";
                            // A null error code falls back to 0, which matches no case in the
                            // switch below, so no status note is shown.
                            errorCode  = (uint)(obj["ConfigManagerErrorCode"] ?? 0u);
                            break;
                        }
                    }

                    // The second query uses the same escaped ID to read INF, signing and location
                    // data from Win32_PnPSignedDriver.
                    using (var sd = new System.Management.ManagementObjectSearcher(
                        $"SELECT InfName, InfSection, IsSigned, Signer, DriverProviderName, Location " +
                        $"FROM Win32_PnPSignedDriver WHERE DeviceID = '{escaped}'"))
                    {
                        foreach (var obj in sd.Get())
                        {
                            inf        = obj["InfName"]?.ToString() ?? "";
                            infSection = obj["InfSection"]?.ToString() ?? "";
                            // The pattern `is true` counts a null or non-boolean value as
                            // unsigned.
                            isSigned   = obj["IsSigned"] is true;
                            signer     = obj["Signer"]?.ToString() ?? "";
                            provider   = obj["DriverProviderName"]?.ToString() ?? "";
                            location   = obj["Location"]?.ToString() ?? "";
                            break;
                        }
                    }
                }
                catch { }

                return (hwIds, compatIds, svc, classGuid, pnpClass, manufacturer, inf, infSection, isSigned, signer, provider, location, errorCode);
            });

            // The panel may have been closed or switched to another update during the queries; in
            // that case `_detailsUpdate` no longer equals `forUpdate` and the results are dropped
            // so they don't overwrite the newer panel.
            if (_detailsUpdate != forUpdate) return;

            var (hwIds, compatIds, svc, classGuid, pnpClass, manufacturer, inf, infSection, isSigned, signer, provider, location, errorCode) = props;

            // All control updates run through the window's dispatcher, because WPF controls may
            // only be touched on their owning thread.
            Dispatcher.Invoke(() =>
            {
                // Multi-valued ID lists show one ID per line, and an empty list shows a dash.
                DetailHardwareId.Text   = hwIds.Length > 0 ? string.Join("\n", hwIds) : "—";
                DetailCompatibleIds.Text = compatIds.Length > 0 ? string.Join("\n", compatIds) : "—";
                DetailInstancePath.Text = !string.IsNullOrEmpty(deviceInstanceId) ? deviceInstanceId : "—";
                DetailClass.Text        = !string.IsNullOrEmpty(pnpClass) ? pnpClass : "—";
                DetailClassGuid.Text    = !string.IsNullOrEmpty(classGuid) ? classGuid : "—";
                DetailManufacturer.Text = !string.IsNullOrEmpty(manufacturer) ? manufacturer : "—";
                DetailProvider.Text     = !string.IsNullOrEmpty(provider) ? provider : "—";
                DetailService.Text      = !string.IsNullOrEmpty(svc) ? svc : "—";
                // An INF name carried by the update itself takes precedence over the one WMI
                // reported.
                DetailInfFile.Text      = !string.IsNullOrEmpty(forUpdate.InfFileName) ? forUpdate.InfFileName
                                            : !string.IsNullOrEmpty(inf) ? inf : "—";
                DetailInfSection.Text   = !string.IsNullOrEmpty(infSection) ? infSection : "—";
                // A signed driver with a blank signer shows "Signed"; an unsigned one, or one
                // whose query failed, shows "Not signed".
                DetailSigner.Text       = isSigned ? (!string.IsNullOrEmpty(signer) ? signer : "Signed") : "Not signed";
                DetailLocation.Text     = !string.IsNullOrEmpty(location) ? location : "—";

                // Maps the device's Configuration Manager error code to a message. Code 0 and any
                // code not listed yield an empty string.
                var statusNote = errorCode switch
                {
                    1  => "This device is not configured correctly.",
                    3  => "The driver for this device might be corrupted.",
                    10 => "This device cannot start.",
                    18 => "Reinstall the drivers for this device.",
                    22 => "This device is disabled.",
                    24 => "This device is not present, not working properly, or does not have all its drivers installed.",
                    28 => "No driver is installed for this device.",
                    31 => "This device is not working properly because Windows cannot load the drivers required.",
                    39 => "Windows cannot load the device driver for this hardware. The driver may be corrupted or missing.",
                    43 => "Windows has stopped this device because it reported problems.",
                    45 => "This hardware device is not connected to the computer.",
                    _  => ""
                };
                // A note is shown only when the code produced a message.
                if (!string.IsNullOrEmpty(statusNote))
                {
                    DetailStatusNoteText.Text  = statusNote;
                    DetailStatusNote.Visibility = Visibility.Visible;
                }
            });
        }

        /// <summary>
        /// Clearing `_detailsUpdate` makes a pending LoadHardwareInfoAsync discard its results and
        /// turns the copy button into a no-op.
        /// </summary>
        private void CloseDetailsPanel()
        {
            UpdateDetailsPanel.Visibility = Visibility.Collapsed;
            _detailsUpdate = null;
        }

        private void BtnCloseDetails_Click(object sender, RoutedEventArgs e)
            => CloseDetailsPanel();

        /// <summary>
        /// Builds an aligned plain-text report. Some fields come from the update object and the
        /// rest from the panel's text blocks, so the copy matches what is on screen, dashes
        /// included.
        /// </summary>
        private void BtnCopyUpdateDetails_Click(object sender, RoutedEventArgs e)
        {
            if (_detailsUpdate == null) return;
            var u = _detailsUpdate;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Device:           {u.DeviceName}");
            sb.AppendLine($"Publisher:        {u.Publisher}");
            sb.AppendLine($"Source:           {u.SourceDisplay}");
            sb.AppendLine($"Status:           {(string.IsNullOrEmpty(u.Status) ? "OK" : u.Status)}");
            sb.AppendLine($"Driver Type:      {u.DriverType}");
            sb.AppendLine($"Current Version:  {DetailInstalledVersion.Text}");
            sb.AppendLine($"New Version:      {DetailNewVersion.Text}");
            sb.AppendLine($"Driver Date:      {DetailDriverDate.Text}");
            sb.AppendLine($"Size:             {u.SizeDisplay}");
            sb.AppendLine($"Description:      {DetailDescription.Text}");
            sb.AppendLine();
            sb.AppendLine($"Hardware ID:      {DetailHardwareId.Text}");
            sb.AppendLine($"Compatible IDs:   {DetailCompatibleIds.Text}");
            sb.AppendLine($"Device Instance:  {DetailInstancePath.Text}");
            sb.AppendLine($"Class:            {DetailClass.Text}");
            sb.AppendLine($"Class GUID:       {DetailClassGuid.Text}");
            sb.AppendLine($"Manufacturer:     {DetailManufacturer.Text}");
            sb.AppendLine($"Provider:         {DetailProvider.Text}");
            sb.AppendLine($"Service:          {DetailService.Text}");
            sb.AppendLine($"INF File:         {DetailInfFile.Text}");
            sb.AppendLine($"INF Section:      {DetailInfSection.Text}");
            sb.AppendLine($"Signer:           {DetailSigner.Text}");
            sb.AppendLine($"Location:         {DetailLocation.Text}");
            // TrimEnd drops the newline left by the last AppendLine.
            System.Windows.Clipboard.SetText(sb.ToString().TrimEnd());
        }

        // ─── Update Grid Layout ───────────────────────────────────────────────

        private void UpdatesGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            => CloseDetailsPanel();

        /// <summary>
        /// Only width changes matter here, because text wrapping and therefore row height depend on
        /// column width.
        /// </summary>
        private void UpdatesGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!e.WidthChanged) return;
            // Background priority queues the fix behind pending layout work. UpdateLayout then
            // makes sure the cells have their new ActualWidth before FixGridRowHeights measures
            // them.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdatesGrid.UpdateLayout();
                FixGridRowHeights();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Sets each realized row's MinHeight to the tallest wrapped text among the three wrapping
        /// columns, with a floor of 36.
        /// </summary>
        private void FixGridRowHeights()
        {
            // Collect the wrapping columns
            var wrapCols = new System.Collections.Generic.List<DataGridColumn>();
            foreach (var col in UpdatesGrid.Columns)
            {
                var header = col.Header?.ToString();
                // Columns are matched by header text, so renaming a header in the XAML removes
                // that column from this sizing.
                if (header == "Device / Driver" || header == "Current Version" || header == "New Version")
                    wrapCols.Add(col);
            }
            if (wrapCols.Count == 0) return;

            // Only rows present in the visual tree are visited, so rows that have not been
            // generated keep their current height until a later pass.
            foreach (var row in GetVisualDescendants<DataGridRow>(UpdatesGrid))
            {
                // Skips rows with no item and the new-item placeholder row.
                if (row.Item == null || row.Item == CollectionView.NewItemPlaceholder) continue;
                double maxH = 36;
                foreach (var col in wrapCols)
                {
                    var cell = col.GetCellContent(row) as TextBlock;
                    // Cells that are not TextBlocks or that have not been laid out yet (zero
                    // width) are skipped.
                    if (cell == null || cell.ActualWidth <= 0) continue;
                    // Measuring at the fixed width with unlimited height gives the wrapped height.
                    // For example, text wrapping to three lines of 16 each measures 48 and raises
                    // the row from 36 to 48.
                    cell.Measure(new Size(cell.ActualWidth, double.PositiveInfinity));
                    if (cell.DesiredSize.Height > maxH) maxH = cell.DesiredSize.Height;
                }
                // Rounding up avoids fractional heights; for example, a measured 40.2 becomes 41.
                row.MinHeight = Math.Ceiling(maxH);
            }
        }

        /// <summary>
        /// Recursive depth-first walk that yields a matching parent before its descendants and
        /// keeps searching beneath matches, so nested elements of type T are returned too.
        /// </summary>
        private static IEnumerable<T> GetVisualDescendants<T>(DependencyObject parent) where T : DependencyObject
        {
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T t) yield return t;
                foreach (var d in GetVisualDescendants<T>(child)) yield return d;
            }
        }

        // ─── Hide Update ──────────────────────────────────────────────────────

        private void HideUpdate(DriverUpdate update)
        {
            // The device name, not the update object, is added to `_hiddenUpdates` and persisted
            // by SaveConfig.
            if (update == null) return;
            _hiddenUpdates.Add(update.DeviceName);
            SaveConfig();
            // The details panel is closed first if it shows the update being removed.
            if (_detailsUpdate == update) CloseDetailsPanel();
            _driverUpdates.Remove(update);
            RefreshUpdatesDisplay();
            // Counts the remaining entries that can still be updated. For example, 4 left with 1
            // updatable shows "1 update(s) remaining", and 4 left with none shows "All updates
            // applied or hidden."
            var pending = _driverUpdates.Count(u => u.CanUpdate);
            if (_driverUpdates.Count == 0)
            {
                SetUpdateUiState("noresults");
                TxtUpdateStatus.Text = "All drivers are up to date.";
            }
            else
            {
                TxtUpdateStatus.Text = pending > 0 ? $"{pending} update(s) remaining" : "All updates applied or hidden.";
            }
        }

        private void BtnHideUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.DataContext is DriverUpdate u)
                HideUpdate(u);
        }

        // ─── System Restore ───────────────────────────────────────────────────

        private async void BtnCreateRestorePoint_Click(object sender, RoutedEventArgs e)
        {
            // Without admin rights the user may restart elevated; either way this click ends here.
            if (!IsAdmin())
            {
                if (ShowElevationDialog("Creating a system restore point"))
                    RestartAsAdmin();
                return;
            }
            // The button stays disabled across the await, so a second click can't start another
            // creation.
            BtnCreateRestorePoint.IsEnabled = false;
            TxtRestoreStatus.Text = "Creating…";
            TxtRestoreStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(144, 164, 174));
            // Progress messages pass through Dispatcher.Invoke before they touch the status text.
            var ok = await SystemRestoreService.CreateRestorePointAsync(
                "Driver Manager – Manual Restore Point",
                new Progress<string>(msg => Dispatcher.Invoke(() => TxtRestoreStatus.Text = msg)));
            TxtRestoreStatus.Text = ok ? "Restore point created successfully." : "Skipped or unavailable — see log.";
            TxtRestoreStatus.Foreground = ok
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 152, 0));
            BtnCreateRestorePoint.IsEnabled = true;
            // The list is reloaded only after a successful creation, and only after a 3-second
            // pause.
            if (ok)
            {
                await Task.Delay(3000);
                await LoadRestorePointsAsync();
            }
        }

        private async Task LoadRestorePointsAsync()
        {
            RpLoading.Visibility = Visibility.Visible;
            RpEmpty.Visibility   = Visibility.Collapsed;
            // A list that is already visible stays on screen during the reload; any other state is
            // collapsed.
            if (RpItems.Visibility != Visibility.Visible)
                RpItems.Visibility = Visibility.Collapsed;
            var points = await SystemRestoreService.ListDriverManagerRestorePointsAsync(5);
            RpLoading.Visibility = Visibility.Collapsed;
            // An empty result shows the empty-state element instead of the list.
            if (points.Count == 0)
            {
                RpItems.Visibility = Visibility.Collapsed;
                RpEmpty.Visibility = Visibility.Visible;
            }
            else
            {
                RpEmpty.Visibility = Visibility.Collapsed;
                RpItems.ItemsSource = points;
                RpItems.Visibility  = Visibility.Visible;
            }
        }

        /// <summary>
        /// The button is disabled for the whole reload so clicks can't start overlapping loads.
        /// </summary>
        private async void BtnRefreshRestorePoints_Click(object sender, RoutedEventArgs e)
        {
            BtnRefreshRestorePoints.IsEnabled = false;
            await LoadRestorePointsAsync();
            BtnRefreshRestorePoints.IsEnabled = true;
        }

        private void BtnRestoreViaWindows_Click(object sender, RoutedEventArgs e)
        {
            // Acts only when the clicked button's DataContext is a RestorePointInfo, which is the
            // row's item.
            if (sender is not System.Windows.Controls.Button { DataContext: RestorePointInfo rp }) return;

            // No restore point is passed to the wizard. The message gives its description, time
            // and sequence number so the user can pick it there.
            var result = System.Windows.MessageBox.Show(
                $"The Windows System Restore wizard will open.\n\n" +
                $"In the wizard, click \"Choose a different restore point\" if needed,\n" +
                $"then look for:\n\n" +
                $"  \"{rp.Description}\"\n" +
                $"  Created: {rp.CreationTimeDisplay}  (Sequence #{rp.SequenceNumber})\n\n" +
                $"Select it, click Next, and Windows will restart your PC to apply the restore.",
                "Open System Restore",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Information);

            if (result != MessageBoxResult.OK) return;

            // A launch failure is shown in a message box instead of escaping the click handler.
            try
            {
                SystemRestoreService.LaunchRestoreWizard();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Could not open System Restore:\n\n" + ex.Message,
                    "Driver Manager", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ─── Dialogs ──────────────────────────────────────────────────────────

        private bool ShowConfirmDialog(string title, string message,
            string confirmText = "Confirm", string cancelText = "Cancel",
            ConfirmDialogKind kind = ConfirmDialogKind.Warning)
        {
            // The dialog is owned by this window. ShowDialog blocks until it closes, and only then
            // is Confirmed read.
            var dlg = new ConfirmDialog(this, title, message, confirmText, cancelText, kind);
            dlg.ShowDialog();
            return dlg.Confirmed;
        }

        private void ShowAlertDialog(string title, string message, ConfirmDialogKind kind = ConfirmDialogKind.Info)
        {
            // Passes null for the cancel text and ignores the result.
            var dlg = new ConfirmDialog(this, title, message, "OK", null, kind);
            dlg.ShowDialog();
        }

        /// <summary>
        /// Returns true when the user chooses to restart; callers then invoke RestartAsAdmin
        /// themselves.
        /// </summary>
        private bool ShowElevationDialog(string action)
        {
            return ShowConfirmDialog("Administrator Required",
                $"{action} requires administrator privileges.\n\nRestart Driver Manager as Administrator now?",
                "Restart as Admin", "Cancel", ConfirmDialogKind.Warning);
        }

        // ─── Rollback Tab ──────────────────────────────────────────────────

        private void LoadRollbacks()
        {
            // Build a lookup: DeviceName → actual current driver version from the last scan
            var currentVersionByName = _allDrivers
                .GroupBy(d => d.DeviceName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().DriverVersion, StringComparer.OrdinalIgnoreCase);

            // The same collection instances are cleared and refilled, then set again as
            // ItemsSource. The installed-version lookup matches device names case-insensitively,
            // and the first scanned driver wins when several share a name.
            _rollbackBackups.Clear();
            // Only restorable backups are listed. Each one gets the installed version from the
            // last scan.
            foreach (var b in DriverBackupService.ListBackups())
            {
                if (!b.IsRestorable) continue;
                // On a miss `currentVer` stays null, so the backup's current version becomes an
                // empty string.
                currentVersionByName.TryGetValue(b.DriverName, out var currentVer);
                b.CurrentInstalledVersion = currentVer ?? "";
                _rollbackBackups.Add(b);
            }
            RollbackGrid.ItemsSource = _rollbackBackups;
            // The grid and its empty state are always opposite: exactly one of them is visible.
            RollbackEmptyState.Visibility = _rollbackBackups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            RollbackGrid.Visibility = _rollbackBackups.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // History is rebuilt from the stored entries the same way, so it also reflects entries
            // appended by BtnRestoreSelected_Click.
            _updateHistory.Clear();
            foreach (var h in UpdateHistoryService.LoadHistory()) _updateHistory.Add(h);
            HistoryGrid.ItemsSource = _updateHistory;
            HistoryEmptyState.Visibility = _updateHistory.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            HistoryGrid.Visibility = _updateHistory.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            TxtRollbackStatus.Text = "";
        }

        /// <summary>
        /// The null checks cover calls that arrive before the named panels are assigned, such as a
        /// Checked event raised while the XAML is still loading.
        /// </summary>
        private void RollbackSubTab_Checked(object sender, RoutedEventArgs e)
        {
            if (RollbackBackupsPanel == null || RollbackHistoryPanel == null) return;
            // The server-versions sub-tab shows the backups panel; any other state shows history.
            // The label pluralises, for example "1 backup", "3 backups", "1 entry", "0 entries".
            bool isServerVersions = RollbackSubTabServerVersions?.IsChecked == true;
            RollbackBackupsPanel.Visibility = isServerVersions ? Visibility.Visible : Visibility.Collapsed;
            RollbackHistoryPanel.Visibility = isServerVersions ? Visibility.Collapsed : Visibility.Visible;
            TxtRollbackSubInfo.Text = isServerVersions
                ? $"{_rollbackBackups.Count} backup{(_rollbackBackups.Count != 1 ? "s" : "")}"
                : $"{_updateHistory.Count} entr{(_updateHistory.Count != 1 ? "ies" : "y")}";
        }

        /// <summary>
        /// Sets every backup to the header's state. Items.Refresh re-reads the row bindings so the
        /// row checkboxes show the new values.
        /// </summary>
        private void HeaderCheckAllRollbacks_Changed(object sender, RoutedEventArgs e)
        {
            var check = ((System.Windows.Controls.CheckBox)sender).IsChecked == true;
            foreach (var b in _rollbackBackups) b.IsSelected = check;
            RollbackGrid.Items.Refresh();
            UpdateRestoreSelectedButton();
        }

        private void RollbackRowCheck_Changed(object sender, RoutedEventArgs e)
            => UpdateRestoreSelectedButton();

        private void RollbackGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { }

        /// <summary>
        /// The restore button is enabled while at least one backup is checked.
        /// </summary>
        private void UpdateRestoreSelectedButton() =>
            BtnRestoreSelected.IsEnabled = _rollbackBackups.Any(b => b.IsSelected);

        /// <summary>
        /// Restores the checked backups in list order, one at a time, behind a progress overlay,
        /// and records every attempt in the update history.
        /// </summary>
        private async void BtnRestoreSelected_Click(object sender, RoutedEventArgs e)
        {
            var selected = _rollbackBackups.Where(b => b.IsSelected).ToList();
            if (selected.Count == 0) return;
            // The admin check comes after the empty check, so an empty selection never triggers
            // the elevation prompt.
            if (!IsAdmin()) { if (ShowElevationDialog("Restoring drivers")) RestartAsAdmin(); return; }

            // Builds the bullet list; for example, two backups give "• A (1.0)\n• B (2.0)" once
            // the leading bullet is added in the message.
            var names = string.Join("\n• ", selected.Select(b => $"{b.DriverName} ({b.Version})"));
            if (!ShowConfirmDialog($"Restore {selected.Count} Backup{(selected.Count != 1 ? "s" : "")}",
                $"The following drivers will be rolled back:\n\n• {names}\n\nCurrent driver files will be replaced.",
                "Restore", "Cancel", ConfirmDialogKind.Warning)) return;

            TxtRollbackStatus.Text = "";
            TxtRollbackOverlayTitle.Text = $"Restoring {selected.Count} Driver{(selected.Count != 1 ? "s" : "")}";
            TxtRollbackRingIcon.Visibility = Visibility.Collapsed;
            TxtRollbackRingNum.Visibility = Visibility.Visible;
            RollbackLoadingOverlay.Visibility = Visibility.Visible;
            // The overlay shows a numeric counter in the ring instead of the icon while restores
            // run.
            StartRollbackSpinner();

            int done = 0, failed = 0;
            foreach (var backup in selected)
            {
                // Shows the 1-based position of the backup in progress; for example, "2/3" while
                // the second of three runs.
                TxtRollbackRingNum.Text = $"{done + 1}/{selected.Count}";
                TxtRollbackOverlayDriver.Text = backup.DriverName;

                // The pre-restore version is read from the registry only for NonPrinter backups
                // with a device instance ID. Otherwise the history records an empty "before"
                // version.
                string? verBefore = backup.DriverType == "NonPrinter"
                    && !string.IsNullOrEmpty(backup.DeviceInstanceId)
                    ? await Task.Run(() => DriverBackupService.GetRegistryDriverVersion(backup.DeviceInstanceId))
                    : null;

                // Progress messages replace the driver-name line in the overlay.
                var ok = await DriverBackupService.RestoreAsync(backup,
                    new Progress<string>(msg => Dispatcher.Invoke(() => TxtRollbackOverlayDriver.Text = msg)));

                // Every attempt, successful or not, is appended to history before the next backup
                // starts.
                UpdateHistoryService.AppendEntry(new UpdateHistoryEntry
                {
                    DriverName    = backup.DriverName,
                    VersionBefore = verBefore ?? "",
                    VersionAfter  = backup.Version,
                    DriverType    = backup.DriverType,
                    InstalledAt   = DateTime.Now,
                    Source        = "Rollback",
                    Success       = ok,
                    Error         = ok ? null : "Rollback failed — check log for details",
                    InstallMethod = "Rollback"
                });
                if (ok) done++; else failed++;
            }
            StopRollbackSpinner();
            TxtRollbackRingIcon.Visibility = Visibility.Visible;
            TxtRollbackRingNum.Visibility  = Visibility.Collapsed;
            // The driver list is reloaded only when no restore failed. The rollback tab is always
            // reloaded, so current versions and history reflect the attempts.
            var allOk = failed == 0;
            if (allOk)  LoadDriversAsync();
            LoadRollbacks();
            // A single restore is titled with its driver name and version. Several restores use a
            // count, for example "2 of 3 drivers restored".
            var resultTitle   = selected.Count == 1 ? selected[0].DriverName : $"{done} of {selected.Count} drivers restored";
            var resultVersion = selected.Count == 1 ? selected[0].Version    : null;
            ShowRollbackResult(allOk, resultTitle, resultVersion, selected.Count);
            // Clears the selection flags on the restored objects and recomputes the button state.
            foreach (var s in selected) s.IsSelected = false;
            UpdateRestoreSelectedButton();
        }

        private void BtnRefreshRollbacks_Click(object sender, RoutedEventArgs e) => LoadRollbacks();

        private void BtnViewServerVersions_Click(object sender, RoutedEventArgs e)
        {
            // The returned task is discarded; ShowSvrVerDialogAsync handles its own errors.
            if (sender is not System.Windows.Controls.Button { DataContext: DriverBackupInfo backup }) return;
            _ = ShowSvrVerDialogAsync(backup);
        }

        /// <summary>
        /// Each call increments `_svrVerDialogRequest` and keeps its own number. After every await
        /// the call stops if the number has moved on. For example, if A is opened as request 5 and
        /// B as request 6, A's fetch result arrives with 5 ≠ 6 and is ignored.
        /// </summary>
        private async Task ShowSvrVerDialogAsync(DriverBackupInfo backup)
        {
            _svrVerDialogBackup = backup;
            int request = ++_svrVerDialogRequest;
            TxtSvrDlgDriverName.Text  = backup.DriverName;
            TxtSvrDlgInstalledVer.Text = string.IsNullOrEmpty(backup.CurrentInstalledVersion) ? "—" : backup.CurrentInstalledVersion;
            // All states are reset and the old rows cleared before the overlay becomes visible, so
            // a previous driver's list never shows.
            SvrDlgCountBadge.Visibility    = Visibility.Collapsed;
            SvrDlgLoadingState.Visibility  = Visibility.Visible;
            SvrDlgEmptyState.Visibility    = Visibility.Collapsed;
            SvrDlgScroll.Visibility        = Visibility.Collapsed;
            SvrDlgList.Children.Clear();
            SvrVerDialogOverlay.Visibility = Visibility.Visible;

            try
            {
                var results = await DriverServerClient.GetAllServerVersionsForDriversAsync(
                    _driverServerUrl, [backup.DriverName], false);

                if (request != _svrVerDialogRequest) return;
                SvrDlgLoadingState.Visibility = Visibility.Collapsed;

                // A missing key or an empty list both lead to the empty state.
                if (!results.TryGetValue(backup.DriverName, out var list) || list.Count == 0)
                {
                    TxtSvrDlgEmpty.Text = "No versions found for this driver on the server.";
                    SvrDlgEmptyState.Visibility = Visibility.Visible;
                    return;
                }

                // The current version is matched by case-insensitive device name against the last
                // scan. With no match it is empty, and a row is then marked current only if its
                // version string is also empty.
                var currentDriver = _allDrivers.FirstOrDefault(d =>
                    d.DeviceName.Equals(backup.DriverName, StringComparison.OrdinalIgnoreCase));
                var currentVersion = currentDriver?.DriverVersion ?? "";

                TxtSvrDlgCount.Text = $"{list.Count} version{(list.Count != 1 ? "s" : "")} available";
                SvrDlgCountBadge.Visibility = Visibility.Visible;

                foreach (var v in list)
                {
                    bool isCurrent = string.Equals(v.Version, currentVersion, StringComparison.OrdinalIgnoreCase);
                    SvrDlgList.Children.Add(BuildSvrVerRow(v, currentDriver, isCurrent));
                }

                SvrDlgScroll.Visibility = Visibility.Visible;
                // Rows fade in over 200 ms each and start 35 ms apart; with 4 rows the last starts
                // at 105 ms and ends at 305 ms. The request check after each delay stops the
                // staggering for a superseded call.
                foreach (UIElement child in SvrDlgList.Children)
                {
                    // Opacity is set to 0 first so rows don't flash fully visible before their
                    // animation starts.
                    child.Opacity = 0;
                    child.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(200))));
                    await Task.Delay(35);
                    if (request != _svrVerDialogRequest) return;
                }
            }
            catch (Exception ex)
            {
                // Failures are written to the log and shown in the empty-state text in place of
                // the list.
                App.Log($"[SvrVerDialog] Load failed: {ex.Message}");
                SvrDlgLoadingState.Visibility = Visibility.Collapsed;
                TxtSvrDlgEmpty.Text = $"Could not load versions: {ex.Message}";
                SvrDlgEmptyState.Visibility = Visibility.Visible;
            }
        }
    }
}
