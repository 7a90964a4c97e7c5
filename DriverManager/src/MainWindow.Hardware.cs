/*
 * Gathers hardware details through WMI and shows them in the hardware view as label/value rows,
 * plus a list of storage disks. LoadHardwareInfoAsync runs the seven collectors on a worker
 * thread, then marshals to the UI thread and fills each StackPanel with PopulateInfoRows and the
 * storage ItemsControl with the disk list. Each collector returns tuples where an empty label
 * marks a header or a separator. The copy handlers rebuild text from the visual tree, so they
 * depend on each data row being a two-child Grid with the label first and the value second. The
 * _hardwareLoaded flag stops a second load; the refresh button clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace DriverManager
{
    public partial class MainWindow
    {
        // ------------------------------------------------------------------ Copy buttons

        private void BtnCopySection_Click(object sender, RoutedEventArgs e)
        {
            // The section key comes from the button's Tag. A missing or non-string Tag becomes "",
            // which matches no section, so the handler returns without copying.
            if (sender is not Button btn) return;
            string section = btn.Tag as string ?? "";

            string text;
            // Storage has no StackPanel of rows; it is read from the ItemsControl's data source
            // instead.
            if (section == "Storage")
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("Storage");
                sb.AppendLine(new string('-', 30));
                // Before the first load ItemsSource is not a StorageDisk sequence, so only the
                // title and the dashed line are copied.
                if (StorageItems.ItemsSource is IEnumerable<StorageDisk> disks)
                    foreach (var d in disks)
                        sb.AppendLine($"  {d.Model}  [{d.MediaType}]  Total: {d.SizeDisplay}  Used: {d.UsedDisplay}  Free: {d.FreeDisplay}");
                text = sb.ToString();
            }
            else
            {
                // Maps each section key to the panel that PopulateInfoRows filled; the second
                // switch below gives the matching heading.
                var panel = section switch
                {
                    "OS"  => OsInfoRows,
                    "CPU" => CpuInfoRows,
                    "RAM" => RamInfoRows,
                    "GPU" => GpuInfoRows,
                    "MB"  => MbInfoRows,
                    "NET" => NetInfoRows,
                    _     => null
                };
                // Unknown keys stop here, so the title switch's fallback to the raw key is only
                // reached for keys already listed.
                if (panel is null) return;
                string title = section switch
                {
                    "OS"  => "Operating System",
                    "CPU" => "Processor (CPU)",
                    "RAM" => "Memory (RAM)",
                    "GPU" => "Graphics (GPU)",
                    "MB"  => "Motherboard / BIOS",
                    "NET" => "Network Adapters",
                    _     => section
                };
                text = ExtractPanelText(title, panel);
            }

            // If the clipboard cannot be set, the handler returns early and the button does not
            // flash.
            try { Clipboard.SetText(text); } catch { return; }

            // Brief flash on the button icon
            if (btn.Content is TextBlock tb)
            {
                // The icon text switches to one fixed color. After 1.5 seconds it is set to a
                // second fixed color, not to its earlier brush.
                tb.Foreground = new SolidColorBrush(Color.FromRgb(46, 125, 50));
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                // Each timer stops itself on its first tick, so the color is restored once per
                // click.
                timer.Tick += (_, _) => { tb.Foreground = new SolidColorBrush(Color.FromRgb(144, 164, 174)); timer.Stop(); };
                timer.Start();
            }
        }

        /// <summary>
        /// Turns one info panel back into plain text: the title, a 30-dash rule, then one indented
        /// line per label/value row.
        /// </summary>
        private static string ExtractPanelText(string title, StackPanel panel)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(title);
            sb.AppendLine(new string('-', 30));

            // Only Grids with exactly a label and a value TextBlock count, which matches the rows
            // PopulateInfoRows builds. Header TextBlocks and spacer Borders are skipped.
            // {lbl.Text,-20} left-pads the label to 20 characters; longer labels are kept whole.
            foreach (var child in panel.Children)
            {
                // Each row is a Grid with two TextBlocks: label + value
                if (child is Grid grid && grid.Children.Count == 2 &&
                    grid.Children[0] is TextBlock lbl && grid.Children[1] is TextBlock val &&
                    !string.IsNullOrEmpty(lbl.Text))
                    sb.AppendLine($"  {lbl.Text,-20} {val.Text}");
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------ Copy hardware

        private void BtnCopyHardware_Click(object sender, RoutedEventArgs e)
        {
            // Any failure while building the text or setting the clipboard is swallowed, and the
            // button keeps its normal content.
            try
            {
                string text = BuildHardwareCopyText();
                Clipboard.SetText(text);

                // Flash the button briefly
                var copiedPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                // The button content is swapped for a temporary icon and "Copied!" label, built in
                // code from a Segoe MDL2 Assets glyph.
                copiedPanel.Children.Add(new TextBlock { Text = "\uE8FB", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
                copiedPanel.Children.Add(new TextBlock { Text = "Copied!", VerticalAlignment = VerticalAlignment.Center });
                BtnCopyHardware.Content = copiedPanel;

                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                // After two seconds the timer stops and rebuilds the normal "Copy All" content
                // from scratch, because the original content object was replaced.
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    var copyPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                    copyPanel.Children.Add(new TextBlock { Text = "\uE8C8", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
                    copyPanel.Children.Add(new TextBlock { Text = "Copy All", VerticalAlignment = VerticalAlignment.Center });
                    BtnCopyHardware.Content = copyPanel;
                };
                timer.Start();
            }
            catch { }
        }

        // ------------------------------------------------------------------ Data loading

        private void BtnRefreshHardware_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the flag is what lets LoadHardwareInfoAsync run again; without it the
            // refresh would return at once.
            _hardwareLoaded = false;
            LoadHardwareInfoAsync();
        }

        /// <summary>
        /// Despite the name, this returns void and does not wait. It starts a background task and
        /// returns while the data is still being collected.
        /// </summary>
        private void LoadHardwareInfoAsync()
        {
            // The flag is set before the task starts, so a second call during a load also returns.
            // It stays true after the load finishes, until refresh clears it.
            if (_hardwareLoaded) return;
            _hardwareLoaded = true;

            TxtHardwareSubtitle.Text = "Loading system information...";
            BtnRefreshHardware.IsEnabled = false;

            // The WMI queries block, so they run on a thread-pool thread, one after another in
            // this order. Each collector catches its own errors and still returns a list, so the
            // UI step below is still reached.
            Task.Run(() =>
            {
                var os      = GetOsInfo();
                var cpu     = GetCpuInfo();
                var ram     = GetRamInfo();
                var gpu     = GetGpuInfo();
                var storage = GetStorageInfo();
                var mb      = GetMotherboardInfo();
                var net     = GetNetworkInfo();

                // WPF elements can only be touched on their owning thread. Invoke runs this block
                // on the UI thread, and the worker waits for it to finish.
                Dispatcher.Invoke(() =>
                {
                    PopulateInfoRows(OsInfoRows,  os);
                    PopulateInfoRows(CpuInfoRows, cpu);
                    PopulateInfoRows(RamInfoRows, ram);
                    PopulateInfoRows(GpuInfoRows, gpu);
                    StorageItems.ItemsSource = storage;
                    PopulateInfoRows(MbInfoRows,  mb);
                    PopulateInfoRows(NetInfoRows, net);

                    TxtHardwareSubtitle.Text  = "Complete system configuration";
                    BtnRefreshHardware.IsEnabled = true;
                });
            });
        }

        /// <summary>
        /// Rebuilds a panel from scratch from the collector tuples. A non-empty label makes a
        /// clickable two-column row. An empty label with text makes a header, and an empty label
        /// with no text makes a one-pixel divider, which GetGpuInfo emits between adapters.
        /// </summary>
        private static void PopulateInfoRows(StackPanel panel, List<(string Label, string Value)> rows)
        {
            // Clearing first means a refresh replaces the old rows rather than adding to them.
            panel.Children.Clear();

            foreach (var (label, value) in rows)
            {
                if (string.IsNullOrEmpty(label))
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Group / sub-group header
                        var header = new TextBlock
                        {
                            Text       = value,
                            FontSize   = 12,
                            Margin     = new Thickness(0, 0, 0, 7)
                        };
                        header.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
                        panel.Children.Add(header);
                    }
                    else
                    {
                        // Spacer between GPU entries
                        var spacer = new Border
                        {
                            Height     = 1,
                            Margin     = new Thickness(0, 4, 0, 8)
                        };
                        spacer.SetResourceReference(Border.BackgroundProperty, "BorderLight");
                        panel.Children.Add(spacer);
                    }
                    continue;
                }

                // Regular label : value row
                var row = new Grid { Margin = new Thickness(0, 0, 0, 6), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Click to copy" };
                // The label column is fixed at 118 pixels and the value column takes the rest, so
                // long values wrap under their own column.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var lbl = new TextBlock
                {
                    Text            = label,
                    FontSize        = 11,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin          = new Thickness(0, 1, 8, 0)
                };
                lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");

                var val = new TextBlock
                {
                    Text           = value,
                    FontSize       = 12,
                    FontWeight     = FontWeights.SemiBold,
                    TextWrapping   = TextWrapping.Wrap
                };
                val.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");

                // Keeps this row's value for the click handler, which copies only the value, not
                // the label.
                var copyVal = value; // capture for closure
                // Clicking anywhere on the row copies the value and tints the value text for one
                // second. If the clipboard call throws, nothing changes.
                row.MouseLeftButtonUp += (_, _) =>
                {
                    try { Clipboard.SetText(copyVal); } catch { return; }
                    // Visual flash: briefly turn value text blue then restore
                    val.Foreground = new SolidColorBrush(Color.FromRgb(2, 136, 209));
                    var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    timer.Tick += (_, _) =>
                    {
                        // Restores the theme resource reference rather than a fixed brush, so the
                        // text follows the current "TextPrimary" resource again.
                        val.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
                        timer.Stop();
                    };
                    timer.Start();
                };

                // The label stays in column 0 by default. The add order below makes the label
                // Children[0] and the value Children[1], which is the layout both copy routines
                // read.
                Grid.SetColumn(val, 1);
                row.Children.Add(lbl);
                row.Children.Add(val);
                panel.Children.Add(row);
            }
        }

        /// <summary>
        /// Builds the "Copy All" text from every section, in a fixed order, each as a "=== title
        /// ===" block followed by a blank line. It reads the displayed panels rather than querying
        /// WMI again, so it copies what is on screen; before the first load the panels hold no
        /// rows.
        /// </summary>
        private string BuildHardwareCopyText()
        {
            var sb = new StringBuilder();

            // Reconstruct sections from panel children
            void AppendPanel(string title, StackPanel panel)
            {
                sb.AppendLine($"=== {title} ===");
                foreach (var child in panel.Children)
                {
                    // Unlike ExtractPanelText, this does not check the label for empty text. The
                    // rows PopulateInfoRows builds always have a non-empty label, so the output is
                    // the same for those rows.
                    if (child is Grid g && g.Children.Count == 2 &&
                        g.Children[0] is TextBlock lbl && g.Children[1] is TextBlock val)
                        sb.AppendLine($"  {lbl.Text,-20} {val.Text}");
                }
                sb.AppendLine();
            }

            AppendPanel("Operating System",   OsInfoRows);
            AppendPanel("Processor (CPU)",    CpuInfoRows);
            AppendPanel("Memory (RAM)",       RamInfoRows);
            AppendPanel("Graphics (GPU)",     GpuInfoRows);
            AppendPanel("Motherboard / BIOS", MbInfoRows);
            AppendPanel("Network Adapters",   NetInfoRows);

            // Storage disks from ItemsControl
            if (StorageItems.ItemsSource is IEnumerable<StorageDisk> disks)
            {
                // The Storage block is added only once ItemsSource holds StorageDisk items;
                // otherwise the text ends after Network Adapters.
                sb.AppendLine("=== Storage ===");
                foreach (var d in disks)
                    sb.AppendLine($"  {d.Model}  [{d.MediaType}]  Total: {d.SizeDisplay}  Used: {d.UsedDisplay}  Free: {d.FreeDisplay}");
                sb.AppendLine();
            }

            return sb.ToString();
        }

        // ------------------------------------------------------------------ WMI helpers

        private static List<(string, string)> GetOsInfo()
        {
            // Each collector below returns an empty list when its query finds nothing. If the
            // query throws, it returns whatever rows were built plus an "Error" row with the
            // message.
            var rows = new List<(string, string)>();
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT Caption, Version, BuildNumber, OSArchitecture, LastBootUpTime, FreePhysicalMemory, TotalVisibleMemorySize FROM Win32_OperatingSystem");
                foreach (ManagementObject obj in searcher.Get())
                {
                    rows.Add(("OS",           obj["Caption"]?.ToString() ?? "—"));
                    rows.Add(("Version",      $"{obj["Version"]}  (Build {obj["BuildNumber"]})"));
                    rows.Add(("Architecture", obj["OSArchitecture"]?.ToString() ?? "—"));

                    // LastBootUpTime arrives as a WMI DMTF date string, which the converter turns
                    // into a local DateTime. If it is missing or not a string, the boot and uptime
                    // rows are left out.
                    if (obj["LastBootUpTime"] is string boot)
                    {
                        var dt = ManagementDateTimeConverter.ToDateTime(boot);
                        var up = DateTime.Now - dt;
                        rows.Add(("Last Boot", dt.ToString("MMM d, HH:mm")));
                        // TotalHours is truncated, not rounded. For example, an uptime of 50 hours
                        // 5 minutes gives TotalHours of about 50.08, shown as "50h 5m".
                        rows.Add(("Uptime",    $"{(int)up.TotalHours}h {up.Minutes}m"));
                    }

                    // These two counts are in kilobytes, so dividing twice by 1024 gives GB. For
                    // example, 16,777,216 KB total with 8,388,608 KB free shows "8.0 GB / 16.0
                    // GB".
                    if (obj["TotalVisibleMemorySize"] is ulong total &&
                        obj["FreePhysicalMemory"]     is ulong free)
                    {
                        double usedGb  = (total - free) / 1024.0 / 1024.0;
                        double totalGb = total / 1024.0 / 1024.0;
                        rows.Add(("RAM Usage", $"{usedGb:F1} GB / {totalGb:F1} GB"));
                    }
                }
            }
            catch (Exception ex) { rows.Add(("Error", ex.Message)); }
            return rows;
        }

        private static List<(string, string)> GetCpuInfo()
        {
            var rows = new List<(string, string)>();
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, L2CacheSize, L3CacheSize, Architecture FROM Win32_Processor");
                foreach (ManagementObject obj in searcher.Get())
                {
                    // Processor names can carry padding spaces, so the name is trimmed.
                    rows.Add(("Name",            obj["Name"]?.ToString()?.Trim() ?? "—"));
                    rows.Add(("Cores / Threads", $"{obj["NumberOfCores"]} Cores  ·  {obj["NumberOfLogicalProcessors"]} Threads"));

                    // MaxClockSpeed is in MHz; for example, 3600 shows as "3.60 GHz".
                    if (obj["MaxClockSpeed"] is uint clk)
                        rows.Add(("Base Speed", $"{clk / 1000.0:F2} GHz"));

                    // Cache sizes are in KB and formatted with no decimals; for example, 2048
                    // shows as "2 MB".
                    if (obj["L2CacheSize"] is uint l2)
                        rows.Add(("L2 Cache", $"{l2 / 1024.0:F0} MB"));

                    // A zero L3 size is treated as no L3 cache, and its row is left out.
                    if (obj["L3CacheSize"] is uint l3 && l3 > 0)
                        rows.Add(("L3 Cache", $"{l3 / 1024.0:F0} MB"));

                    // Code 9 maps to x64 and 5 to ARM. Every other code, and a missing value,
                    // shows as x86.
                    string arch = (obj["Architecture"] as ushort?) switch { 9 => "x64", 5 => "ARM", _ => "x86" };
                    rows.Add(("Architecture", arch));
                }
            }
            catch (Exception ex) { rows.Add(("Error", ex.Message)); }
            return rows;
        }

        private static List<(string, string)> GetRamInfo()
        {
            var rows = new List<(string, string)>();
            try
            {
                long totalBytes = 0;
                int  count      = 0;
                uint maxSpeed   = 0;
                string type     = "—";

                using var searcher = new ManagementObjectSearcher(
                    "SELECT Capacity, Speed, SMBIOSMemoryType, DeviceLocator FROM Win32_PhysicalMemory");
                foreach (ManagementObject obj in searcher.Get())
                {
                    // Capacity is summed in bytes; for example, two modules of 8,589,934,592 bytes
                    // give "16.0 GB". Speed keeps the highest value seen, and the type comes from
                    // the first module that reports one.
                    if (obj["Capacity"] is ulong cap) totalBytes += (long)cap;
                    if (obj["Speed"]    is uint  spd) { if (spd > maxSpeed) maxSpeed = spd; }
                    if (obj["SMBIOSMemoryType"] is uint t && type == "—")
                        type = t switch { 20 => "DDR", 21 => "DDR2", 24 => "DDR3", 26 => "DDR4", 34 => "DDR5", _ => $"Type {t}" };
                    // Every module is counted, even one that reports no capacity or speed.
                    count++;
                }

                // With no modules, this shows "0.0 GB", the type "—", no Speed row, and "0"
                // sticks.
                rows.Add(("Total",  $"{totalBytes / 1024.0 / 1024.0 / 1024.0:F1} GB"));
                rows.Add(("Type",   type));
                if (maxSpeed > 0) rows.Add(("Speed", $"{maxSpeed} MHz"));
                rows.Add(("Sticks", $"{count}"));
            }
            catch (Exception ex) { rows.Add(("Error", ex.Message)); }
            return rows;
        }

        private static List<(string, string)> GetGpuInfo()
        {
            var rows = new List<(string, string)>();
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT Name, AdapterRAM, DriverVersion, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController");
                // A ("", "") tuple goes before each adapter after the first, and PopulateInfoRows
                // draws it as a divider line.
                bool first = true;
                foreach (ManagementObject obj in searcher.Get())
                {
                    if (!first) rows.Add(("", ""));
                    first = false;

                    rows.Add(("Name", obj["Name"]?.ToString() ?? "—"));

                    // AdapterRAM is in bytes and shown in GB. The row is left out when the value
                    // is zero or not a uint.
                    if (obj["AdapterRAM"] is uint vram && vram > 0)
                        rows.Add(("VRAM", $"{vram / 1024.0 / 1024.0 / 1024.0:F1} GB"));

                    rows.Add(("Driver", obj["DriverVersion"]?.ToString() ?? "—"));

                    // Only the width is tested against zero. The refresh rate is optional; for
                    // example, 1920, 1080 and 60 show as "1920 × 1080 @ 60 Hz".
                    if (obj["CurrentHorizontalResolution"] is uint w &&
                        obj["CurrentVerticalResolution"]   is uint h && w > 0)
                    {
                        string hz = obj["CurrentRefreshRate"] is uint r ? $" @ {r} Hz" : "";
                        rows.Add(("Resolution", $"{w} × {h}{hz}"));
                    }
                }
            }
            catch (Exception ex) { rows.Add(("Error", ex.Message)); }
            return rows;
        }

        /// <summary>
        /// Builds one StorageDisk per Win32_DiskDrive entry. Interface and media type come from the
        /// storage namespace when the model name matches, and free space is summed from the logical
        /// drives on each physical disk. If a later phase throws, the error is logged and the disks
        /// added so far are returned.
        /// </summary>
        private static List<StorageDisk> GetStorageInfo()
        {
            var disks = new List<StorageDisk>();
            try
            {
                // Phase 1 (preferred): Storage management namespace gives us the REAL bus type.
                // NVMe drives report BusType=17 here; SATA drives report BusType=11.
                // MediaType (4=SSD, 3=HDD) is also authoritative.
                // Keyed by model name.
                var byModel = new Dictionary<string, (string iface, string media)>(StringComparer.OrdinalIgnoreCase);
                // This inner catch swallows any failure to connect to or query the storage
                // namespace. byModel then stays empty, and every disk uses the fallback interface
                // and media below.
                try
                {
                    var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
                    scope.Connect();
                    using var storSearcher = new ManagementObjectSearcher(
                        scope, new ObjectQuery("SELECT Model, BusType, MediaType FROM MSFT_PhysicalDisk"));
                    foreach (ManagementObject obj in storSearcher.Get())
                    {
                        string model = obj["Model"]?.ToString()?.Trim() ?? "";
                        // A missing BusType or MediaType becomes 0, which maps to "Unknown" and to
                        // an empty media string.
                        ushort busType   = obj["BusType"]   is ushort b ? b : (ushort)0;
                        ushort mediaType = obj["MediaType"] is ushort m ? m : (ushort)0;

                        string iface = busType switch
                        {
                            17 => "NVMe",
                            11 => "SATA",
                            3  => "ATA",
                            7  => "USB",
                            10 => "SAS",
                            1  => "SCSI",
                            _  => "Unknown"
                        };
                        string media = mediaType switch { 3 => "HDD", 4 => "SSD", _ => "" };
                        // Blank models are not stored. If two disks report the same model name,
                        // the later one's values replace the earlier.
                        if (!string.IsNullOrEmpty(model))
                            byModel[model] = (iface, media);
                    }
                }
                catch { }

                // Phase 2: map each partition DeviceID → physical DiskIndex
                var partToDiskIndex = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
                // Partition DeviceID strings become the keys used to match partitions in the next
                // phase.
                using var partSearcher = new ManagementObjectSearcher(
                    "SELECT DeviceID, DiskIndex FROM Win32_DiskPartition");
                foreach (ManagementObject obj in partSearcher.Get())
                {
                    string devId = obj["DeviceID"]?.ToString() ?? "";
                    if (obj["DiskIndex"] is uint idx)
                        partToDiskIndex[devId] = idx;
                }

                // Phase 3: aggregate free space per physical disk
                // Win32_LogicalDiskToPartition links logical drives (C:, D:) to partitions
                var freeByDisk = new Dictionary<uint, long>();
                using var ltpSearcher = new ManagementObjectSearcher(
                    "SELECT Antecedent, Dependent FROM Win32_LogicalDiskToPartition");
                foreach (ManagementObject obj in ltpSearcher.Get())
                {
                    string antecedent = obj["Antecedent"]?.ToString() ?? "";
                    string dependent  = obj["Dependent"]?.ToString() ?? "";

                    // The first quoted part of the Antecedent reference is taken as the partition
                    // DeviceID. The Dependent must contain a quoted single letter and colon, such
                    // as "C:".
                    var devMatch    = Regex.Match(antecedent, @"""([^""]+)""");
                    var driveMatch  = Regex.Match(dependent,  @"""([A-Z]:)""");

                    if (devMatch.Success && driveMatch.Success &&
                        partToDiskIndex.TryGetValue(devMatch.Groups[1].Value, out uint diskIdx))
                    {
                        // A separate FreeSpace query runs for each linked drive letter. Free bytes
                        // from every drive on the same physical disk are added to that disk's
                        // total.
                        using var freeSearcher = new ManagementObjectSearcher(
                            "SELECT FreeSpace FROM Win32_LogicalDisk WHERE DeviceID='" + driveMatch.Groups[1].Value + "'");
                        foreach (ManagementObject freeObj in freeSearcher.Get())
                        {
                            if (freeObj["FreeSpace"] is ulong free)
                                freeByDisk[diskIdx] = freeByDisk.GetValueOrDefault(diskIdx, 0) + (long)free;
                        }
                    }
                }

                // Phase 4: Win32_DiskDrive for model + size, enriched by model-name lookup from Phase 1
                using var diskSearcher = new ManagementObjectSearcher(
                    "SELECT Model, Size, Index FROM Win32_DiskDrive");
                foreach (ManagementObject obj in diskSearcher.Get())
                {
                    // A missing size becomes 0 bytes, a missing model becomes "Unknown Disk", and
                    // a missing Index becomes 0.
                    long sizeBytes = obj["Size"] is ulong size ? (long)size : 0;
                    string model   = obj["Model"]?.ToString()?.Trim() ?? "Unknown Disk";
                    uint diskIndex = obj["Index"] is uint idx ? idx : 0;

                    // Prefer bus type from Storage namespace (by model name); fall back to string heuristics
                    byModel.TryGetValue(model, out var meta);
                    // When the model is not in byModel, meta is the default tuple and its iface is
                    // null, so the name-based fallback is used.
                    string iface = meta.iface  ?? FallbackInterface(model);
                    // An empty media string, whether from an unmatched model or an unrecognised
                    // MediaType, falls back to FallbackMedia, which takes the model and the chosen
                    // interface.
                    string media = !string.IsNullOrEmpty(meta.media) ? meta.media
                                   : FallbackMedia(model, iface);

                    // Disks with no linked drive letter get 0 free bytes.
                    freeByDisk.TryGetValue(diskIndex, out long freeBytes);

                    disks.Add(new StorageDisk { Model = model, MediaType = media, Interface = iface, SizeBytes = sizeBytes, FreeBytes = freeBytes });
                }
            }
            catch (Exception ex) { App.Log("Storage info error: " + ex.Message); }
            return disks;
        }

        /// <summary>
        /// Name-based guess used when the storage namespace had no match: a model containing "NVMe"
        /// in any letter case gives "NVMe", and anything else gives "SATA".
        /// </summary>
        private static string FallbackInterface(string model)
        {
            if (model.Contains("NVMe", StringComparison.OrdinalIgnoreCase)) return "NVMe";
            return "SATA";
        }
    }
}
