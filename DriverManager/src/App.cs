using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;


namespace DriverManager
{
    /// <summary>
    /// Reads settings from appguard.json and scan_cache.json in the application folder.
    /// </summary>
    public static class AppGuardConfig
    {
        private static readonly string _path =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appguard.json");

        private static readonly string _scanCachePath =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scan_cache.json");

        /// <summary>scan_cache.json: the scan cache and the settings MainWindow saves.</summary>
        public static string ScanCachePath => _scanCachePath;

        /// <summary>Returns the ServerUrl from appguard.json, or the fallback if not set.</summary>
        public static string ReadServerUrl(string fallback = "http://localhost:5050")
        {
            try
            {
                if (File.Exists(_path))
                {
                    var doc = JsonDocument.Parse(File.ReadAllText(_path));
                    if (doc.RootElement.TryGetProperty("ServerUrl", out var url))
                        return url.GetString()?.TrimEnd('/') ?? fallback;
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Returns the RestorePointMode from scan_cache.json.
        /// Does NOT read appguard.json. Returns fallback if not set or on error.
        /// </summary>
        public static string ReadRestorePointMode(string fallback = "BeforeInstall")
        {
            try
            {
                if (File.Exists(_scanCachePath))
                {
                    var doc = JsonDocument.Parse(File.ReadAllText(_scanCachePath));
                    if (doc.RootElement.TryGetProperty("RestorePointMode", out var rpm))
                    {
                        var val = rpm.GetString();
                        if (val == "BeforeInstall" || val == "Manual" || val == "Disabled")
                            return val;
                    }
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>Returns the MachineApiKey from appguard.json, or empty string.</summary>
        public static string ReadMachineApiKey()
        {
            try
            {
                if (File.Exists(_path))
                {
                    var doc = JsonDocument.Parse(File.ReadAllText(_path));
                    if (doc.RootElement.TryGetProperty("MachineApiKey", out var v))
                        return v.GetString() ?? "";
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Returns the set of hidden update filenames from scan_cache.json.
        /// </summary>
        public static System.Collections.Generic.HashSet<string> ReadHiddenUpdates()
        {
            var result = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(_scanCachePath))
                {
                    var doc = JsonDocument.Parse(File.ReadAllText(_scanCachePath));
                    if (doc.RootElement.TryGetProperty("HiddenUpdates", out var arr))
                    {
                        foreach (var el in arr.EnumerateArray())
                        {
                            var name = el.GetString();
                            if (!string.IsNullOrEmpty(name)) result.Add(name);
                        }
                    }
                }
            }
            catch { }
            return result;
        }
    }

    /// <summary>
    /// A single per-driver install history record, persisted to update_history.json.
    /// </summary>
    public class UpdateHistoryEntry
    {
        public DateTime InstalledAt { get; set; }
        public string DriverName { get; set; } = "";
        public string VersionBefore { get; set; } = "";
        public string VersionAfter { get; set; } = "";
        public string DriverType { get; set; } = "";
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string Source { get; set; } = "";
        public string? RollbackReason { get; set; }

        public string? ServerPath { get; set; }

        public string? InstallMethod { get; set; }

        public string? InstallTechnique { get; set; }

        [System.Text.Json.Serialization.JsonIgnore]
        public string InstalledAtDisplay => InstalledAt.ToString("yyyy-MM-dd HH:mm");

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsRollback => Source == "Rollback";

        /// <summary>Display string for the RESULT column: plain "Failed"/"Success" for installs, "Restored"/"Failed" for rollbacks.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string ResultDisplay => Source == "Rollback"
            ? (Success ? "Restored" : "Failed")
            : (Success ? "Success" : "Failed");

        [System.Text.Json.Serialization.JsonIgnore]
        public string ResultColor => Success ? "#4CAF50" : "#E53935";

        /// <summary>Display string for the VERSION column: "1.0 → 2.0", or a single version when both match or one is missing.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string VersionDisplay
        {
            get
            {
                if (!string.IsNullOrEmpty(VersionBefore) && !string.IsNullOrEmpty(VersionAfter))
                    return VersionBefore == VersionAfter
                        ? VersionBefore
                        : $"{VersionBefore} → {VersionAfter}";
                return !string.IsNullOrEmpty(VersionBefore) ? VersionBefore : VersionAfter;
            }
        }
    }

    /// <summary>
    /// Reads and appends update_history.json in %LocalAppData%\DriverManager\.
    /// Capped at 500 entries — oldest trimmed on each write.
    /// </summary>
    public static class UpdateHistoryService
    {
        public static readonly string HistoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DriverManager", "update_history.json");

        private static readonly System.Text.Json.JsonSerializerOptions _opts =
            new() { WriteIndented = true };

        public static void AppendEntry(UpdateHistoryEntry entry)
        {
            try
            {
                var list = LoadHistory();
                list.Insert(0, entry);
                if (list.Count > 500)
                    list.RemoveRange(500, list.Count - 500);
                Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath)!);
                File.WriteAllText(HistoryPath, System.Text.Json.JsonSerializer.Serialize(list, _opts));
            }
            catch (Exception ex)
            {
                App.Log($"[UpdateHistory] Write failed: {ex.Message}");
            }
        }

        public static System.Collections.Generic.List<UpdateHistoryEntry> LoadHistory()
        {
            try
            {
                if (!File.Exists(HistoryPath))
                    return new System.Collections.Generic.List<UpdateHistoryEntry>();
                return System.Text.Json.JsonSerializer
                           .Deserialize<System.Collections.Generic.List<UpdateHistoryEntry>>(
                               File.ReadAllText(HistoryPath))
                       ?? new System.Collections.Generic.List<UpdateHistoryEntry>();
            }
            catch (Exception ex)
            {
                App.Log($"[UpdateHistory] Read failed: {ex.Message}");
                return new System.Collections.Generic.List<UpdateHistoryEntry>();
            }
        }
    }

    public record UpdateInfo(Version Version, string DownloadUrl, string ExpectedHash, string BundleUrl);

    /// <summary>
    /// Checks the private server for a newer DriverManager release and
    /// downloads the install package when one is available.
    /// </summary>
    public static class UpdateService
    {
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Asks the server if a newer version exists.
        /// Returns UpdateInfo if yes, null if already up to date or on any error.
        /// </summary>
        public static async Task<UpdateInfo?> CheckAsync(string serverUrl, Version currentVersion)
        {
            try
            {
                var json = await _http.GetStringAsync($"{serverUrl}/api/app/version");
                var doc  = JsonDocument.Parse(json);

                var versionStr = doc.RootElement.GetProperty("version").GetString() ?? "";
                var url        = doc.RootElement.GetProperty("download_url").GetString() ?? "";
                var hash       = doc.RootElement.TryGetProperty("sha256",     out var s) ? s.GetString() ?? "" : "";
                var bundleUrl  = doc.RootElement.TryGetProperty("bundle_url", out var b) ? b.GetString() ?? "" : "";

                if (!Version.TryParse(versionStr, out var newVersion)) return null;
                if (newVersion > currentVersion)
                    return new UpdateInfo(newVersion, serverUrl + url, hash,
                        string.IsNullOrEmpty(bundleUrl) ? "" : serverUrl + bundleUrl);
                return null;
            }
            catch { return null; }                        // fail silently
        }

        /// <summary>
        /// Downloads the file at <paramref name="url"/> to <paramref name="destPath"/>,
        /// reporting 0–100 progress through <paramref name="progress"/>.
        /// </summary>
        public static async Task DownloadAsync(string url, string destPath,
                                               IProgress<int> progress,
                                               System.Threading.CancellationToken ct)
        {
            using var client   = new HttpClient();
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            var total = response.Content.Headers.ContentLength ?? -1L;
            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            await using var file   = File.Create(destPath);

            var buffer     = new byte[81920];            // 80 KB
            long downloaded = 0;
            int  read;

            while ((read = await stream.ReadAsync(buffer, ct)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), ct);
                downloaded += read;
                if (total > 0)
                    progress.Report((int)(downloaded * 100 / total));
            }
        }

        /// <summary>
        /// Returns true if the SHA-256 of <paramref name="filePath"/> matches <paramref name="expectedHash"/>,
        /// or if expectedHash is empty (server did not supply one — skip check).
        /// </summary>
        public static async Task<bool> VerifyHashAsync(string filePath, string expectedHash)
        {
            if (string.IsNullOrEmpty(expectedHash)) return true;
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            await using var stream = File.OpenRead(filePath);
            var hashBytes = await sha256.ComputeHashAsync(stream);
            var actual    = Convert.ToHexString(hashBytes).ToLowerInvariant();
            return actual == expectedHash.ToLowerInvariant();
        }

        /// <summary>
        /// Launches update.bat as a detached process with UseShellExecute=true so it
        /// survives the current process exit. The bat waits for <paramref name="pid"/> to
        /// exit before copying the bundle over <paramref name="installDir"/>.
        /// </summary>
        /// <param name="updaterBat">Full path to update.bat.</param>
        /// <param name="installDir">Current install directory (destination for xcopy).</param>
        /// <param name="bundleDir">Extracted bundle directory (source for xcopy).</param>
        /// <param name="pid">PID of the running DriverManager.exe (bat waits for this to exit).</param>
        public static void LaunchUpdater(string updaterBat, string installDir, string bundleDir, int pid)
        {
            // Strip trailing backslash so "C:\path\" doesn't become "C:\path\"" (CommandLineToArgvW
            // treats \" as an escaped literal quote, corrupting the arg and hanging xcopy /I).
            var cleanInstall = installDir.TrimEnd('\\', '/');
            var cleanBundle  = bundleDir.TrimEnd('\\', '/');
            var psi = new ProcessStartInfo
            {
                FileName        = updaterBat,
                Arguments       = $"\"{cleanInstall}\" \"{cleanBundle}\" {pid}",
                UseShellExecute = true,   // detached — survives WPF app exit
                WindowStyle     = ProcessWindowStyle.Hidden
            };
            Process.Start(psi);
        }
    }

    /// <summary>
    /// Manages dark/light theme switching by swapping one MergedDictionary entry.
    /// Initialize() reads persisted preference and applies it at startup.
    /// Toggle() flips the theme and saves the new preference.
    /// </summary>
    public static class ThemeService
    {
        private static readonly string SettingsPath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "DriverManager", "theme.txt");

        private static bool _isDark;
        public  static bool IsDark => _isDark;

        public static void Initialize()
        {
            if (File.Exists(SettingsPath))
                _isDark = File.ReadAllText(SettingsPath).Trim()
                              .Equals("dark", StringComparison.OrdinalIgnoreCase);
            Apply(_isDark);
        }

        public static void Toggle()
        {
            _isDark = !_isDark;
            Apply(_isDark);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                File.WriteAllText(SettingsPath, _isDark ? "dark" : "light");
            }
            catch { /* ignore persist failures */ }
        }

        private static void Apply(bool dark)
        {
            var uri  = new Uri(dark
                ? "pack://application:,,,/Themes/Dark.xaml"
                : "pack://application:,,,/Themes/Light.xaml");
            var dict = new ResourceDictionary { Source = uri };
            var dicts = Application.Current.Resources.MergedDictionaries;
            var existing = System.Linq.Enumerable.FirstOrDefault(dicts,
                d => d.Source?.OriginalString.Contains("/Themes/") == true);
            if (existing != null) dicts.Remove(existing);
            dicts.Add(dict);
        }
    }

    public partial class App : Application
    {
#if RELEASE_BUILD
        internal const bool IsDevBuild = false;
#else
        internal const bool IsDevBuild = true;
#endif
        internal const string AppId = "DriverManager|Company|v1";
        internal const string AppName = "DriverManager";
        internal static readonly string AppVersion = System.Reflection.Assembly.GetExecutingAssembly()
            .GetName().Version?.ToString() ?? "1.0.0.0";

        internal static readonly string LogPath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            $"DriverManager-{DateTime.Now:yyyy-MM-dd}.log");

        internal static void Log(string message)
        {
            try
            {
                File.AppendAllText(LogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
            catch { }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ThemeService.Initialize();
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;

            UnblockFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppGuardLicenseUI.exe"));

            // Stub runs first to obtain the AppHash; auto-fetch uses it.
            string appHash0 = LicenseService.GetAppHash(AppId);
            DriverServerClient.Initialize(appHash0);
            (int fetchedDays, string fetchedExpiry) = TryAutoFetchLicense(appHash0);

            int rcShort;
            int remainingDays;
            try
            {
                rcShort = LicenseService.ValidateLicense(AppId, AppName, AppVersion, out _, out remainingDays);
            }
            catch (Exception ex)
            {
                Log($"License check exception: {ex}");
                MessageBox.Show(
                    "License check failed:\n\n" + ex.Message +
                    "\n\nMake sure AppGuard.dll is present in the application folder.",
                    "License Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(-1);
                return;
            }

            // Server revoked the order but local .lic still passes RSA — enforce revocation.
            if (_licenseRevoked && LicenseService.IsValid(rcShort))
            {
                Log($"License revoked by server but local .lic still valid (rc={rcShort}) — blocking startup.");
                MessageBox.Show(
                    "Your license has been revoked or has expired.\n\nPlease contact support or purchase a new license.",
                    "License Revoked", MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown(-1);
                return;
            }

            if (LicenseService.IsValid(rcShort))
            {
                if (fetchedDays >= 0) remainingDays = fetchedDays;
                Log($"License valid (rc={rcShort}, remainingDays={remainingDays}). Checking for updates.");
                string serverUrl = AppGuardConfig.ReadServerUrl("http://localhost:5050");
                new UpdateWindow(rcShort, remainingDays, fetchedExpiry, serverUrl, AppVersion).Show();
            }
            else
            {
                Log($"License not valid (rc={rcShort}). AppGuard UI shown. Shutting down.");
                Shutdown(-1);
            }
        }

        internal static (int remainingDays, string expiryDate) TryAutoFetchLicense(string hash)
        {
            try
            {
                if (string.IsNullOrEmpty(hash)) return (-1, "");
                var serverBase = AppGuardConfig.ReadServerUrl("http://localhost:5050");
                var url = $"{serverBase}/api/license/auto-fetch?appHash={hash}";
                var licPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppGuard.lic");
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                using var resp = http.GetAsync(url).GetAwaiter().GetResult();

                if (resp.StatusCode == System.Net.HttpStatusCode.NoContent) // 204 — no license record at all
                {
                    _licenseRevoked = true;
                    Log("auto-fetch: no license record for this hash (204) — deleting local .lic");
                    try { File.Delete(licPath); } catch (Exception dex) { Log($"auto-fetch: .lic delete failed — {dex.Message}"); }
                    return (-1, "");
                }
                if (resp.StatusCode == System.Net.HttpStatusCode.Gone) // 410
                {
                    _licenseRevoked = true;
                    Log("auto-fetch: order revoked/expired (410) — deleting local .lic");
                    try { File.Delete(licPath); } catch (Exception dex) { Log($"auto-fetch: .lic delete failed — {dex.Message}"); }
                    return (-1, "");
                }
                if (!resp.IsSuccessStatusCode) { Log($"auto-fetch: server returned {(int)resp.StatusCode}"); return (-1, ""); }

                var bytes = resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                if (bytes.Length == 0) return (-1, "");

                File.WriteAllBytes(licPath, bytes);
                Log($"auto-fetch: AppGuard.lic saved ({bytes.Length} bytes)");

                int days = -1;
                if (resp.Headers.TryGetValues("X-Remaining-Days", out var d))
                    int.TryParse(System.Linq.Enumerable.FirstOrDefault(d), out days);
                var expiry = "";
                if (resp.Headers.TryGetValues("X-Expiry-Date", out var e))
                    expiry = System.Linq.Enumerable.FirstOrDefault(e) ?? "";

                return (days, expiry);
            }
            catch (Exception ex)
            {
                Log($"auto-fetch: skipped — {ex.Message}");
                return (-1, "");
            }
        }

        private static void UnblockFile(string path)
        {
            try { File.Delete(path + ":Zone.Identifier"); } catch { }
        }

        private static bool _licenseRevoked = false;

        private void OnDispatcherUnhandledException(object sender,
            System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Log($"Unhandled UI exception: {e.Exception}");
            MessageBox.Show("An unexpected error occurred:\n\n" + e.Exception.Message,
                "Driver Manager", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
            Shutdown(-1);
        }

        private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var msg = (e.ExceptionObject as Exception)?.Message ?? e.ExceptionObject?.ToString();
            Log($"Fatal background exception: {e.ExceptionObject}");
            System.Windows.MessageBox.Show(
                "A fatal error occurred:\n\n" + msg,
                "Driver Manager", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }
}
