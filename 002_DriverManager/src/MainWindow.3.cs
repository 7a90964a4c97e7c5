using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DriverCore;

namespace DriverManager;

public partial class MainWindow
{
    /// <summary>
    /// Both the update-all and update-selected buttons come here. Either way only the rows that are
    /// selected get installed.
    /// </summary>
    private void TriggerInstallClick(object sender, RoutedEventArgs e)
    {
        HideConfirmButtonDropdown();
        _ = InstallSelectedUpdatesAsync();
    }

    private void ABtnUpdateAll_Click(object sender, RoutedEventArgs e)
    {
        TriggerInstallClick(sender, e);
    }

    private void ABtnUpdateSelected_Click(object sender, RoutedEventArgs e)
    {
        TriggerInstallClick(sender, e);
    }

    private async Task InstallSelectedUpdatesAsync()
    {
        var toInstall = _driverUpdates.Where(u => u.IsSelected).ToList();
        // With nothing selected, no dialog is shown and nothing is logged.
        if (toInstall.Count == 0) return;
        RecordUi("ui", $"Update button clicked. Selected={toInstall.Count}.");

        var confirmed = await ConfirmStartAsync($"Update {toInstall.Count} Driver(s)",
            $"Driver Manager will replace the listed drivers. Windows metadata updates remain download-only until confirmed in the Windows Update status page. Server protected drivers can request reboot after Driver Manager stops Ignite if Windows needs exclusive ownership.",
            $"Update {toInstall.Count} Driver(s)");
        // Cancelling the confirmation logs it and returns without touching the install state.
        if (!confirmed) { AppendLog("Update cancelled by user."); RecordUi("ui", "Update dialog cancelled."); return; }

        await InstallUpdatesAsync(toInstall);
    }
}
