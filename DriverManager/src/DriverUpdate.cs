using System;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace DriverManager;

public class DriverUpdate : INotifyPropertyChanged
{
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
    }

    // Public display properties
    public string DeviceName { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string NewVersion { get; set; } = "";
    public string SizeDisplay { get; set; } = "";
    private string _status = "";
    public string Status
    {
        get => _status;
        set { _status = value; OnPropertyChanged(nameof(Status)); }
    }

    private string _statusColor = "Transparent";
    public string StatusColor
    {
        get => _statusColor;
        set { _statusColor = value; OnPropertyChanged(nameof(StatusColor)); }
    }

    public string Description { get; set; } = "";
    public string DriverDate { get; set; } = "";
    public string DriverDir { get; set; } = "";
    public string VersionBefore { get; set; } = "";
    private string? _versionAfter;
    /// <summary>
    /// What the row shows as installed once an install has run; null before that.
    /// </summary>
    public string? VersionAfter
    {
        get => _versionAfter;
        set { _versionAfter = value; OnPropertyChanged(nameof(VersionAfter)); }
    }
    public string DriverType { get; set; } = "";
    public string[] MissingFiles { get; set; } = Array.Empty<string>();
    /// <summary>
    /// INF files owned by this driver.
    /// </summary>
    public string[] DriverOwnedFiles { get; set; } = Array.Empty<string>();

    // Tracking fields
    public string DeviceInstanceId { get; set; } = "";
    public bool IsActionable { get; set; } = true;

    // Dynamic category mapped for grouping
    private string? _updateCategory;

    // Internal tracking
    internal object? WuaUpdate { get; set; }
    public UpdateSource Source { get; set; }
    public string? DownloadUrl { get; set; }
    public string? InfFileName { get; set; }

    // Aliases for XAML consistency
    public string DisplayName => DeviceName;
    public string VersionBeforeDisplay => string.IsNullOrEmpty(VersionBefore) ? "—" : VersionBefore;
    /// <summary>
    /// Reads UpdateCategory, so a derived or assigned category changes this display text.
    /// </summary>
    public string NewVersionDisplay => string.IsNullOrEmpty(NewVersion) && UpdateCategory == "Update Available" 
        ? "Version info missing" : NewVersion;
    public long FileSizeBytes { get; set; }
    [JsonIgnore]
    public bool Force { get; set; }
    public bool IsGeneric { get; set; }

    // Derived properties for XAML
    public string SourceDisplay => Source == UpdateSource.DriverServer ? "Server" : "Windows Update";
    public string SourceBadgeColor => Source == UpdateSource.DriverServer ? "#1565C0" : "#2E7D32";
    /// <summary>
    /// "Repair" when the new version equals the version installed before,
    /// "Upgrade" when the version actually increased,
    /// "Update" otherwise (including when the before-version is unknown).
    /// </summary>
    public string VersionChangeKind
    {
        get
        {
            if (string.IsNullOrEmpty(NewVersion) || string.IsNullOrEmpty(VersionBefore))
                return "Update";
            if (NewVersion == VersionBefore) return "Repair";
            // Numeric/dotted version compare; fall back to a generic "Update"
            // when not comparable (e.g. multi-part strings with suffixes).
            return Version.TryParse(NewVersion, out var nv)
                && Version.TryParse(VersionBefore, out var bv) && nv > bv
                    ? "Upgrade" : "Update";
        }
    }
    [JsonIgnore]
    public string UpdateCategory
    {
        // An explicitly set category wins; otherwise it is recomputed on every read from current
        // fields, without change notification.
        get => _updateCategory ?? DeriveCategory();
        // CategorySortKey, CanUpdate and NewVersionDisplay depend on this value, so all are raised
        // to keep grouping and the bound row in sync.
        set
        {
            _updateCategory = value; OnPropertyChanged(nameof(UpdateCategory)); OnPropertyChanged(nameof(CategorySortKey));
            OnPropertyChanged(nameof(CanUpdate)); OnPropertyChanged(nameof(NewVersionDisplay));
        }
    }

    private string DeriveCategory()
    {
        // Order matters: missing files outrank a "No Driver" status, so a device with both is
        // Corrupted.
        if (MissingFiles.Length > 0) return "Corrupted";
        if (Status == "No Driver") return "No Driver Installed";
        // A server-sourced entry with no installed version means nothing was installed, not an
        // upgrade.
        if (string.IsNullOrEmpty(VersionBefore) && Source == UpdateSource.DriverServer) return "No Driver Installed";
        return "Update Available";
    }

    [JsonIgnore]
    public int CategorySortKey => UpdateCategory switch
    {
        "Corrupted"         => 0,
        "Update Available"  => 1,
        "No Driver Installed" => 2,
        "Up to Date"        => 3,
        _                   => 99
    };

    /// <summary>
    /// True for a healthy row whose offered version is missing or equals the installed one.
    /// </summary>
    [JsonIgnore]
    public bool IsNoUpdateFound => MissingFiles.Length == 0 && Status is "" or "OK"
        && (string.IsNullOrEmpty(NewVersion) || NewVersion == VersionBefore);

    /// <summary>
    /// Fills the offered version and date from the Windows Update entry and the installed version
    /// from the device's registry key, where they are still empty. The agent's driver entry has no
    /// version of its own: the version ends its title, e.g. "Contoso - Display - 31.0.101.4502".
    /// </summary>
    public void ComputeVersions()
    {
        if (string.IsNullOrEmpty(NewVersion) && WuaUpdate is not null)
            try { NewVersion = Regex.Match((string?)((dynamic)WuaUpdate).Title ?? "", @"(\d+(?:\.\d+){1,3})\s*$").Groups[1].Value; } catch { }
        if (string.IsNullOrEmpty(DriverDate) && WuaUpdate is not null)
            try { if (((dynamic)WuaUpdate).DriverVerDate is DateTime date) DriverDate = date.ToString("yyyy-MM-dd"); } catch { }
        if (string.IsNullOrEmpty(VersionBefore) && !string.IsNullOrEmpty(DeviceInstanceId))
            VersionBefore = DriverBackupService.GetRegistryDriverVersion(DeviceInstanceId) ?? "";
    }

    /// <summary>A printer package the Windows driver store already holds: no download, installed by driver name.</summary>
    [JsonIgnore]
    public bool IsDriverStorePackage => Source == UpdateSource.DriverServer && string.IsNullOrEmpty(DownloadUrl)
        && !string.IsNullOrEmpty(InfFileName);

    [JsonIgnore]
    public bool CanUpdate => IsActionable && UpdateCategory != "Up to Date";

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}
