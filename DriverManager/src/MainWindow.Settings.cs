/*
 * Implements the settings, license and idle-screen parts of the main window, plus the details
 * panel and row menu of the updates list. System details are read from WMI on a background task
 * and then written to the idle page on the UI thread. Settings sub-tabs show one panel at a time
 * and reload that panel's content each time it appears. License activation runs off the UI thread,
 * re-validates locally and then redraws the license panels from the shared license fields.
 * Hidden-update edits, restore-point mode and scan counts are persisted, and `_detailsUpdate`
 * tracks which update the details panel is showing so the double-click and ellipsis handlers can
 * toggle or switch it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using DriverCore;

namespace DriverManager
{
    public partial class MainWindow : Window
    {
        // ---------------------------------------------------------
        // Idle system info loader
        // ---------------------------------------------------------
        private async Task LoadIdleSystemInfoAsync()
        {
            // Any exception, including one from the dispatcher call, is swallowed, so the idle
            // page simply keeps whatever text it already had.
            try
            {
                var (osName, cpu, board, ram) = await Task.Run(() =>
                {
                    // Each value starts with a default and each WMI query has its own try block,
                    // so a failing class leaves only its own field at the default.
                    string osName = "Windows", cpu = "—", board = "—", ram = "—";
                    // Only the first returned object is used; the loop breaks right after it, and
                    // a null Caption keeps the previous value.
                    try { using var s = new System.Management.ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"); foreach (var o in s.Get()) { osName = o["Caption"]?.ToString() ?? osName; break; } } catch { }
                    try { using var s = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_Processor"); foreach (var o in s.Get()) { cpu = o["Name"]?.ToString() ?? cpu; break; } } catch { }
                    try { using var s = new System.Management.ManagementObjectSearcher("SELECT Product FROM Win32_BaseBoard"); foreach (var o in s.Get()) { board = o["Product"]?.ToString() ?? board; break; } } catch { }
                    try
                    {
                        long totalBytes = 0;
                        using var s = new System.Management.ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory");
                        // Capacity is summed over every memory module; for example, two modules of
                        // 8589934592 bytes give 17179869184 bytes in total.
                        foreach (var o in s.Get()) totalBytes += Convert.ToInt64(o["Capacity"]);
                        // Bytes are divided by 1024³ and formatted with "0.##", so 17179869184
                        // becomes "16 GB". If no module reports a capacity, ram stays at its
                        // default.
                        if (totalBytes > 0) ram = $"{totalBytes / (1024.0 * 1024 * 1024):0.##} GB";
                    }
                    catch { }
                    return (osName, cpu, board, ram);
                });

                // Dispatcher.Invoke makes sure the text blocks are set on the UI thread, whatever
                // context the await resumed on.
                Dispatcher.Invoke(() =>
                {
                    IdleSysOs.Text    = osName;
                    IdleSysCpu.Text   = cpu;
                    IdleSysBoard.Text = board;
                    IdleSysRam.Text   = ram;
                });
            }
            catch { }
        }

        // ---------------------------------------------------------
        // Upgrade Now — open pricing page in browser
        // ---------------------------------------------------------
        private void BtnUpgradeNow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any trailing slash is trimmed so that joining the path does not produce a double
                // slash. UseShellExecute lets the shell open the URL in the default browser, and
                // any launch failure is ignored.
                Process.Start(new ProcessStartInfo(_driverServerUrl.TrimEnd('/') + "/home/#pricing")
                {
                    UseShellExecute = true
                });
            }
            catch { }
        }

        // ---------------------------------------------------------
        // Persist scan results to the app state file
        // ---------------------------------------------------------
        private void SaveScanCache()
        {
            try
            {
                // Windows Update entries count only when they carry a WuaUpdate object, and server
                // entries count only when CanUpdate is true. Categories are matched by exact
                // string.
                int wuCount     = _driverUpdates.Count(u => u.Source == UpdateSource.WindowsUpdate && u.WuaUpdate != null);
                int srvCount    = _driverUpdates.Count(u => u.Source == UpdateSource.DriverServer && u.CanUpdate);
                int corrupted   = _driverUpdates.Count(u => u.UpdateCategory == "Corrupted");
                int noDriver    = _driverUpdates.Count(u => u.UpdateCategory == "No Driver Installed");
                // The counts are computed first, so the callback only copies plain integers into
                // the state object's keys. The timestamp uses local time.
                UpdateAppStateFile(obj =>
                {
                    obj["LastScannedAt"]      = DateTime.Now;
                    obj["DriversScannedCount"] = _allDrivers.Count;
                    obj["WuCount"]            = wuCount;
                    obj["SrvCount"]           = srvCount;
                    obj["CorruptedCount"]     = corrupted;
                    obj["NoDriverCount"]      = noDriver;
                });
            }
            catch { }
        }

        /// <summary>
        /// Turns elapsed time into a short label. For example, 90 minutes gives TotalHours 1.5,
        /// which becomes "1 hour ago", and 3 days gives "3 days ago". At seven days or more the
        /// date itself is shown, and a time in the future gives a negative difference, which falls
        /// into "just now".
        /// </summary>
        private static string FormatTimeAgo(DateTime dt)
        {
            var diff = DateTime.Now - dt;
            if (diff.TotalMinutes < 1)  return "just now";
            if (diff.TotalHours   < 1)  return $"{(int)diff.TotalMinutes} min ago";
            if (diff.TotalDays    < 1)  return $"{(int)diff.TotalHours} hour{((int)diff.TotalHours != 1 ? "s" : "")} ago";
            if (diff.TotalDays    < 7)  return $"{(int)diff.TotalDays} day{((int)diff.TotalDays != 1 ? "s" : "")} ago";
            return dt.ToString("MMM d, yyyy");
        }

        private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // If neither the before-install nor the manual radio button is checked, the mode falls
            // back to "Disabled". The field is set before SaveConfig runs so that the saved
            // configuration includes it.
            _restorePointMode = RbRestoreBeforeInstall.IsChecked == true ? "BeforeInstall"
                              : RbRestoreManual.IsChecked        == true ? "Manual" : "Disabled";
            SaveConfig();
            MessageBox.Show("Settings saved.", "Driver Manager", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnVisitWebsite_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo(_driverServerUrl.TrimEnd('/') + "/home/") { UseShellExecute = true });
        }

        private void SettingsSubTab_Checked(object sender, RoutedEventArgs e)
        {
            // A Checked event can fire while the XAML is still being built, before the panels
            // exist, so that early call is skipped.
            if (SettingsPanelGeneral == null) return;
            if (sender is not RadioButton rb) return;

            // The button's Tag picks which one of the four panels is visible. A missing or unknown
            // tag collapses all of them.
            var tag = rb.Tag as string ?? "";
            SettingsPanelGeneral.Visibility = tag == "General" ? Visibility.Visible : Visibility.Collapsed;
            SettingsPanelRestore.Visibility = tag == "Restore"  ? Visibility.Visible : Visibility.Collapsed;
            SettingsPanelHidden.Visibility  = tag == "Hidden"   ? Visibility.Visible : Visibility.Collapsed;
            SettingsPanelLicense.Visibility = tag == "License"  ? Visibility.Visible : Visibility.Collapsed;
            // The restore, hidden and license panels reload their content every time they are
            // shown. The restore-point load is not awaited, so the handler returns right away.
            if (tag == "Restore") LoadRestorePointsAsync();
            if (tag == "Hidden")  RefreshHiddenUpdatesList();
            if (tag == "License") RefreshLicenseDisplay();
        }

        // ---------------------------------------------------------
        // License tab helpers
        // ---------------------------------------------------------
        private void RefreshLicenseDisplay()
        {
            // Both the status text and its colour come from LicenseService for the current return
            // code. The colour string is parsed into a WPF Color.
            TxtLicenseStatus.Text = LicenseService.LicenseLabel(LicenseReturnCode, LicenseRemainingDays);
            TxtLicenseStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                    LicenseService.LicenseBadgeColor(LicenseReturnCode)));

            // Idle page license badge
            if (IdleLicenseStatus != null)
            {
                // Code 1 with 30 days remaining shows "Activated  ·  30 day(s) left". A negative
                // day count drops the count and shows just "Activated", and any code not listed
                // shows "Unknown".
                IdleLicenseStatus.Text = LicenseReturnCode switch {
                    1  => LicenseRemainingDays >= 0 ? $"Activated  ·  {LicenseRemainingDays} day(s) left" : "Activated",
                    2  => $"Trial  ·  {LicenseRemainingDays} day(s) left",
                    0  => "License Expired",
                    -2 => "License Tampered",
                    _  => "Unknown"
                };
                // The upgrade bar is hidden only for code 1; every other code shows it.
                if (IdleUpgradeBar != null)
                    IdleUpgradeBar.Visibility = LicenseReturnCode == 1 ? Visibility.Collapsed : Visibility.Visible;
            }

            // Whether a token is stored decides which view appears: with a token, the info panel
            // replaces the activation form.
            string token = LicenseService.GetLicenseToken();
            if (!string.IsNullOrEmpty(token))
            {
                LicPanelActivate.Visibility = Visibility.Collapsed;
                LicPanelInfo.Visibility     = Visibility.Visible;
                TxtLicTokenDisplay.Text     = MaskToken(token);
                TxtLicStatusDisplay.Text    = LicenseReturnCode == 1 ? (LicenseRemainingDays >= 0 ? $"Activated  ·  {LicenseRemainingDays} day(s) left" : "Activated") :
                                              LicenseReturnCode == 2 ? $"{LicenseRemainingDays} day(s) left" : "Check license";
                // The expiry row is hidden when the date is empty or cannot be parsed, because
                // FormatExpiryDate returns "" in both cases.
                string expiryDisplay = FormatExpiryDate(LicenseExpiryDate);
                LicExpiryPanel.Visibility = string.IsNullOrEmpty(expiryDisplay) ? Visibility.Collapsed : Visibility.Visible;
                TxtLicExpiryDisplay.Text = expiryDisplay;
            }
            else
            {
                LicPanelActivate.Visibility = Visibility.Visible;
                LicPanelInfo.Visibility     = Visibility.Collapsed;
                TxtActivateStatus.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Parses with the invariant culture and reformats the date as day, abbreviated month and
        /// four-digit year. Blank or unparsable input yields an empty string.
        /// </summary>
        private static string FormatExpiryDate(string isoDate)
        {
            if (string.IsNullOrWhiteSpace(isoDate)) return "";
            if (!DateTime.TryParse(isoDate, System.Globalization.CultureInfo.InvariantCulture,
                                   System.Globalization.DateTimeStyles.None, out var dt)) return "";
            return dt.ToString("dd MMM yyyy");
        }

        /// <summary>
        /// Tokens with fewer than four dash-separated groups are returned unchanged. Otherwise the
        /// output is always three XXXX groups plus the last group: "AB12-CD34-EF56-GH78" becomes
        /// "XXXX-XXXX-XXXX-GH78", and a five-group token is also cut down to three masked groups.
        /// </summary>
        private static string MaskToken(string token)
        {
            var parts = token.Split('-');
            if (parts.Length < 4) return token;
            return "XXXX-XXXX-XXXX-" + parts[parts.Length - 1];
        }

        private async void BtnActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            // The entered token is trimmed and upper-cased before it is checked or sent.
            string tok = TxtLicenseToken.Text.Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(tok)) { ShowActivateStatus("Please enter a token.", isError: true); return; }

            // The button stays disabled while activation runs. It is re-enabled only on failure,
            // because on success RefreshLicenseDisplay rebuilds the panels.
            BtnActivateLicense.IsEnabled = false;
            ShowActivateStatus("Activating…", isError: false);

            string serverUrl = AppGuardConfig.ReadServerUrl("http://localhost:5050");
            // Activation runs on a worker thread so the window stays responsive. A return code of
            // 0 is treated as success.
            var (rc, err) = await Task.Run(() => LicenseService.ActivateLicense(
                "DriverManager|Company|v1", tok, App.AppVersion, serverUrl));

            if (rc == 0)
            {
                // After activation succeeds, the license is validated again locally to refresh the
                // shared return code and stored day count.
                LicenseReturnCode = LicenseService.ValidateLicense("DriverManager|Company|v1", "DriverManager", App.AppVersion,
                    out _, out int newRemStored);
                LicenseRemainingDays    = newRemStored;

                // Fetch snapshot + expiry date
                string appHash = LicenseService.GetAppHash("DriverManager|Company|v1");
                // Days fetched from the snapshot replace the stored count only when they are zero
                // or more. The expiry date is always replaced, even by an empty value.
                var (newSnapDays, newSnapExpiry) = await Task.Run(() => App.TryAutoFetchLicense(appHash));
                if (newSnapDays >= 0) LicenseRemainingDays = newSnapDays;
                LicenseExpiryDate = newSnapExpiry;
                RefreshLicenseDisplay();
            }
            else
            {
                // The error text returned by the call is preferred. Without one, the numeric code
                // is shown instead.
                ShowActivateStatus(string.IsNullOrEmpty(err) ? $"Activation failed (code {rc})." : err, isError: true);
                BtnActivateLicense.IsEnabled = true;
            }
        }

        private void ShowActivateStatus(string msg, bool isError)
        {
            TxtActivateStatus.Text       = msg;
            // Errors use a fixed RGB colour. Other messages use the TextSecondary theme resource,
            // which must be a SolidColorBrush for this cast to work.
            TxtActivateStatus.Foreground = isError
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEF, 0x53, 0x50))
                : (System.Windows.Media.SolidColorBrush)FindResource("TextSecondary");
            // An empty message hides the status line entirely.
            TxtActivateStatus.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void BtnBuyNow_Click(object sender, RoutedEventArgs e)
        {
            // The server URL is read from AppGuardConfig with a fallback default, not taken from
            // _driverServerUrl.
            string url = AppGuardConfig.ReadServerUrl("http://localhost:5050").TrimEnd('/') + "/home/#pricing";
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        private void RefreshHiddenUpdatesList()
        {
            // The empty-state text and the list swap visibility based on the hidden-set count.
            HiddenUpdatesEmpty.Visibility = _hiddenUpdates.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            HiddenUpdatesList.Visibility  = _hiddenUpdates.Count  > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Each refresh binds a new alphabetically sorted copy, so the list reflects the set as
            // it is right now.
            HiddenUpdatesList.ItemsSource = _hiddenUpdates.OrderBy(n => n).ToList();
        }

        private void BtnShowUpdateAgain_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button has the hidden update's name as its DataContext. Anything that is
            // not a string is ignored.
            string? name = ((Button)sender).DataContext as string;
            if (name == null) return;
            _hiddenUpdates.Remove(name);
            _fullScanDone = false;   // force fresh scan so it reappears
            SaveConfig();
            RefreshHiddenUpdatesList();
        }

        private void BtnShowAllUpdatesAgain_Click(object sender, RoutedEventArgs e)
        {
            _hiddenUpdates.Clear();
            _fullScanDone = false;   // force fresh scan so all reappear
            SaveConfig();
            RefreshHiddenUpdatesList();
        }

        // ---------------------------------------------------------
        // Updates list — double-click row, ellipsis button, details panel
        // ---------------------------------------------------------

        /// <summary>Double-click a row to open/close the details panel.</summary>
        private void UpdatesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking the update that is already shown closes the panel; any other row
            // opens or switches it. Items are compared by reference, not by value.
            if (UpdatesGrid.SelectedItem is not DriverUpdate update) return;

            if (UpdateDetailsPanel.Visibility == Visibility.Visible &&
                ReferenceEquals(_detailsUpdate, update))
                CloseDetailsPanel();
            else
                ShowDetailsPanel(update);
        }

        /// <summary>Ellipsis button click — opens the context menu for that row.</summary>
        private void BtnEllipsis_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            if (btn.DataContext is not DriverUpdate update) return;

            // If panel is open for a different item, switch to the clicked one first
            if (UpdateDetailsPanel.Visibility == Visibility.Visible && !ReferenceEquals(_detailsUpdate, update))
                ShowDetailsPanel(update);

            // The panel state is read after any switch and captured by the menu's click handler.
            // The label and the action therefore match the state at the moment the menu opened.
            bool detailsShown = UpdateDetailsPanel.Visibility == Visibility.Visible;

            var menu = new ContextMenu
            {
                PlacementTarget = btn,
                Placement       = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                Style           = (Style)FindResource("ThemedContextMenu")
            };

            // The caption and icon glyph are chosen from the same captured state.
            var detailsItem = MakeMenuItem(detailsShown ? "Close Details" : "View Details",
                                           detailsShown ? "\uE8BB" : "\uE946");
            detailsItem.Click += (_, _) => { if (detailsShown) CloseDetailsPanel(); else ShowDetailsPanel(update); };

            menu.Items.Add(detailsItem);
            {
                var otherVersItem = MakeMenuItem("Other Versions", "\uE8A5");
                // The versions dialog is started without being awaited.
                otherVersItem.Click += (_, _) => ShowSvrVerDialogAsync(update);
                menu.Items.Add(otherVersItem);
            }
            var hideItem = MakeMenuItem("Don't show again", "\uED1A", resourceKey: "WarnBannerIcon");
            hideItem.Click += (_, _) => HideUpdate(update);
            menu.Items.Add(new Separator { Style = (Style)FindResource("ThemedSeparator") });
            menu.Items.Add(hideItem);
            // A new menu is built for every click and opened at once below the button.
            menu.IsOpen = true;
        }

        /// <summary>Builds a plain-text summary of the update's key fields.</summary>
        private static string BuildUpdateCopyText(DriverUpdate u) =>
            $"Device:           {u.DeviceName}\n" +
            $"Publisher:        {u.Publisher}\n" +
            $"Current Version:  {u.VersionBeforeDisplay}\n" +
            $"New Version:      {u.NewVersionDisplay}\n" +
            $"Driver Date:      {u.DriverDate}\n" +
            $"Status:           {u.Status}\n" +
            $"Source:           {u.SourceDisplay}\n" +
            $"Size:             {u.SizeDisplay}\n" +
            $"Device ID:        {u.DeviceInstanceId}";

        private void ShowDetailsPanel(DriverUpdate update)
        {
            // Recording the shown item lets the double-click and ellipsis handlers tell whether a
            // click targets the open item or a different one.
            _detailsUpdate = update;

            DetailDeviceName.Text = update.DeviceName;
            DetailPublisher.Text  = string.IsNullOrEmpty(update.Publisher) ? "" : update.Publisher;

            DetailInstalledVersion.Text = update.VersionBeforeDisplay;
            DetailNewVersion.Text       = update.NewVersionDisplay;
            DetailDriverDate.Text       = update.DriverDate;

            // A missing description gets placeholder text in a lighter colour; real text uses a
            // darker one.
            DetailDescription.Text       = string.IsNullOrEmpty(update.Description) ? "No description available." : update.Description;
            DetailDescription.Foreground = string.IsNullOrEmpty(update.Description)
                ? new SolidColorBrush(Color.FromRgb(0xB0, 0xBE, 0xC5))
                : new SolidColorBrush(Color.FromRgb(0x54, 0x6E, 0x7A));

            // Source badge
            DetailSourceText.Text   = update.SourceDisplay;
            // The badge colour is a string on the update, turned into a Brush by BrushConverter.
            DetailSourceBadge.Background = (Brush)new BrushConverter().ConvertFromString(update.SourceBadgeColor);

            // Driver type badge
            if (!string.IsNullOrEmpty(update.DriverType))
            {
                DetailTypeText.Text = update.DriverType;
                DetailTypeBadge.Visibility = Visibility.Visible;
            }
            else
            {
                DetailTypeBadge.Visibility = Visibility.Collapsed;
            }

            // Status badge
            if (!string.IsNullOrEmpty(update.Status) && update.Status != "OK")
            {
                // The status badge appears only for a non-empty status other than "OK".
                DetailStatusText.Text   = update.Status;
                DetailStatusBadge.Background = (Brush)new BrushConverter().ConvertFromString(update.StatusColor);
                DetailStatusBadge.Visibility = Visibility.Visible;
            }
            else
            {
                DetailStatusBadge.Visibility = Visibility.Collapsed;
            }

            // Tech info — clear previous, show loading placeholders
            DetailHardwareId.Text          = "…";
            // Fields are reset to "…" so the previous device's values do not stay visible while
            // the new ones load. The instance path and INF name are filled straight from the
            // update when present.
            DetailCompatibleIds.Text       = "…";
            DetailInstancePath.Text        = !string.IsNullOrEmpty(update.DeviceInstanceId) ? update.DeviceInstanceId : "—";
            DetailClass.Text              = "…";
            DetailClassGuid.Text           = "…";
            DetailManufacturer.Text        = "…";
            DetailProvider.Text           = "…";
            DetailService.Text            = "…";
            DetailInfFile.Text             = !string.IsNullOrEmpty(update.InfFileName) ? update.InfFileName : "…";
            DetailInfSection.Text          = "…";
            DetailSigner.Text              = "…";
            DetailLocation.Text            = "…";
            // The status note is hidden on every open.
            DetailStatusNote.Visibility    = Visibility.Collapsed;

            // Load hardware info asynchronously
            if (!string.IsNullOrEmpty(update.DeviceInstanceId))
                LoadHardwareInfoAsync(update, update.DeviceInstanceId);

            // The hardware load started just above is not awaited, so the panel appears with
            // placeholders first. Without an instance id, nothing replaces those placeholders.
            UpdateDetailsPanel.Visibility = Visibility.Visible;
        }
    }
}
