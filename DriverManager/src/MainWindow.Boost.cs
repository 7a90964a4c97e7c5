/*
 * Backs the Boost area of the main window. It reads board, BIOS and network details through WMI
 * and NetworkInterface, and it switches between the Clean, Services and Startup panels. The Clean
 * panel scans junk folders on a background task and sums their sizes per category, then shows the
 * results through Dispatcher.Invoke. Cleaning requires admin rights and a confirmation overlay,
 * deletes on a background task, shows a success overlay and then rescans. Services come from WMI
 * into _allServices, and ApplyServiceFilter narrows that list into the grid. The clean actions
 * share _cleanItems and the _cleanScanSB storyboard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using ProgressBar = System.Windows.Controls.ProgressBar;
using MessageBox = System.Windows.MessageBox;
using CheckBox = System.Windows.Controls.CheckBox;
using RadioButton = System.Windows.Controls.RadioButton;
using Border = System.Windows.Controls.Border;
using DataGrid = System.Windows.Controls.DataGrid;

namespace DriverManager
{
    public partial class MainWindow : Window
    {
        // ================================================================
        // STORAGE HELPERS
        // ================================================================
        private static string FallbackMedia(string model, string iface)
        {
            // Only a name hint or the exact, case-sensitive interface string "NVMe" makes a drive
            // an SSD; for example, model "Samsung SSD 970" with iface "SATA" gives "SSD".
            // Everything else, including an empty model, falls through to "HDD".
            if (model.Contains("SSD", StringComparison.OrdinalIgnoreCase) ||
                model.Contains("NVMe", StringComparison.OrdinalIgnoreCase) ||
                iface == "NVMe")
                return "SSD";
            return "HDD";
        }

        // ================================================================
        // SYSTEM INFO HELPERS
        // ================================================================
        private static List<(string, string)> GetMotherboardInfo()
        {
            // Returns label/value rows in display order: board rows first, then BIOS rows. Values
            // missing from WMI show as "—".
            var result = new List<(string, string)>();
            // Any exception stops the queries but keeps the rows already collected, adding an
            // ("Error", message) row at the end.
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Product, SerialNumber FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        result.Add(("Manufacturer", obj["Manufacturer"]?.ToString() ?? "—"));
                        result.Add(("Model", obj["Product"]?.ToString() ?? "—"));
                        string serial = obj["SerialNumber"]?.ToString();
                        // The serial row is left out entirely when WMI reports it blank or
                        // whitespace, rather than being shown as "—".
                        if (!string.IsNullOrWhiteSpace(serial))
                            result.Add(("Serial", serial));
                    }
                }

                using (var searcher = new ManagementObjectSearcher("SELECT SMBIOSBIOSVersion, Manufacturer, ReleaseDate FROM Win32_BIOS"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        result.Add(("BIOS Version", obj["SMBIOSBIOSVersion"]?.ToString() ?? "—"));
                        if (obj["ReleaseDate"] is string rd)
                        {
                            // WMI returns ReleaseDate as a CIM datetime string. The converter
                            // turns it into a DateTime so it can be shown as year-month-day.
                            var dt = ManagementDateTimeConverter.ToDateTime(rd);
                            result.Add(("BIOS Date", dt.ToString("yyyy-MM-dd")));
                        }
                    }
                }
            }
            catch (Exception ex) { result.Add(("Error", ex.Message)); }
            return result;
        }

        /// <summary>
        /// Combines two sources: NetworkInterface supplies IP addresses, and WMI
        /// Win32_NetworkAdapter supplies physical adapter names and MACs. The two are joined by
        /// name, because neither source alone has both.
        /// </summary>
        private static List<(string, string)> GetNetworkInfo()
        {
            var result = new List<(string, string)>();
            try
            {
                // Get NetworkInterface list for IP addresses
                var niCache = new Dictionary<string, (List<string> v4, List<string> v6)>(StringComparer.OrdinalIgnoreCase);
                // Only interfaces that are up and not loopback are cached. The key is the
                // interface Name, compared without regard to case.
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                                n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                {
                    var v4 = new List<string>();
                    var v6 = new List<string>();
                    foreach (var ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        // IPv4 addresses are all kept, but IPv6 link-local addresses are dropped,
                        // so only routable IPv6 addresses are listed.
                        if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            v4.Add(ip.Address.ToString());
                        else if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !ip.Address.IsIPv6LinkLocal)
                            v6.Add(ip.Address.ToString());
                    }
                    // An interface with no kept address is not cached, so an adapter that only has
                    // link-local IPv6 gets no IP rows.
                    if (v4.Count > 0 || v6.Count > 0) niCache[ni.Name] = (v4, v6);
                }

                // Adapter names and MAC from WMI
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name, MACAddress, NetConnectionID FROM Win32_NetworkAdapter WHERE PhysicalAdapter = True AND MACAddress IS NOT NULL"))
                {
                    // idx numbers the adapters in the "Adapter N" labels, and it also records
                    // whether any adapter was listed.
                    int idx = 1;
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        var name = obj["Name"]?.ToString() ?? "Adapter";
                        var mac = obj["MACAddress"]?.ToString() ?? "";
                        var conn = obj["NetConnectionID"]?.ToString() ?? "";

                        result.Add(($"Adapter {idx}", name));
                        if (!string.IsNullOrEmpty(conn))
                            result.Add(("Connection", conn));
                        if (!string.IsNullOrEmpty(mac))
                            result.Add(("MAC Address", mac));

                        // Match NIC by connection name or adapter name
                        var match = niCache.FirstOrDefault(kv =>
                            kv.Key.Equals(conn, StringComparison.OrdinalIgnoreCase) ||
                            name.Contains(kv.Key, StringComparison.OrdinalIgnoreCase));
                        // When no entry matches, FirstOrDefault returns a default pair whose lists
                        // are null. These null checks keep that case from throwing.
                        if (match.Value.v4 != null && match.Value.v4.Count > 0)
                            result.Add(("IPv4", string.Join(", ", match.Value.v4)));
                        // Only the first IPv6 address is shown, while every IPv4 address is joined
                        // with ", ".
                        if (match.Value.v6 != null && match.Value.v6.Count > 0)
                            result.Add(("IPv6", match.Value.v6[0]));

                        idx++;
                        // An empty pair after each adapter serves as a blank separator row between
                        // adapter blocks.
                        result.Add(("", ""));
                    }
                    // idx is still 1 only when the WMI query returned no adapter rows.
                    if (idx == 1) result.Add(("", "No physical adapters found"));
                }
            }
            catch (Exception ex) { result.Add(("Error", ex.Message)); }
            return result;
        }

        // ================================================================
        // BOOST SUB-TAB SWITCHING
        // ================================================================
        private void BoostSubTab_Checked(object sender, RoutedEventArgs e)
        {
            // Returns while the panel fields are still unassigned, which can happen if a checked
            // RadioButton raises this event during window initialization.
            if (BoostPanelClean == null) return;
            // All three panels are hidden first, so exactly one panel ends up visible for a known
            // tag and none for an unknown tag.
            BoostPanelClean.Visibility = Visibility.Collapsed;
            BoostPanelServices.Visibility = Visibility.Collapsed;
            BoostPanelStartup.Visibility = Visibility.Collapsed;
            var tag = (sender as RadioButton)?.Tag as string ?? "";
            switch (tag)
            {
                // Every switch to a tab reloads its data, so returning to a tab always shows fresh
                // results.
                case "Clean": BoostPanelClean.Visibility = Visibility.Visible; LoadCleanScanAsync(); break;
                case "Services": BoostPanelServices.Visibility = Visibility.Visible; LoadServicesAsync(); break;
                case "Startup": BoostPanelStartup.Visibility = Visibility.Visible; LoadStartupApps(); break;
            }
        }

        // ================================================================
        // CLEAN TAB
        // ================================================================
        private void StartCleanAnimation()
        {
            CleanLoadingOverlay.Visibility = Visibility.Visible;
            // The storyboard is built once and reused on later calls, so repeated scans do not add
            // duplicate animations.
            if (_cleanScanSB == null)
            {
                _cleanScanSB = new Storyboard { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
                var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
                // Each dot starts 0.14 s after the previous one. A dot rises 18 units over 0.38 s
                // and reverses, so one pass ends at 0.28 + 0.76 = 1.04 s and then repeats forever.
                var items = new[] { ("Dot1T", 0.0), ("Dot2T", 0.14), ("Dot3T", 0.28) };
                foreach (var (name, begin) in items)
                {
                    var anim = new DoubleAnimation
                    {
                        From = 0,
                        To = -18,
                        Duration = new Duration(TimeSpan.FromSeconds(0.38)),
                        AutoReverse = true,
                        BeginTime = TimeSpan.FromSeconds(begin),
                        EasingFunction = ease
                    };
                    // Target names are resolved in this window's name scope when Begin(this) runs.
                    // This means Dot1T–Dot3T must be named transforms in this window.
                    Storyboard.SetTargetName(anim, name);
                    Storyboard.SetTargetProperty(anim, new System.Windows.PropertyPath(TranslateTransform.YProperty));
                    _cleanScanSB.Children.Add(anim);
                }
            }
            // isControllable: true is what allows StopCleanAnimation to stop this same storyboard
            // later through Stop(this).
            _cleanScanSB.Begin(this, isControllable: true);
        }

        private void StopCleanAnimation()
        {
            _cleanScanSB?.Stop(this);
            CleanLoadingOverlay.Visibility = Visibility.Collapsed;
        }

        private void BtnScanClean_Click(object sender, RoutedEventArgs e)
        {
            LoadCleanScanAsync();
        }

        private void BtnCleanAll_Click(object sender, RoutedEventArgs e)
        {
            CleanAllItems();
        }

        private void BtnCleanItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is CleanItem item)
                CleanSingleItem(item);
        }

        private void LoadCleanScanAsync()
        {
            // Both buttons stay disabled until the background scan reports back, and the size
            // fields show "…" in the meantime.
            BtnScanClean.IsEnabled = BtnCleanAll.IsEnabled = false;
            TxtTempSize.Text = TxtRecycleSize.Text = TxtWuCacheSize.Text = TxtPrefetchSize.Text = "…";
            CleanItemsList.ItemsSource = null;
            StartCleanAnimation();

            // The scan runs off the UI thread because enumerating every file under these folders
            // can take a long time.
            Task.Run(() =>
            {
                var items = new List<CleanItem>();

                // ScanFolder is lazy, so the actual file enumeration happens here, inside AddRange
                // on the background task.
                items.AddRange(ScanFolder("Temp Files", Path.GetTempPath()));
                items.AddRange(ScanFolder("Windows Temp", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp")));
                items.AddRange(ScanFolder("Windows Update Cache", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"SoftwareDistribution\Download")));
                items.AddRange(ScanFolder("System Cache", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch")));

                // Each ready fixed drive contributes its own "Recycle Bin" item, so several items
                // can share that name.
                foreach (var drv in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
                {
                    var recycle = Path.Combine(drv.RootDirectory.FullName, "$Recycle.Bin");
                    items.AddRange(ScanFolder("Recycle Bin", recycle));
                }

                // This sum uses substring matching, so "Temp Files" and "Windows Temp" both count
                // toward temp. For example, 300 MB plus 50 MB gives 350 MB; a category with no
                // items sums to 0.
                long tempBytes = items.Where(i => i.Name.Contains("Temp")).Sum(i => i.Bytes);
                long recycleBytes = items.Where(i => i.Name == "Recycle Bin").Sum(i => i.Bytes);
                long wuBytes = items.Where(i => i.Name.Contains("Windows Update")).Sum(i => i.Bytes);
                long prefetchBytes = items.Where(i => i.Name.Contains("System Cache")).Sum(i => i.Bytes);

                // UI controls may only be touched on the dispatcher thread, so all results are
                // applied in this single invoke.
                Dispatcher.Invoke(() =>
                {
                    StopCleanAnimation();
                    _cleanItems = items;
                    CleanItemsList.ItemsSource = items;
                    TxtTempSize.Text = CleanItem.FormatBytes(tempBytes);
                    TxtRecycleSize.Text = CleanItem.FormatBytes(recycleBytes);
                    TxtWuCacheSize.Text = CleanItem.FormatBytes(wuBytes);
                    TxtPrefetchSize.Text = CleanItem.FormatBytes(prefetchBytes);
                    BtnScanClean.IsEnabled = true;
                    // Clean All is enabled only when at least one folder had a non-zero size.
                    BtnCleanAll.IsEnabled = items.Count > 0;
                });
            });
        }

        /// <summary>
        /// Yields at most one item, which holds the total file size under the folder and all of its
        /// subfolders.
        /// </summary>
        private static IEnumerable<CleanItem> ScanFolder(string name, string path)
        {
            // A missing folder yields nothing, so that category is absent from the list.
            if (!Directory.Exists(path)) yield break;
            long bytes = 0;
            try
            {
                foreach (var f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    // A file that cannot be read, for example because it is locked or access is
                    // denied, is skipped. An error in the enumeration itself ends the count but
                    // keeps the bytes counted so far.
                    try { bytes += new FileInfo(f).Length; } catch { }
                }
            }
            catch { }
            // An empty or unreadable folder yields no item, so it never appears as cleanable.
            if (bytes > 0) yield return new CleanItem(name, path, bytes);
        }

        /// <summary>
        /// Totals the $Recycle.Bin folders across ready fixed drives using the same per-file skip
        /// rules as ScanFolder, and returns 0 when nothing can be read.
        /// </summary>
        private static long GetRecycleBinSize()
        {
            long total = 0;
            try
            {
                foreach (var drv in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
                {
                    var recycle = Path.Combine(drv.RootDirectory.FullName, "$Recycle.Bin");
                    if (Directory.Exists(recycle))
                    {
                        try
                        {
                            foreach (var f in Directory.EnumerateFiles(recycle, "*", SearchOption.AllDirectories))
                            {
                                try { total += new FileInfo(f).Length; } catch { }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return total;
        }

        private void CleanAllItems()
        {
            // Without admin rights nothing is deleted. The user is offered an elevated restart,
            // and the method returns whether or not they accept.
            if (!IsAdmin())
            {
                if (ShowElevationDialog("Cleaning system files"))
                    RestartAsAdmin();
                return;
            }

            // The confirmation text is built from the last scan's results; deletion only starts
            // from BtnConfirmClean_Click.
            long totalBytes = _cleanItems.Sum(i => i.Bytes);
            TxtConfirmDetail.Text = $"This will permanently delete {_cleanItems.Count} item(s) " +
                                    $"totalling {CleanItem.FormatBytes(totalBytes)} from your system.\n\n" +
                                    "This action cannot be undone.";
            CleanConfirmOverlay.Visibility = Visibility.Visible;
        }

        private void BtnConfirmCancel_Click(object sender, RoutedEventArgs e)
        {
            CleanConfirmOverlay.Visibility = Visibility.Collapsed;
        }

        private void BtnConfirmClean_Click(object sender, RoutedEventArgs e)
        {
            CleanConfirmOverlay.Visibility = Visibility.Collapsed;
            // ToList copies the current items, so the background loop works on a fixed set even if
            // a later scan replaces _cleanItems.
            RunCleanAllAsync(_cleanItems.ToList());
        }

        private void RunCleanAllAsync(List<CleanItem> items)
        {
            TxtCleanOverlayTitle.Text = "Cleaning System...";
            TxtCleanOverlaySubtitle.Text = $"0 of {items.Count} items cleaned";
            StartCleanAnimation();

            Task.Run(() =>
            {
                long freedBytes = 0;
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    int idx = i;
                    // Invoke is synchronous, so each progress label is shown before that item's
                    // folder is deleted.
                    Dispatcher.Invoke(() =>
                    {
                        TxtCleanOverlayTitle.Text = "Cleaning: " + item.Name;
                        TxtCleanOverlaySubtitle.Text = $"{idx + 1} of {items.Count} items";
                    });

                    DeleteFolder(item.Path);
                    // freedBytes adds each item's scanned size and does not re-measure the folder
                    // after DeleteFolder.
                    freedBytes += item.Bytes;
                }

                Dispatcher.Invoke(() =>
                {
                    StopCleanAnimation();
                    TxtSuccessTitle.Text = "Cleanup Complete!";
                    TxtSuccessDetail.Text = $"Freed {CleanItem.FormatBytes(freedBytes)} across {items.Count} item(s).";
                    CleanSuccessOverlay.Visibility = Visibility.Visible;
                });
                // After 2.2 s the success overlay is hidden, the loading labels are reset to their
                // scanning text, and a fresh scan runs to show the new sizes.
                Task.Delay(2200).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        CleanSuccessOverlay.Visibility = Visibility.Collapsed;
                        TxtCleanOverlayTitle.Text = "Scanning System...";
                        TxtCleanOverlaySubtitle.Text = "Calculating junk files, please wait";
                        LoadCleanScanAsync();
                    });
                });
            });
        }

        private void CleanSingleItem(CleanItem item)
        {
            // The same admin gate as CleanAllItems applies here, but no confirmation overlay is
            // shown for a single item.
            if (!IsAdmin())
            {
                if (ShowElevationDialog("Cleaning system files"))
                    RestartAsAdmin();
                return;
            }

            TxtCleanOverlayTitle.Text = "Cleaning: " + item.Name;
            TxtCleanOverlaySubtitle.Text = "Please wait...";
            StartCleanAnimation();

            Task.Run(() =>
            {
                DeleteFolder(item.Path);
                long freed = item.Bytes;
                Dispatcher.Invoke(() =>
                {
                    StopCleanAnimation();
                    TxtSuccessTitle.Text = item.Name + " Cleaned!";
                    TxtSuccessDetail.Text = "Freed " + CleanItem.FormatBytes(freed) + ".";
                    CleanSuccessOverlay.Visibility = Visibility.Visible;
                });
                // The single-item flow waits 2 s rather than 2.2 s before hiding the overlay and
                // rescanning.
                Task.Delay(2000).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        CleanSuccessOverlay.Visibility = Visibility.Collapsed;
                        TxtCleanOverlayTitle.Text = "Scanning System...";
                        TxtCleanOverlaySubtitle.Text = "Calculating junk files, please wait";
                        LoadCleanScanAsync();
                    });
                });
            });
        }

        /// <summary>
        /// Empties the folder but keeps the folder itself. Top-level files are deleted one by one,
        /// then each subfolder is deleted recursively.
        /// </summary>
        private static void DeleteFolder(string path)
        {
            try
            {
                foreach (var f in Directory.EnumerateFiles(path))
                {
                    // Each failed delete is skipped on its own, so locked files stay while the
                    // rest are removed.
                    try { System.IO.File.Delete(f); } catch { }
                }
            }
            catch { }
            try
            {
                foreach (var d in Directory.EnumerateDirectories(path))
                {
                    // A subfolder whose recursive delete fails partway is left partly deleted, and
                    // the loop moves on to the next one.
                    try { Directory.Delete(d, recursive: true); } catch { }
                }
            }
            catch { }
        }

        // ================================================================
        // SERVICES TAB
        // ================================================================
        private void LoadServicesAsync()
        {
            // The grid is cleared straight away so stale rows are not shown while WMI is queried.
            ServicesGrid.ItemsSource = null;
            Task.Run(() =>
            {
                List<ServiceItem> items = new List<ServiceItem>();
                try
                {
                    using (var searcher = new ManagementObjectSearcher(
                        "SELECT Name, DisplayName, State, StartMode, Description FROM Win32_Service"))
                    {
                        foreach (ManagementObject obj in searcher.Get())
                        {
                            items.Add(new ServiceItem
                            {
                                ServiceName = obj["Name"]?.ToString() ?? "",
                                DisplayName = obj["DisplayName"]?.ToString() ?? "",
                                StatusText = obj["State"]?.ToString() ?? "",
                                StartupType = obj["StartMode"]?.ToString() ?? "",
                                Description = obj["Description"]?.ToString() ?? ""
                            });
                        }
                        // Rows are sorted by display name; if the query throws partway, the
                        // unsorted partial list is still published below.
                        items = items.OrderBy(i => i.DisplayName).ToList();
                    }
                }
                catch (Exception ex) { App.Log("Services load error: " + ex.Message); }

                // Results go into _allServices, the unfiltered source, and the current search and
                // filter are then reapplied on the UI thread.
                Dispatcher.Invoke(() =>
                {
                    _allServices = items;
                    ApplyServiceFilter();
                });
            });
        }

        private void ApplyServiceFilter()
        {
            // Returns while controls are unassigned, which covers TextChanged or SelectionChanged
            // firing during initialization.
            if (ServicesGrid == null || TxtServiceSearch == null || CboServiceFilter == null) return;
            string search = TxtServiceSearch.Text.Trim();
            // With no selection, the label falls back to "All Services", which matches no case
            // below and leaves the list unfiltered.
            string filter = (CboServiceFilter.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All Services";

            var filtered = _allServices.AsEnumerable();
            // Search is a case-insensitive substring match on either the display name or the
            // service name. For example, "upd" matches any service with "upd" in either name.
            if (!string.IsNullOrEmpty(search))
                filtered = filtered.Where(s =>
                    s.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    s.ServiceName.Contains(search, StringComparison.OrdinalIgnoreCase));

            // State and StartMode are compared exactly as WMI reports them. The combo label
            // "Automatic" therefore maps to the StartMode value "Auto".
            switch (filter)
            {
                case "Running": filtered = filtered.Where(s => s.StatusText == "Running"); break;
                case "Stopped": filtered = filtered.Where(s => s.StatusText == "Stopped"); break;
                case "Automatic": filtered = filtered.Where(s => s.StartupType == "Auto"); break;
                case "Manual": filtered = filtered.Where(s => s.StartupType == "Manual"); break;
                case "Disabled": filtered = filtered.Where(s => s.StartupType == "Disabled"); break;
            }

            // ToList fixes the filtered result, so the grid gets a concrete list rather than a
            // query that is re-run on each enumeration.
            ServicesGrid.ItemsSource = filtered.ToList();
        }

        private void TxtServiceSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyServiceFilter();
        }

        private void CboServiceFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            ApplyServiceFilter();
        }

        private void BtnRefreshServices_Click(object sender, RoutedEventArgs e)
        {
            LoadServicesAsync();
        }

        private void BtnServiceStart_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button Tag carries that row's ServiceItem, which ControlService receives
            // together with the action string.
            if (sender is Button btn && btn.Tag is ServiceItem svc)
                ControlService(svc, "start");
        }

        private void BtnServiceStop_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is ServiceItem svc)
                ControlService(svc, "stop");
        }

        /// <summary>
        /// Restart uses the same Tag lookup as the start and stop buttons and passes the action
        /// string "restart" to ControlService.
        /// </summary>
        private void BtnServiceRestart_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is ServiceItem svc)
                ControlService(svc, "restart");
        }
    }
}
