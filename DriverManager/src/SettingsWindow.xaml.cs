/*
 * Loads the server URL into the dialog from the saved preferences file, or from appguard.json when
 * nothing is saved, and lists the owner's excluded hardware IDs for editing. Adding an ID skips
 * blanks and case-insensitive duplicates. OK only sets DialogResult, leaving the caller to read
 * the results.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;

namespace DriverManager;

/// <summary>
/// Edits the excluded hardware IDs and the driver server URL; the caller reads both once
/// ShowDialog returns true.
/// </summary>
public partial class SettingsWindow : Window
{
    private static readonly string PrefsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MyTools", "DriverManager.prefs.json");

    public string DriverServerUrl => TxtDriverServerUrl.Text.Trim().TrimEnd('/');

    public SettingsWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The URL MainWindow saved, which wins over appguard.json; "" when there is none. An
    /// unreadable file counts as absent.
    /// </summary>
    internal static string ReadSavedServerUrl()
    {
        try
        {
            if (File.Exists(PrefsPath))
                return JsonSerializer.Deserialize<ToolsPreferences>(File.ReadAllText(PrefsPath))?.DriverServerUrl ?? "";
        }
        catch (Exception ex)
        {
            App.Log($"[Settings] Could not read {PrefsPath}: {ex.Message}");
        }
        return "";
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        string savedUrl = ReadSavedServerUrl();
        // A blank saved URL, including one from a file that could not be read, falls back to
        // appguard.json.
        TxtDriverServerUrl.Text = string.IsNullOrWhiteSpace(savedUrl) ? AppGuardConfig.ReadServerUrl() : savedUrl;

        // The list is filled only when the owner is a MainWindow whose list is not null; otherwise
        // it starts empty.
        if ((Owner as MainWindow)?.ExcludedHardwareIds is { } excluded)
            foreach (var id in excluded)
                ExcludedListBox.Items.Add(id);
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        var id = TxtNewHardwareId.Text.Trim();
        if (id.Length == 0) return;
        if (!ExcludedListBox.Items.Cast<string>().Contains(id, StringComparer.OrdinalIgnoreCase))
            ExcludedListBox.Items.Add(id);
        TxtNewHardwareId.Clear();
        TxtNewHardwareId.Focus();
    }

    private void BtnRemove_Click(object sender, RoutedEventArgs e)
    {
        // SelectedItems is copied first because removing items would change it while it is being
        // enumerated.
        foreach (var item in ExcludedListBox.SelectedItems.Cast<object>().ToList())
            ExcludedListBox.Items.Remove(item);
    }

    /// <summary>
    /// Setting DialogResult closes the dialog and makes ShowDialog return true.
    /// </summary>
    private void BtnOk_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
}
