/*
 * Checks the server for a newer release as soon as the window loads. When there is none, it hands
 * the licence details on to a new MainWindow. When an update exists, the user can download its zip
 * into a temp folder, verify its SHA-256 hash, unpack it, and start update.bat with the install
 * folder, the bundle folder and this process ID, after which the application shuts down. A failed
 * hash check or any exception shows a failure message and a Continue button that opens MainWindow,
 * as Later does.
 */
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Input;

namespace DriverManager;

/// <summary>
/// Shown after the licence check: offers a newer release when the server has one, otherwise
/// goes straight on to the main window.
/// </summary>
public partial class UpdateWindow : Window
{
    /// <summary>
    /// Licence state from the check that opened this window, passed unchanged to MainWindow.
    /// </summary>
    private readonly int _licenseReturnCode;
    private readonly int _remainingDays;
    private readonly string _expiryDate;
    private readonly string _serverUrl;
    private readonly string _appVersion;
    /// <summary>
    /// Set by Window_Loaded. A null value means no update, and the update button then does nothing.
    /// </summary>
    private UpdateInfo? _info;

    public UpdateWindow(int licenseReturnCode, int remainingDays, string expiryDate, string serverUrl, string appVersion)
    {
        InitializeComponent();
        _licenseReturnCode = licenseReturnCode;
        _remainingDays     = remainingDays;
        _expiryDate        = expiryDate;
        _serverUrl         = serverUrl;
        _appVersion        = appVersion;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        _info = await UpdateService.CheckAsync(_serverUrl, Version.Parse(_appVersion));
        if (_info == null)
        {
            OpenMainWindow();
            return;
        }

        App.Log($"[Update] Version {_info.Version} is available (running {_appVersion}).");
        TxtTitle.Text        = $"Version {_info.Version} is available";
        TxtStatus.Text       = $"You are running version {_appVersion}. Update now?";
        BtnUpdate.Visibility = Visibility.Visible;
        BtnLater.Visibility  = Visibility.Visible;
    }

    private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_info == null) return;
        // The bundle URL takes priority; the download URL is used only when the bundle URL is null
        // or empty.
        var url       = string.IsNullOrEmpty(_info.BundleUrl) ? _info.DownloadUrl : _info.BundleUrl;
        var workDir   = Path.Combine(Path.GetTempPath(), "DriverManager-update");
        var zipPath   = Path.Combine(workDir, "bundle.zip");
        var bundleDir = Path.Combine(workDir, "bundle");

        // Both buttons are hidden first, so a second click cannot start another download while
        // this one runs.
        BtnUpdate.Visibility     = Visibility.Collapsed;
        BtnLater.Visibility      = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        TxtStatus.Text           = $"Downloading version {_info.Version}…";
        try
        {
            // Leftovers of an earlier attempt would mix old files into the bundle.
            if (Directory.Exists(workDir)) Directory.Delete(workDir, true);
            Directory.CreateDirectory(workDir);

            App.Log($"[Update] Downloading {url}");
            var progress = new Progress<int>(pct =>
            {
                DownloadProgress.Value = pct;
                TxtPercent.Text        = $"{pct}%";
            });
            // No cancellation token is passed, so the download runs until it finishes or throws.
            await UpdateService.DownloadAsync(url, zipPath, progress, CancellationToken.None);

            TxtStatus.Text = "Verifying the download…";
            // The hash is checked before anything is unpacked. On failure, the zip stays in the
            // temp folder and nothing is extracted.
            if (!await UpdateService.VerifyHashAsync(zipPath, _info.ExpectedHash))
            {
                App.Log($"[Update] {zipPath} failed SHA-256 verification; not installed.");
                ShowFailure("The download failed verification and was not installed.");
                return;
            }

            TxtStatus.Text = "Unpacking the update…";
            // Extraction runs off the UI thread so the window stays responsive while the bundle
            // unpacks.
            await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, bundleDir, overwriteFiles: true));

            var installDir = AppDomain.CurrentDomain.BaseDirectory;
            App.Log($"[Update] Starting update.bat to install version {_info.Version} from {bundleDir}.");
            // update.bat is taken from the install folder itself. The process ID is passed along,
            // and the application shuts down right after the script is started.
            UpdateService.LaunchUpdater(Path.Combine(installDir, "update.bat"), installDir, bundleDir, Environment.ProcessId);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, while the user sees only its message.
            App.Log($"[Update] Update failed: {ex}");
            ShowFailure($"The update could not be installed: {ex.Message}");
        }
    }

    // Later before the download and Continue after a failure both lead on to the program.
    private void BtnLater_Click(object sender, RoutedEventArgs e) => OpenMainWindow();

    private void ShowFailure(string message)
    {
        TxtTitle.Text            = "Update not installed";
        TxtStatus.Text           = message;
        ProgressPanel.Visibility = Visibility.Collapsed;
        BtnUpdate.Visibility     = Visibility.Collapsed;
        BtnLater.Content         = "Continue";
        BtnLater.Visibility      = Visibility.Visible;
    }

    /// <summary>
    /// MainWindow is shown and made the application's main window before this one closes, so a
    /// window stays open throughout.
    /// </summary>
    private void OpenMainWindow()
    {
        var main = new MainWindow
        {
            LicenseReturnCode    = _licenseReturnCode,
            LicenseRemainingDays = _remainingDays,
            LicenseExpiryDate    = _expiryDate,
        };
        main.Show();
        Application.Current.MainWindow = main;
        Close();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
}
