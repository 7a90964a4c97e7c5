using System.ComponentModel;
using System.IO;
using System.Text.Json.Serialization;

namespace DriverManager;

/// <summary>
/// The record of one driver backup, written as _manifest.json into its backup folder. The
/// JsonIgnore members are filled or derived for the Rollback page and never stored.
/// </summary>
public class DriverBackupInfo : INotifyPropertyChanged
{
    public string DriverName       { get; set; } = "";
    public string Version          { get; set; } = "";
    public string OriginalDir      { get; set; } = "";
    public string BackupDir        { get; set; } = "";
    public DateTime BackupTime     { get; set; }
    public string DriverType       { get; set; } = "";
    public int    FileCount        { get; set; }
    public List<string> MissingFilePaths { get; set; } = new();
    public string DeviceInstanceId { get; set; } = "";

    [JsonIgnore]
    public string BackupTimeDisplay => BackupTime.ToString("yyyy-MM-dd HH:mm");

    [JsonIgnore]
    public string CurrentInstalledVersion { get; set; } = "";

    /// <summary>
    /// A non-printer backup restores from its exported INF package; a printer backup needs copied
    /// files.
    /// </summary>
    [JsonIgnore]
    public bool IsRestorable => Directory.Exists(BackupDir) && (DriverType == "NonPrinter"
        ? Directory.EnumerateFiles(BackupDir, "*.inf").Any()
        : FileCount > 0);

    private bool _isSelected;
    [JsonIgnore]
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
