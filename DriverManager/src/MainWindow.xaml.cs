/*
 * Sets up the main window: the constructor shows the assembly version, and on load it reads
 * settings, shows license and theme state, fills the idle card from a JSON file of last-scan
 * counts, then starts the system-info and driver loads. That same file also stores settings:
 * SaveConfig goes through UpdateAppStateFile, which reads the file, lets a delegate change the
 * JSON object and writes it back, so keys the delegate doesn't touch are kept. LoadConfig must run
 * before SaveConfig, or the defaults in the fields are what get saved.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace DriverManager;

public partial class MainWindow : Window
{
    private bool _fullScanDone = false;
    private DriverBackupInfo? _svrVerDialogBackup;
    // Counts the server-version dialog's openings; a load whose number is no longer current stops.
    private int _svrVerDialogRequest;
    private UpdateHistoryEntry? _histDetailEntry;

    private const bool _autoUploadEnabled = false;

    /// <summary>
    /// One path serves as both the scan cache read by LoadScanCache and the settings store
    /// rewritten by UpdateAppStateFile.
    /// </summary>
    private static readonly string _scanCachePath = AppGuardConfig.ScanCachePath;
    private DriverUpdate? _detailsUpdate;
    private bool _driversLoadInProgress;

    // ── UI spinner ──────────────────────────────────────────────────────────
    private static readonly DoubleAnimation SpinAnim = new(0, 360, new Duration(TimeSpan.FromSeconds(1.2)))
        { RepeatBehavior = RepeatBehavior.Forever };

    private static readonly HashSet<uint> _transientDeviceCodes = [45, 47]; // not connected, prepared for removal
    private bool _hardwareLoaded;
    private Storyboard? _cleanScanSB;

    [DllImport("user32", EntryPoint = "GetMonitorInfo")]
    private static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);

    [DllImport("user32", EntryPoint = "MonitorFromWindow")]
    private static extern nint MonitorFromWindow(nint hwnd, uint flags);

    [DllImport("winspool.drv", EntryPoint = "EnumPrinterDriversW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinterDrivers(string? pName, string? pEnvironment, uint Level, nint pDriverInfo, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

    public int LicenseReturnCode { get; set; }
    public int LicenseRemainingDays { get; set; }
    public string LicenseExpiryDate { get; set; } = "";

    private ObservableCollection<DriverInfo> _allDrivers = new ObservableCollection<DriverInfo>();
    private ObservableCollection<DriverUpdate> _driverUpdates = new ObservableCollection<DriverUpdate>();
    private string _driverSearchTerm = "";
    /// <summary>
    /// Case-insensitive comparison means IDs that differ only in letter case count as the same
    /// entry.
    /// </summary>
    private HashSet<string> _hiddenUpdates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _wuaInstalledThisSession = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private ObservableCollection<DriverBackupInfo> _rollbackBackups = new ObservableCollection<DriverBackupInfo>();
    private ObservableCollection<UpdateHistoryEntry> _updateHistory = new ObservableCollection<UpdateHistoryEntry>();
    /// <summary>
    /// Default used only until LoadConfig replaces it from the config file or the saved dialog
    /// setting.
    /// </summary>
    private string _driverServerUrl = "http://localhost:5050";
    /// <summary>
    /// LoadConfig matches "BeforeInstall", "Manual" and "Disabled"; any other value leaves all
    /// three radio buttons unchecked.
    /// </summary>
    private string _restorePointMode = "BeforeInstall";
    private List<CleanItem> _cleanItems = new List<CleanItem>();
    private List<ServiceItem> _allServices = new List<ServiceItem>();

    public MainWindow()
    {
        InitializeComponent();
        // If the version is null, interpolation prints nothing, giving "Version " and "v ".
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        TxtAboutVersion.Text   = $"Version {version}";
        TxtSidebarVersion.Text = $"v {version}";
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        LoadConfig();
        RefreshLicenseDisplay();
        UpdateThemeToggleIcon();
        PanelUpdate.Visibility = Visibility.Visible;
        LoadScanCache();
        SetUpdateUiState("idle");
        // Neither load is awaited here, so Window_Loaded returns while they are still running.
        LoadIdleSystemInfoAsync();
        LoadDriversAsync();
    }

    private void LoadScanCache()
    {
        try
        {
            // With no cache file, the idle card keeps whatever the markup set.
            if (!File.Exists(_scanCachePath)) return;

            using var doc  = JsonDocument.Parse(File.ReadAllText(_scanCachePath));
            var       root = doc.RootElement;

            // All values are read before any control is touched, so a missing key or wrong type
            // throws into the empty catch and leaves the whole card unchanged.
            var lastScanned        = root.GetProperty("LastScannedAt").GetDateTime();
            var driversScannedCount = root.GetProperty("DriversScannedCount").GetInt32();
            var wuCount            = root.GetProperty("WuCount").GetInt32();
            var srvCount           = root.GetProperty("SrvCount").GetInt32();
            var corruptedCount     = root.GetProperty("CorruptedCount").GetInt32();
            var noDriverCount      = root.GetProperty("NoDriverCount").GetInt32();
            // Example: WuCount 2, SrvCount 1, CorruptedCount 0 and NoDriverCount 1 sum to 4,
            // giving "4 drivers need your attention!"; a sum of 1 drops the "s".
            var issueCount         = wuCount + srvCount + corruptedCount + noDriverCount;

            IdleDriversScannedCount.Text = driversScannedCount.ToString();
            IdleWuCount.Text             = wuCount.ToString();
            IdleSrvCount.Text            = srvCount.ToString();
            IdleCorruptedCount.Text      = corruptedCount.ToString();
            IdleNoDriverCount.Text       = noDriverCount.ToString();
            // The pattern puts two spaces between date and time, for example "Mar 5, 2024  3:07
            // PM".
            IdleLastScannedTime.Text     = lastScanned.ToString("MMM d, yyyy  h:mm tt");

            // Update last-scanned banner subtitles
            IdleBannerTitle.Text    = $"Last scanned {FormatTimeAgo(lastScanned)}.";
            IdleBannerSubtitle.Text = lastScanned.ToString("MMM d, yyyy  h:mm tt");

            // A sum of zero or less takes the healthy branch.
            if (issueCount > 0)
            {
                var warnBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xB3, 0x00));
                IdleCardStatusIcon.Text         = "\uE7BA";
                IdleCardStatusIcon.Foreground   = warnBrush;
                IdleCardStatusIconBg.Background = Brushes.Transparent;
                IdleCardStatusIconBg.BorderBrush = warnBrush;
                IdleCardStatus.Text             = $"{issueCount} driver{(issueCount != 1 ? "s" : "")} need your attention!";
                IdleCardStatus.Foreground       = warnBrush;
            }
            else
            {
                var greenBrush = new SolidColorBrush(Color.FromRgb(0x66, 0xBB, 0x6A));
                IdleCardStatusIcon.Text         = "\uE73E";
                IdleCardStatusIcon.Foreground   = greenBrush;
                IdleCardStatusIconBg.Background = Brushes.Transparent;
                IdleCardStatusIconBg.BorderBrush = greenBrush;
                IdleCardStatus.Text             = "All drivers are healthy!";
                IdleCardStatus.Foreground       = greenBrush;
            }
        }
        catch { }
    }

    private void LoadConfig()
    {
        // Precedence: the config value, or the localhost default if there is none, is replaced by
        // the dialog's saved URL when that is not blank.
        _driverServerUrl = AppGuardConfig.ReadServerUrl("http://localhost:5050");
        // The URL saved from Updates → Update settings… wins, as the dialog shows it.
        string savedUrl = SettingsWindow.ReadSavedServerUrl();
        if (!string.IsNullOrWhiteSpace(savedUrl)) _driverServerUrl = savedUrl;
        _restorePointMode = AppGuardConfig.ReadRestorePointMode("BeforeInstall");
        _hiddenUpdates = AppGuardConfig.ReadHiddenUpdates();
        if (TxtServerUrl != null) TxtServerUrl.Text = _driverServerUrl;
        if (TxtWebsiteUrl != null) TxtWebsiteUrl.Text = _driverServerUrl.TrimEnd('/') + "/home/";
        if (RbRestoreBeforeInstall != null)
        {
            RbRestoreBeforeInstall.IsChecked = _restorePointMode == "BeforeInstall";
            RbRestoreManual.IsChecked        = _restorePointMode == "Manual";
            RbRestoreDisabled.IsChecked      = _restorePointMode == "Disabled";
        }
    }

    private void SaveConfig()
    {
        try
        {
            // Only RestorePointMode and HiddenUpdates are replaced; the scan counts in the same
            // file are kept.
            UpdateAppStateFile(obj =>
            {
                obj["RestorePointMode"] = _restorePointMode;
                // The array is rebuilt from the whole set on every save, so IDs removed from
                // _hiddenUpdates drop out of the file.
                var arr = new JsonArray();
                foreach (var item in _hiddenUpdates) arr.Add(item);
                obj["HiddenUpdates"] = arr;
            });
        }
        catch (Exception ex) { App.Log($"Config save error: {ex.Message}"); }
    }

    private void UpdateAppStateFile(Action<JsonObject> mutate)
    {
        JsonObject? root = null;
        // If the file can't be read, is not valid JSON, or its root is not an object, root stays
        // null and the method starts from an empty object.
        try
        {
            if (File.Exists(_scanCachePath))
                root = JsonNode.Parse(File.ReadAllText(_scanCachePath)) as JsonObject;
        }
        catch { }

        root ??= new JsonObject();
        mutate(root);
        // Writing the new object replaces the file, so in the unreadable case its old contents are
        // lost; write exceptions pass to the caller.
        File.WriteAllText(_scanCachePath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
