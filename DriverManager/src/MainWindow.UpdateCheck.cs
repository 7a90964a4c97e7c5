/*
 * Collects driver updates from Windows Update and a driver server, merges them into one updates
 * list and shows that list a page at a time. The settings dialog replaces the excluded hardware
 * IDs and the server URL, saves the URL to a JSON preferences file, then clears the list and
 * starts a new check on a pool thread. The check runs a Windows Update search, then a printer
 * query and a non-printer query to the server, refreshing the grid through the Dispatcher after
 * each stage. It ends by matching problem devices against the server rows and reporting the ones
 * that have no update. Paging state is shared by the pager clicks and RefreshUpdatesDisplay, which
 * also drops rows whose device carries an excluded hardware ID.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Win32;
using System.Net.Http;

namespace DriverManager;

public partial class MainWindow : Window
{
    // -- Collections (two-tab split) -------------------------------------
    private List<DriverInfo> _driverProblems      = new();   // Tab 1: error code / missing
    private readonly List<DriverInfo> _driverInventory = new();   // Tab 2: all other drivers
    private List<DriverInfo> _filteredInventory   = new();   // Tab 2 search results

    // -- Updates tab state -----------------------------------------------
    private List<DriverUpdate> _filteredUpdates = new();
    /// <summary>
    /// The page count is the row count divided by this size, rounded up, and never less than 1. For
    /// example, 51 rows give ceiling(2.04) = 3 pages.
    /// </summary>
    private const int UpdatesPageSize = 25;
    /// <summary>
    /// The page number is 1-based, and RefreshUpdatesDisplay clamps it to the current page count.
    /// </summary>
    private int _updatesCurrentPage = 1;
    private bool _isDownloading;
    /// <summary>
    /// The settings dialog replaces these IDs as a whole. RefreshUpdatesDisplay compares them to
    /// device hardware IDs case-insensitively, and the excluded menu can remove single entries.
    /// </summary>
    private readonly List<string> _excludedHardwareIds = new();
    /// <summary>
    /// Gives other types the same list through a read-only interface.
    /// </summary>
    internal IReadOnlyList<string> ExcludedHardwareIds => _excludedHardwareIds;

    /// <summary>
    /// Changes apply only when the dialog returns true. Cancelling or closing it leaves the
    /// exclusions, the URL and the current rows untouched.
    /// </summary>
    private void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        var win = new SettingsWindow { Owner = this };
        if (win.ShowDialog() == true)
        {
            // Save excluded hardware IDs
            _excludedHardwareIds.Clear();
            // The old exclusions are replaced, not merged, with the text of each list box item.
            foreach (var item in win.ExcludedListBox.Items)
                _excludedHardwareIds.Add(item!.ToString()!);

            _driverServerUrl = win.DriverServerUrl;

            // Persist driver server URL
            SaveDriverServerUrl();
            TxtServerUrl.Text  = _driverServerUrl;
            // Trimming the trailing slash first means a URL typed with or without a final slash
            // yields exactly one slash before home/.
            TxtWebsiteUrl.Text = _driverServerUrl.TrimEnd('/') + "/home/";

            // Apply: re-run update check so excluded IDs take effect
            _driverUpdates.Clear();
            RefreshUpdatesDisplay();
            // The check is fire-and-forget on a pool thread, so the Windows Update search does not
            // freeze the window. Its own catch and finally blocks deal with errors and the summary.
            _ = Task.Run(CheckUpdatesAsync);
        }
    }

    /// <summary>
    /// Reads any existing preferences file so that its other settings are kept, changes only the
    /// server URL, and writes the whole object back indented. A null deserialization result becomes
    /// a fresh object. Any read, parse or write error is caught and ignored, so the URL is then not
    /// persisted but the caller carries on.
    /// </summary>
    private void SaveDriverServerUrl()
    {
        try
        {
            var prefsDir  = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MyTools");
            var prefsPath = Path.Combine(prefsDir, "DriverManager.prefs.json");
            var prefs = File.Exists(prefsPath)
                ? JsonSerializer.Deserialize<ToolsPreferences>(File.ReadAllText(prefsPath)) ?? new()
                : new ToolsPreferences();
            prefs.DriverServerUrl = _driverServerUrl;
            // Creates the folder before the first write. The call does nothing if the folder
            // already exists.
            Directory.CreateDirectory(prefsDir);
            File.WriteAllText(prefsPath, JsonSerializer.Serialize(prefs, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// Each stage has its own try block, so a failing Windows Update search or server query does
    /// not stop the later stages. updateError holds a failure outside the stages, wuError holds the
    /// Windows Update message, and serverError keeps the first server message.
    /// </summary>
    private async Task CheckUpdatesAsync()
    {
        Exception? updateError = null;
        string? wuError = null, serverError = null;

        try
        {
            // ── 1. Windows Update API ─────────────────────────────────────
            try
            {
                // A null type means the COM class is not registered. The throw sends control to
                // the stage's catch, which records it as wuError while the server stages still
                // run.
                var wuaType = Type.GetTypeFromProgID("Microsoft.Update.Session")
                    ?? throw new InvalidOperationException("Windows Update API unavailable.");
                dynamic session = Activator.CreateInstance(wuaType)!;
                session.ClientApplicationID = "DriverManager";
                dynamic searcher = session.CreateUpdateSearcher();
                // The criteria ask only for driver updates that are not installed yet.
                dynamic results  = searcher.Search("Type='Driver' AND IsInstalled=0");

                // Map every hardware ID of the installed devices to its driver for matching
                var driversByHardwareId = new Dictionary<string, DriverInfo>(StringComparer.OrdinalIgnoreCase);
                foreach (var d in _allDrivers)
                {
                    if (string.IsNullOrEmpty(d.DeviceInstanceId)) continue;
                    // TryAdd keeps the first driver seen for a hardware ID that several devices
                    // share, so later devices with that ID cannot be matched through it.
                    foreach (var hwId in GetHardwareIdsFromRegistry(d.DeviceInstanceId))
                        driversByHardwareId.TryAdd(hwId, d);
                }

                for (int i = 0; i < results.Updates.Count; i++)
                {
                    dynamic u = results.Updates[i];
                    string name = (string)u.Title ?? "";
                    string provider = "";
                    string version = "";
                    string description = "";
                    string hardwareId = "";
                    // A missing download size counts as 0 bytes.
                    long maxBytes = (long)(u.MaxDownloadSize ?? 0L);
                    
                    // Each driver property is read in its own try block. A property the update
                    // object lacks leaves that field empty instead of dropping the update.
                    try { provider = u.DriverProvider ?? ""; } catch { }
                    try { version = u.DriverVersion ?? ""; } catch { }
                    try { description = u.Description ?? ""; } catch { }
                    try { hardwareId = u.DriverHardwareID ?? ""; } catch { }
                    string dateStr = "";
                    try 
                    {
                        dynamic? driverDate = u.DriverManufacturerDate;
                        // A DateTime is formatted as year-month-day. Any other non-null value
                        // falls back to its own ToString text.
                        if (driverDate is DateTime dt) dateStr = dt.ToString("yyyy-MM-dd");
                        else if (driverDate != null) dateStr = driverDate.ToString() ?? "";
                    } catch { }

                    // When no provider is given, the title prefix is used. For example, "Vendor -
                    // Display - 1.2" yields the provider "Vendor".
                    if (string.IsNullOrWhiteSpace(provider) && name.Contains(" - "))
                    {
                        var parts = name.Split(" - ");
                        if (parts.Length >= 2) provider = parts[0].Trim();
                    }
                    if (string.IsNullOrWhiteSpace(version))
                    {
                        // Takes a trailing number of two to four dot-separated parts. A title
                        // ending in "31.0.101.4502" gives that version, while a title ending in
                        // "v5" gives none.
                        var m = Regex.Match(name, @"(\d+(?:\.\d+){1,3})\s*$");
                        if (m.Success) version = m.Groups[1].Value;
                    }

                    // Match by Hardware ID
                    string matchVersion = "";
                    string matchInstanceId = "";

                    // An update whose hardware ID matches no installed device keeps an empty
                    // installed version and an empty instance ID.
                    if (!string.IsNullOrEmpty(hardwareId) && driversByHardwareId.TryGetValue(hardwareId, out var matched))
                    {
                        matchVersion = matched.DriverVersion;
                        matchInstanceId = matched.DeviceInstanceId;
                    }

                    // Every Windows Update result starts ticked. The COM update object stays on
                    // the row, and the generic flag is what the hide-generic checkbox filters on.
                    OnServerDriverFound(new DriverUpdate
                    {
                        IsSelected      = true,
                        DeviceName      = name,
                        Publisher       = provider,
                        NewVersion      = version,
                        VersionBefore   = matchVersion,
                        DeviceInstanceId = matchInstanceId,
                        Description     = description,
                        DriverDate      = dateStr,
                        SizeDisplay     = DriverServerClient.FormatBytes(maxBytes),
                        Source          = UpdateSource.WindowsUpdate,
                        WuaUpdate       = u,
                        IsGeneric       = IsWindowsGenericDriver(provider, name)
                    });
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept here. The finally block appends it to the summary line.
                wuError = ex.Message;
                App.Log($"[CheckUpdates WU] {ex.Message}");
            }

            // ── 2. Driver Server — printer and non-printer checks ──

            // Non-printer drivers, both OK and problematic.
            var nonPrinterAll = _allDrivers
                .Where(d => d.DriverType != "Printer")
                .ToList();

            // Case-insensitive set of all non-printer device names.
            var nonPrinterNames = nonPrinterAll
                .Select(d => d.DeviceName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Device names that have an active, problematic status.
            var problemDeviceNames = nonPrinterAll
                .Where(d => d.ConfigManagerErrorCode != 0)
                .Select(d => d.DeviceName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Shows the Windows Update rows before the slower server queries begin.
            Dispatcher.Invoke(() => RefreshUpdatesDisplay());

            try
            {
                var printerPayload = GetPrinterDrivers()
                    .Select(p => (p.Name, p.Version, p.Dir, p.OwnedFiles, p.MissingFiles))
                    .ToList();

                // The third argument holds the names of printer devices whose status is not "OK".
                var printerUpdates = await DriverServerClient.GetPrinterUpdatesAsync(_driverServerUrl, printerPayload, _allDrivers.Where(d => d.DriverType == "Printer" && d.Status != "OK").Select(d => d.DeviceName).ToHashSet(StringComparer.OrdinalIgnoreCase));

                foreach (var u in printerUpdates)
                {
                    // A server row belongs to an installed printer when the installed version
                    // equals the row's VersionBefore and the row's name matches either the device
                    // name or the model name, ignoring case. Only the first such printer is used.
                    var inv = _allDrivers.FirstOrDefault(d =>
                        d.DriverType == "Printer" && d.DriverVersion == u.VersionBefore
                        && (string.Equals(u.DeviceName, d.DeviceName, StringComparison.OrdinalIgnoreCase)
                         || string.Equals(u.DeviceName, d.ModelName, StringComparison.OrdinalIgnoreCase)));
                    if (inv != null)
                    {
                        // A healthy printer shows the row as a blue "Update". A printer with a
                        // problem passes on its own status text and colour, so the row shows the
                        // error instead.
                        if (inv.Status == "OK")
                        {
                            u.Status      = "Update";
                            u.StatusColor = "#1976D2";
                        }
                        else
                        {
                            u.Status      = inv.Status;
                            u.StatusColor = inv.StatusColor;
                        }
                    }
                }

                // Statuses are set on all rows before any row is passed on.
                foreach (var u in printerUpdates)
                    OnServerDriverFound(u);

                App.Log($"[DriverServer] Found {printerUpdates.Count} printer update(s).");
            }
            catch (Exception ex)
            {
                // The ??= keeps the first server failure, so a later non-printer error cannot
                // overwrite a printer error.
                serverError ??= ex.Message;
                App.Log($"[DriverServer] Printer check error: {ex.Message}");
            }
            Dispatcher.Invoke(() => RefreshUpdatesDisplay());

            // ── 3. Non-printer drivers (all, for OK drivers + missing driver packs)
            try
            {
                // Every non-printer driver is sent, healthy or not, and the fourth tuple element
                // is always an empty string.
                var nonPrinterPayload = _allDrivers
                    .Where(d => d.DriverType != "Printer")
                    .Select(d => (d.DeviceName, d.DriverVersion, d.DeviceInstanceId, ""))
                    .ToList();

                App.Log($"[NonPrinterCheck] Sending {nonPrinterPayload.Count} device(s) to server check.");

                // The last two arguments name the devices, and list the instance IDs of the
                // devices, that have a nonzero error code.
                var nonPrinterUpdates = await DriverServerClient.GetNonPrinterUpdatesAsync(_driverServerUrl, nonPrinterPayload, problemDeviceNames, nonPrinterAll.Where(d => d.ConfigManagerErrorCode != 0).Select(d => d.DeviceInstanceId).ToHashSet(StringComparer.OrdinalIgnoreCase));

                foreach (var u in nonPrinterUpdates.Where(u => u.Source == UpdateSource.DriverPackInfo))
                {
                    // Unlike the other comparisons here, this name match is exact and
                    // case-sensitive, and it takes the first device found.
                    var matched = nonPrinterAll.FirstOrDefault(d => d.DeviceName == u.DeviceName);
                    if (matched is not null)
                    {
                        u.Status      = matched.Status;
                        u.StatusColor = matched.StatusColor;
                    }
                }

                foreach (var u in nonPrinterUpdates)
                    OnServerDriverFound(u);

                App.Log($"[DriverServer] Found {nonPrinterUpdates.Count} non-printer update(s).");
            }
            catch (Exception ex)
            {
                serverError ??= ex.Message;
                App.Log($"[DriverServer] Non-printer check error: {ex.Message}");
            }
            Dispatcher.Invoke(() => RefreshUpdatesDisplay());

            // ── 4. Detect missing hardware with unresolvable driver IDs ────
            Dispatcher.Invoke(() =>
            {
                // The menus are rebuilt only after every stage has added its rows, so they list
                // the complete result.
                RefreshUncheckedDriversMenu();
                RefreshExcludedUpdatesMenu();
            });
            Dispatcher.Invoke(() => UpdateProblemsPlaceholderVisibility());

            // Identify problematic updates, matching by device name
            var problematicUpdates = GetProblematicUpdates();

            // Both collections are read inside Dispatcher.Invoke, which runs the lambda on the
            // window's thread and hands the tuple back to this thread.
            var (errorCodeCounts, updateLookup) = Dispatcher.Invoke(() =>
            {
                // Counts, per device name and ignoring case, the problem entries that have a
                // nonzero error code.
                var codeCounts = _driverProblems
                    .Where(d => d.ConfigManagerErrorCode != 0)
                    .GroupBy(d => d.DeviceName, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

                // Keeps the first server row per device name that has a download URL and is not
                // marked "Incorrect driver installed".
                var lookup = _driverUpdates
                    .Where(u => u.Source == UpdateSource.DriverServer
                             && u.Status != "Incorrect driver installed"
                             && !string.IsNullOrEmpty(u.DownloadUrl))
                    .GroupBy(u => u.DeviceName, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                return (codeCounts, lookup);
            });

            // Collect unmatched problems.
            var corruptedReports = new List<CorruptedDriverReport>();
            // Tracks how many problem rows of each name have been skipped so far, against that
            // name's error-code count.
            var consumedByName   = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var problem in problematicUpdates)
            {
                // For each name, the first N problem rows are skipped and not passed on, where N
                // is that name's error-code count. For example, with a count of 2 and three rows,
                // only the third row goes on to the server lookup. A name with a count of 0 never
                // skips.
                var availableCount = errorCodeCounts.GetValueOrDefault(problem.DeviceName, 0);
                var consumedCount  = consumedByName.GetValueOrDefault(problem.DeviceName, 0);
                if (consumedCount < availableCount)
                {
                    consumedByName[problem.DeviceName] = consumedCount + 1;
                    continue;
                }

                // Copies the server row's download and metadata fields onto the problem row, so
                // that one row carries both the error and its fix.
                if (updateLookup.TryGetValue(problem.DeviceName, out var serverMatch))
                {
                    // Server supplied an update: select it so the Fix Error button activates.
                    problem.IsSelected     = true;
                    problem.Source         = UpdateSource.DriverServer;
                    problem.NewVersion     = serverMatch.NewVersion;
                    problem.DownloadUrl    = serverMatch.DownloadUrl;
                    problem.InfFileName    = serverMatch.InfFileName;
                    problem.SizeDisplay    = serverMatch.SizeDisplay;
                    problem.FileSizeBytes  = serverMatch.FileSizeBytes;
                    problem.DriverDate     = serverMatch.DriverDate;
                    problem.Description    = serverMatch.Description;
                    problem.Publisher      = serverMatch.Publisher;
                    problem.DriverType     = serverMatch.DriverType;
                }
                else if (availableCount == 0)
                {
                    // No update available from any source - report as missing driver.
                    corruptedReports.Add(new CorruptedDriverReport
                    {
                        ReportType       = "Missing",
                        DriverName       = problem.DeviceName,
                        DriverType       = problem.DriverType,
                        Manufacturer     = problem.Publisher,
                        DriverVersion    = problem.VersionBefore,
                        DriverDir        = problem.DriverDir,
                        ErrorCode        = problem.Status,
                        DeviceInstanceId = problem.DeviceInstanceId,
                    });
                }

                // Every problem row that was not skipped is passed on, whether it was filled from
                // the server, reported, or neither.
                OnServerDriverFound(problem);
            }

            // The reports are sent without awaiting, and only if there are any.
            if (corruptedReports.Count > 0)
                _ = SendCorruptedReportsAsync(corruptedReports);

            // Runs even when the list is empty, and is not awaited.
            _ = ReconcileCorruptedDriversAsync(corruptedReports, "Missing");
        }
        catch (Exception ex)
        {
            // Catches failures outside the stage blocks, such as in GetProblematicUpdates or the
            // Dispatcher calls.
            App.Log($"[CheckUpdates] Unexpected error: {ex.Message}\n{ex.StackTrace}");
            updateError = ex;
        }
        finally
        {
            // The problem rows above were added after the last refresh, so the page is shown again.
            Dispatcher.Invoke(() => { RefreshUpdatesDisplay(); UpdateUpdatesSummary(); });
            // Only one message is shown, in this order: the unexpected error, then the Windows
            // Update error, then the server error. For example, if both Windows Update and the
            // server fail, the Windows Update message appears.
            if ((updateError?.Message ?? wuError ?? serverError) is string error)
                Dispatcher.Invoke(() => TxtUpdatesSummary.Text += $" — check incomplete: {error}");
        }
    }

    /// <summary>
    /// Page pills carry an int Tag that selects that page directly, and the navigation buttons
    /// carry a string Tag. An unknown string leaves the page unchanged, and a direct page number is
    /// clamped later by RefreshUpdatesDisplay.
    /// </summary>
    private void OnPageClick(object sender, RoutedEventArgs e)
    {
        // Determine page: if it's pill button, use its Tag. If it's First/Prev/Next/Last, bump page.
        if (sender is FrameworkElement fe)
        {
            if (fe.Tag is int specificPage)
            {
                _updatesCurrentPage = specificPage;
            }
            else if (fe.Tag is string mode)
            {
                // Uses the same rounding as RefreshUpdatesDisplay. For example, 0 rows give 1 page
                // and 26 rows give 2.
                int totalPages = (int)Math.Max(1, Math.Ceiling((double)_filteredUpdates.Count / UpdatesPageSize));
                switch (mode)
                {
                    case "First": _updatesCurrentPage = 1; break;
                    case "Prev":  _updatesCurrentPage = Math.Max(1, _updatesCurrentPage - 1); break;
                    case "Next":  _updatesCurrentPage = Math.Min(totalPages, _updatesCurrentPage + 1); break;
                    case "Last":  _updatesCurrentPage = totalPages; break;
                }
            }
        }

        RefreshUpdatesDisplay();
    }

    /// <summary>
    /// The search box and the hide-generic checkbox both end up here, and the page is clamped again
    /// after filtering.
    /// </summary>
    private void OnFilterUpdates(object sender, RoutedEventArgs e) => RefreshUpdatesDisplay();

    /// <summary>
    /// Drops the rows of excluded hardware, then shows the current page of the rows that pass the
    /// search box and the generic-driver filter, in the grid's order.
    /// </summary>
    private void RefreshUpdatesDisplay()
    {
        // ToList takes a snapshot first, so rows can be removed from _driverUpdates without
        // changing the sequence being enumerated.
        foreach (var u in _driverUpdates.Where(u => GetHardwareIdsFromRegistry(u.DeviceInstanceId)
                     .Any(id => _excludedHardwareIds.Contains(id, StringComparer.OrdinalIgnoreCase))).ToList())
            _driverUpdates.Remove(u);

        // Sorts by category key, then by device name, so page boundaries stay stable between
        // refreshes.
        _filteredUpdates = _driverUpdates
            .Where(u => DriverSearchFilter(u) && !(ChkHideGeneric.IsChecked == true && u.IsGeneric))
            .OrderBy(u => u.CategorySortKey).ThenBy(u => u.DeviceName)
            .ToList();
        int totalPages = (int)Math.Max(1, Math.Ceiling((double)_filteredUpdates.Count / UpdatesPageSize));
        // If filtering shrinks the list, for example from 4 pages to 2 while page 4 is shown, the
        // page becomes 2.
        _updatesCurrentPage = Math.Clamp(_updatesCurrentPage, 1, totalPages);
        // Page 3 skips 50 rows and takes rows 50 to 74. The set gives the view filter a quick
        // membership test.
        var page = _filteredUpdates.Skip((_updatesCurrentPage - 1) * UpdatesPageSize).Take(UpdatesPageSize).ToHashSet();

        var view = SetupUpdatesView();
        // The view admits only the rows on the current page that still pass the search filter.
        view.Filter = o => DriverSearchFilter(o) && page.Contains(o);
        UpdatesGrid.ItemsSource = view;

        UpdatesPagerPanel.Children.Clear();
        // Builds one pill per page and disables the pill for the current page. Its int Tag sends
        // OnPageClick into the direct-page branch.
        for (int p = 1; p <= totalPages; p++)
        {
            var pill = new System.Windows.Controls.Button
            {
                Content = p.ToString(), Tag = p, MinWidth = 28, Margin = new Thickness(2, 0, 2, 0),
                IsEnabled = p != _updatesCurrentPage,
            };
            pill.Click += OnPageClick;
            UpdatesPagerPanel.Children.Add(pill);
        }
        TxtUpdatesPageInfo.Text = $"Page {_updatesCurrentPage} of {totalPages} · {_filteredUpdates.Count} update(s)";
    }

    /// <summary>Lists the rows left unticked; choosing one ticks it again.</summary>
    private void RefreshUncheckedDriversMenu()
    {
        MenuUncheckedDrivers.Items.Clear();
        // Lists only rows that are unticked and can be updated. Clicking an entry ticks the row
        // and rebuilds the menu, which removes that entry.
        foreach (var u in _driverUpdates.Where(u => !u.IsSelected && u.CanUpdate))
        {
            var item = MakeMenuItem(u.DeviceName, "\uE73A");
            item.Click += (_, _) => { u.IsSelected = true; RefreshUncheckedDriversMenu(); };
            MenuUncheckedDrivers.Items.Add(item);
        }
        // An empty menu is disabled rather than shown without entries.
        MenuUncheckedDrivers.IsEnabled = MenuUncheckedDrivers.Items.Count > 0;
    }

    /// <summary>Lists the excluded hardware IDs; choosing one lifts its exclusion.</summary>
    private void RefreshExcludedUpdatesMenu()
    {
        MenuExcludedUpdates.Items.Clear();
        foreach (var id in _excludedHardwareIds)
        {
            var item = MakeMenuItem(id, "\uE711");
            // This only edits the list and rebuilds the menu. Rows already dropped by
            // RefreshUpdatesDisplay are not added back here.
            item.Click += (_, _) => { _excludedHardwareIds.Remove(id); RefreshExcludedUpdatesMenu(); };
            MenuExcludedUpdates.Items.Add(item);
        }
        MenuExcludedUpdates.IsEnabled = MenuExcludedUpdates.Items.Count > 0;
    }

    private void UpdateProblemsPlaceholderVisibility()
    {
        // Shows the problems grid when there is at least one problem, and the placeholder
        // otherwise.
        DriverProblemsGrid.ItemsSource = _driverProblems;
        DriverProblemsGrid.Visibility  = _driverProblems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ProblemsPlaceholder.Visibility = _driverProblems.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateUpdatesSummary()
    {
        int wu     = _driverUpdates.Count(u => u.Source == UpdateSource.WindowsUpdate);
        // Only server rows with a download URL count as server updates. Rows from other sources,
        // and server rows without a URL, count only in the total.
        int server = _driverUpdates.Count(u => u.Source == UpdateSource.DriverServer && !string.IsNullOrEmpty(u.DownloadUrl));
        TxtUpdatesSummary.Text = $"{_driverUpdates.Count} update(s): {wu} from Windows Update, {server} from the driver server";
        // With no rows the UI switches to the "noUpdates" state, and otherwise to "results".
        SetUpdateUiState(_driverUpdates.Count == 0 ? "noUpdates" : "results");
    }

    /// <summary>Microsoft's own class drivers, and anything titled generic.</summary>
    private static bool IsWindowsGenericDriver(string provider, string name) =>
        provider.Equals("Microsoft", StringComparison.OrdinalIgnoreCase)
        || name.Contains("Generic", StringComparison.OrdinalIgnoreCase);
}
