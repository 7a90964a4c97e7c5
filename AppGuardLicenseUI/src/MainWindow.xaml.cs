/*
 * Drives a licensing window that asks a native library for a per-app hash, sends it to a license
 * server, and uses the server's answer to choose which panels, status pill and wording to show.
 * The hash and server URL are then used again by three actions: re-downloading the license file
 * over HTTP, requesting a trial through the native library, and activating a typed token through
 * the native library. Blocking HTTP and native calls run inside Task.Run, and their results come
 * back to the UI thread. Success in each action restarts the host executable and closes the
 * window. The server address comes from a JSON file next to the executable and is re-read on every
 * access.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AppGuardLicenseUI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Native call that writes the hash into outHash, which must hold at least outSize characters.
    /// Its bool result decides whether GetAppHash uses the buffer or returns an empty string.
    /// </summary>
    [DllImport("AppGuard.dll", CallingConvention = CallingConvention.Cdecl,
               CharSet = CharSet.Ansi)]
    private static extern bool AG_GetAppHash(string appId,
                                             StringBuilder outHash, int outSize);

    /// <summary>
    /// Native trial request. The int result is a status code: RequestLicense_Click treats 0 as
    /// success and -4 as a trial already used. Any text the library writes into errorMsg is shown
    /// for other codes.
    /// </summary>
    [DllImport("AppGuard.dll", CallingConvention = CallingConvention.Cdecl,
               CharSet = CharSet.Ansi)]
    private static extern int AG_RequestLicense(
        string appId, string fullName, string company, string email,
        string phone, string appName, string appVersion,
        string ipAddress, string serverUrl, string licenseType,
        StringBuilder errorMsg, int errorLen);

    /// <summary>
    /// Native token activation. It returns 0 on success, and ActivateLicense_Click shows errorMsg
    /// or the numeric code otherwise.
    /// </summary>
    [DllImport("AppGuard.dll", CallingConvention = CallingConvention.Cdecl,
               CharSet = CharSet.Ansi)]
    private static extern int AG_ActivateLicense(
        string appId, string token, string appVersion,
        string ipAddress, string serverUrl,
        StringBuilder errorMsg, int errorLen);

    /// <summary>
    /// Verdict handed in by the host about its local license file. Only the exact value "TAMPERED"
    /// changes behaviour.
    /// </summary>
    private readonly string _localResult;
    /// <summary>
    /// Resolved against the application base directory, not the working directory, so launching
    /// from another folder still finds the file.
    /// </summary>
    private static readonly string _configPath =
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appguard.json");

    /// <summary>
    /// Re-reads and re-parses the config on every get. Each failure path gives the built-in
    /// default: a missing file, unreadable JSON, a missing key, or a JSON null. A non-string value
    /// also ends up there, because GetString throws into the empty catch. Trailing slashes are
    /// trimmed, so later code can append "/api/..." without doubling the slash.
    /// </summary>
    private static string ServerUrl
    {
        get
        {
            try
            {
                if (File.Exists(_configPath))
                {
                    var doc = JsonDocument.Parse(File.ReadAllText(_configPath));
                    if (doc.RootElement.TryGetProperty("ServerUrl", out var url))
                        return url.GetString()?.TrimEnd('/') ?? "http://localhost:5050";
                }
            }
            catch { }
            return "http://localhost:5050";
        }
    }

    /// <summary>
    /// Bound as the DataContext, so the form fields edit this object directly, and the pre-fill in
    /// Window_Loaded shows up in the inputs.
    /// </summary>
    public LicenseRequest Request { get; set; }

    /// <summary>
    /// One colour set per pill state: pill background, label text, and the dot glyph.
    /// </summary>
    private readonly record struct PillColors(Color Bg, Color Fg, Color Dot);

    private static readonly PillColors Green = new(
        Color.FromRgb(209, 250, 229), // emerald-100
        Color.FromRgb(6, 95, 70), // emerald-800
        Color.FromRgb(5, 150, 105)); // emerald-600

    private static readonly PillColors Red = new(
        Color.FromRgb(254, 226, 226), // red-100
        Color.FromRgb(153, 27, 27), // red-800
        Color.FromRgb(220, 38, 38)); // red-600

    private static readonly PillColors Indigo = new(
        Color.FromRgb(224, 231, 255), // indigo-100
        Color.FromRgb(55, 48, 163), // indigo-800
        Color.FromRgb(99, 102, 241)); // indigo-500

    /// <summary>
    /// The IP address is captured once here and reused for every later request and activation in
    /// this window.
    /// </summary>
    public MainWindow(string appId, string appName, string appVersion,
                      string localResult)
    {
        InitializeComponent();
        Request = new LicenseRequest
        {
            AppId = appId,
            AppName = appName,
            AppVersion = appVersion,
            IpAddress = NetworkHelper.GetStaticIPv4(),
        };
        DataContext = Request;
        // Only the version is taken from the arguments. The product wording in the title is fixed.
        Title = $"License — DriverManager {appVersion}";
        _localResult = localResult ?? "";
    }

    // ── Window loaded ─────────────────────────────────────────
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Shown before the first await so the user sees progress during the network lookup. The
        // finally block hides it on every path, including the early returns.
        StartupOverlay.Visibility = Visibility.Visible;
        StartupStatusText.Text = "Checking license status…";

        try
        {
            // Tampered: the local license file failed verification.
            // Offer a re-download.
            if (_localResult == "TAMPERED")
            {
                // The host's verdict wins without asking the server. The "tampered" panel shows
                // both the re-download block and the token block.
                ShowPanel("tampered");
                SetStatusPill("License Tampered", Red);
                TitleText.Text = "License file issue";
                SubtitleText.Text =
                    "Your license couldn't be verified on this device — " +
                    "this can happen after a corrupted download or a modified install. " +
                    "Try re-downloading below, or contact support if this continues.";
                BtnRedownload.Content = "Re-download License";
                return;
            }

            // Runs on the UI thread. An empty result makes FetchLicenseLookup return null, which
            // lands in the fresh-install branch below.
            string appHash = GetAppHash();

            // Ask the server for the license state and pre-filled data.
            LicenseLookup? lookup = await Task.Run(() =>
                FetchLicenseLookup(appHash));

            // Null covers four cases: no server record, an empty hash, a network timeout, and an
            // unparsable reply. All four are treated as a new installation.
            if (lookup != null)
            {
                // Pre-fill form with server data
                if (!string.IsNullOrEmpty(lookup.FullName)) Request.Name = lookup.FullName;
                // Empty server values never overwrite what Request already holds. These
                // assignments run on the UI thread after the await, so the bindings update safely.
                if (!string.IsNullOrEmpty(lookup.Company)) Request.Company = lookup.Company;
                if (!string.IsNullOrEmpty(lookup.Email)) Request.Email = lookup.Email;
                if (!string.IsNullOrEmpty(lookup.Phone)) Request.Phone = lookup.Phone;

                // Trial still valid on the server, but the local file is
                // missing or unreadable: offer a re-download.
                if (lookup.Reason == "OK" && lookup.LicenseType == "TRIAL")
                {
                    // This panel shows only the re-download block. ShowPanel hides the token entry
                    // here.
                    ShowPanel("redownload");
                    SetStatusPill($"Trial Active · {lookup.RemainingDays} day(s) left", Green);
                    TitleText.Text = "Something's wrong with your license file";
                    SubtitleText.Text =
                        $"Your trial is still active — you have {lookup.RemainingDays} day(s) remaining — " +
                        "but something's wrong with the license file on this device. Click below to re-download it.";
                    BtnRedownload.Content = $"Re-download License ({lookup.RemainingDays} day(s) left)";
                    return;
                }

                // Full license valid on the server, but the local file is
                // missing or unreadable: offer a re-download.
                if (lookup.Reason == "OK" && lookup.LicenseType == "FULL")
                {
                    // Reuses the "tampered" layout so the token entry stays available beside the
                    // re-download button.
                    ShowPanel("tampered");
                    SetStatusPill("Couldn't Verify", Red);
                    TitleText.Text = "Couldn't verify your license on this device";
                    SubtitleText.Text =
                        "Your license is active on our end, but this device " +
                        "couldn't read it — often a permissions or file issue. " +
                        "Re-download it below.";
                    BtnRedownload.Content = "Re-download License";
                    return;
                }

                // The remaining cases fall through to the finally block without returning. "OK"
                // with a licenseType other than TRIAL or FULL reaches the final else and is shown
                // as a new installation.
                if (lookup.Reason == "TRIAL_EXPIRED")
                {
                    ShowPanel("expired");
                    SetStatusPill("Trial Expired", Red);
                    TitleText.Text = "Your trial has ended";
                    SubtitleText.Text =
                        "Purchase a full license to keep using DriverManager, " +
                        "or enter your token below if you've already bought.";
                }
                else if (lookup.Reason == "FULL_EXPIRED")
                {
                    ShowPanel("expired");
                    SetStatusPill("License Expired", Red);
                    TitleText.Text = "Your license has expired";
                    SubtitleText.Text =
                        "Renew your license to keep using DriverManager, " +
                        "or enter your token below if you've already renewed.";
                }
                else if (lookup.Reason == "ACCESS_DISABLED")
                {
                    // The "disabled" panel shows only the token block. There is no re-download and
                    // no buy section.
                    ShowPanel("disabled");
                    SetStatusPill("Access Disabled", Red);
                    TitleText.Text = "Your license has been disabled";
                    SubtitleText.Text =
                        "This license was disabled by an administrator. " +
                        "Contact support, or enter a new activation token below if you have one.";
                }
                else
                {
                    // Reason is "" or unknown — registered with no license info yet
                    ShowPanel("request");
                    SetStatusPill("New Installation", Indigo);
                    TitleText.Text = "Get started with DriverManager";
                    SubtitleText.Text =
                        "Start a free 7-day trial, or activate below with a token " +
                        "if you've already purchased a license.";
                }
            }
            else
            {
                // No record on server — fresh install
                ShowPanel("request");
                SetStatusPill("New Installation", Indigo);
                TitleText.Text = "Get started with DriverManager";
                SubtitleText.Text =
                    "Start a free 7-day trial, or activate below with a token " +
                    "if you've already purchased a license.";
            }
        }
        catch
        {
            // Any exception thrown anywhere in the sequence above falls back to the same
            // fresh-install view as a null lookup.
            ShowPanel("request");
            SetStatusPill("New Installation", Indigo);
            TitleText.Text = "Get started with DriverManager";
            SubtitleText.Text =
                "Start a free 7-day trial, or activate below with a token " +
                "if you've already purchased a license.";
        }
        finally
        {
            // Runs after the early returns too, so the overlay never stays up.
            StartupOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Allocates new brushes on every call, so each call fully replaces the pill's previous
    /// colours.
    /// </summary>
    private void SetStatusPill(string text, PillColors colors)
    {
        StatusPill.Background = new SolidColorBrush(colors.Bg);
        StatusPillText.Text = text;
        StatusPillText.Foreground = new SolidColorBrush(colors.Fg);
        StatusDot.Foreground = new SolidColorBrush(colors.Dot);
    }

    // ── Window_SizeChanged ────────────────────────────────────
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Re-centres the window vertically whenever its height changes; the horizontal position is
        // left alone. Example: a work area 1040 high and a window 600 high give Top = 220. A
        // window 1200 high gives -80, which is clamped to 0.
        if (e.HeightChanged)
        {
            double newHeight = e.NewSize.Height;
            if (newHeight > 0)
                Top = Math.Max(0, (SystemParameters.WorkArea.Height - newHeight) / 2);
        }
    }

    // ── License lookup ─────────────────────────────────────────
    private record LicenseLookup(
        string Reason, int RemainingDays, string LicenseType,
        string FullName, string Company, string Email, string Phone);

    /// <summary>
    /// Blocks synchronously on HTTP, so it is only called through Task.Run. The 5-second timeout
    /// bounds how long the startup overlay can stay. Every failure returns null instead of
    /// throwing.
    /// </summary>
    private LicenseLookup? FetchLicenseLookup(string appHash)
    {
        // Always ask the server; no record means a fresh install.
        try
        {
            if (string.IsNullOrEmpty(appHash)) return null;

            // ServerUrl is already trimmed, and the hash is appended as the only query parameter.
            string url = $"{ServerUrl.TrimEnd('/')}/api/license/lookup?appHash={appHash}";
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var resp = client.GetStringAsync(url).GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(resp);
            var root = doc.RootElement;

            // A missing or false "found" means no record. A non-boolean value makes GetBoolean
            // throw, and the outer catch turns that into null as well.
            if (!root.TryGetProperty("found", out var found) || !found.GetBoolean())
                return null;

            // Each field is optional and defaults to "" or 0. A present field of the wrong JSON
            // type throws, which discards the whole lookup rather than that one field.
            string reason = root.TryGetProperty("reason", out var rs)
                ? rs.GetString() ?? "" : "";
            int remainingDays = root.TryGetProperty("remainingDays", out var rd)
                ? rd.GetInt32() : 0;
            string licenseType = root.TryGetProperty("licenseType", out var lt)
                ? lt.GetString() ?? "" : "";
            string fullName = root.TryGetProperty("fullName", out var fn)
                ? fn.GetString() ?? "" : "";
            string company = root.TryGetProperty("company", out var co)
                ? co.GetString() ?? "" : "";
            string email = root.TryGetProperty("email", out var em)
                ? em.GetString() ?? "" : "";
            string phone = root.TryGetProperty("phone", out var ph)
                ? ph.GetString() ?? "" : "";

            return new LicenseLookup(reason, remainingDays, licenseType,
                fullName, company, email, phone);
        }
        catch { return null; }
    }

    // ── Show panel ─────────────────────────────────────────────
    private void ShowPanel(string panel)
    {
        // Panel names map to blocks as follows. "request" shows the request and token blocks.
        // "redownload" shows re-download only. "tampered" shows re-download and token. "expired"
        // shows buy and token. "disabled" shows token only. Any other name hides all four.
        BlockRequest.Visibility = panel == "request" ? Visibility.Visible : Visibility.Collapsed;
        BlockRedownload.Visibility = (panel == "redownload" || panel == "tampered")
            ? Visibility.Visible : Visibility.Collapsed;
        BlockExpiredBuy.Visibility = panel == "expired" ? Visibility.Visible : Visibility.Collapsed;
        BlockToken.Visibility = (panel == "request" || panel == "expired"
                                 || panel == "tampered" || panel == "disabled")
            ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── Re-download license ────────────────────────────────────
    private async void RedownloadLicense_Click(object sender, RoutedEventArgs e)
    {
        // Re-enabled only on failure. On success the window closes, so the button stays disabled.
        BtnRedownload.IsEnabled = false;
        // Because the re-download block is visible in this state, ShowRequestStatus routes the
        // message to the re-download feedback area.
        ShowRequestStatus("Re-downloading license…", false, showSpinner: true);

        try
        {
            // Computed on the UI thread before the worker starts. An empty hash is still sent, and
            // the server's response decides the result.
            string hash = GetAppHash();
            string licPath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "AppGuard.lic");

            // The inner catch turns every failure into false: a timeout, a non-success status, an
            // empty body, or a file write error.
            bool ok = await Task.Run(() =>
            {
                try
                {
                    string url = $"{ServerUrl.TrimEnd('/')}/api/license/auto-fetch?appHash={hash}";
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                    using var resp = client.GetAsync(url).GetAwaiter().GetResult();
                    if (!resp.IsSuccessStatusCode) return false;
                    var bytes = resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    if (bytes.Length == 0) return false;
                    // Replaces any existing license file in the base directory with the downloaded
                    // bytes as they are.
                    File.WriteAllBytes(licPath, bytes);
                    return true;
                }
                catch { return false; }
            });

            if (ok)
            {
                ShowRequestStatus("License downloaded. Restarting…", false);
                // A short pause so the success message is visible before the window closes.
                await Task.Delay(800);
                RestartHostApp();
            }
            else
            {
                ShowRequestStatus("Download failed. Please try again.", true);
                BtnRedownload.IsEnabled = true;
            }
        }
        catch
        {
            ShowRequestStatus("Download failed. Please try again.", true);
            BtnRedownload.IsEnabled = true;
        }
    }

    // ── Request license ────────────────────────────────────────
    private async void RequestLicense_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed copies are taken here. Any of them may be null if the field was never filled.
        string name = Request.Name?.Trim();
        string company = Request.Company?.Trim();
        string email = Request.Email?.Trim();
        string phone = Request.Phone?.Trim();
        string appId = Request.AppId ?? "";
        string appName = Request.AppName ?? "";
        string appVersion = Request.AppVersion ?? "";

        // Validation applies only while the request block is visible. Otherwise the fields are
        // sent as they are, with null turned into an empty string.
        bool freshInstall = BlockRequest.Visibility == Visibility.Visible;
        if (freshInstall)
        {
            if (string.IsNullOrWhiteSpace(name) ||
                string.IsNullOrWhiteSpace(company) ||
                string.IsNullOrWhiteSpace(email) ||
                string.IsNullOrWhiteSpace(phone))
            {
                ShowRequestStatus("All fields are required.", true);
                return;
            }
            if (!IsValidEmail(email))
            {
                ShowRequestStatus("Please enter a valid email address.", true);
                return;
            }
            // Accepts 1 to 10 digits with nothing else. "0123" passes; "555-1234" and an 11-digit
            // number fail.
            if (!Regex.IsMatch(phone, @"^\d{1,10}$"))
            {
                ShowRequestStatus("Phone number must be up to 10 digits.", true);
                return;
            }
        }

        // Disables the request button and shows a spinner. The finally block below always
        // re-enables it.
        SetRequestBusy(true, "Contacting license server…");

        try
        {
            // Turns nulls into empty strings before the values cross to the worker thread, because
            // the native call receives them as ANSI strings.
            string n = name ?? "", c = company ?? "", em = email ?? "", ph = phone ?? "";
            var (res, err) = await Task.Run(() =>
            {
                var sb = new StringBuilder(512);
                // The license type is always "TRIAL" here. Request.IpAddress is read inside the
                // worker lambda.
                int r = AG_RequestLicense(
                    appId, n, c, em, ph, appName, appVersion,
                    Request.IpAddress ?? "", ServerUrl, "TRIAL", sb, 512);
                return (r, sb.ToString());
            });

            // 0 restarts the host immediately. -4 offers the buy page. Any other code shows the
            // library's message, or "Request failed (code N)." if that message is empty.
            if (res == 0)
                RestartHostApp();
            else if (res == -4)
            {
                var result = MessageBox.Show(
                    "A trial license has already been issued for this machine.\n\n" +
                    "Would you like to purchase a full license?",
                    "Trial Already Used",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);
                if (result == MessageBoxResult.Yes)
                    OpenBuyPage();
            }
            else
                ShowRequestStatus(string.IsNullOrEmpty(err) ? $"Request failed (code {res})." : err, true);
        }
        finally
        {
            // Runs even after RestartHostApp has closed the window.
            SetRequestBusy(false);
        }
    }

    // ── Buy full license ───────────────────────────────────────
    private void BuyFull_Click(object sender, RoutedEventArgs e)
    {
        OpenBuyPage();
    }

    private void OpenBuyPage()
    {
        // ServerUrl never ends in "/", so this concatenation yields exactly one slash. A failure
        // to launch the browser is swallowed.
        string page = ServerUrl + "/home/#pricing";
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(page) { UseShellExecute = true }); } catch { }
    }

    // ── Activate license — validate token format ───────────────
    private async void ActivateLicense_Click(object sender, RoutedEventArgs e)
    {
        // Upper-casing before validation means lowercase input such as "ab1cd-..." is accepted and
        // sent as "AB1CD-...".
        string token = TxtActivationToken.Text.Trim().ToUpperInvariant();

        if (string.IsNullOrEmpty(token))
        {
            ShowActivateStatus("Please enter your activation token.", true);
            return;
        }

        // Validate XXXXX-XXXXX-XXXXX-XXXXX-XXXXX
        if (!IsValidTokenFormat(token))
        {
            ShowActivateStatus(
                "Token format must be XXXXX-XXXXX-XXXXX-XXXXX-XXXXX.",
                true);
            return;
        }

        // Both buttons stay disabled for the duration of the native call. They are turned back on
        // right after it returns, whatever the result.
        BtnActivate.IsEnabled = false;
        BtnBuyFull.IsEnabled = false;
        ShowActivateStatus("Activating…", false, showSpinner: true);

        string appId = Request.AppId ?? "";
        string appVersion = Request.AppVersion ?? "";
        string ipAddress = Request.IpAddress ?? "";

        var (res, err) = await Task.Run(() =>
        {
            var sb = new StringBuilder(512);
            int r = AG_ActivateLicense(appId, token, appVersion, ipAddress, ServerUrl, sb, 512);
            return (r, sb.ToString());
        });

        BtnActivate.IsEnabled = true;
        BtnBuyFull.IsEnabled = true;

        // 0 is the only success code. After a 1.2-second pause the host is restarted.
        if (res == 0)
        {
            ShowActivateStatus("✓ License activated successfully! Restarting…", false);
            await Task.Delay(1200);
            RestartHostApp();
        }
        else
        {
            // Shows the library's message when there is one, otherwise "Activation failed (code
            // N).".
            ShowActivateStatus(string.IsNullOrEmpty(err) ? $"Activation failed (code {res})." : err, true);
        }
    }

    // ── Restart host app ───────────────────────────────────────
    private void RestartHostApp()
    {
        // The executable name is built from AppName plus ".exe" in the base directory. If no such
        // file exists, the window only closes.
        string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Request.AppName + ".exe");
        if (File.Exists(exePath))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exePath) { UseShellExecute = true });

        // Closes on both paths, so a missing host executable still ends this window.
        Close();
    }

    // ── Get app hash ────────────────────────────────────────────
    private string GetAppHash()
    {
        try
        {
            // A 65-character buffer is passed together with the same size. A false result, or any
            // exception from loading or calling the library, yields an empty string.
            var sb = new StringBuilder(65);
            return AG_GetAppHash(Request.AppId ?? "", sb, 65) ? sb.ToString() : "";
        }
        catch { return ""; }
    }

    private static bool IsValidEmail(string email)
    {
        return Regex.IsMatch(email,
            @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
            RegexOptions.IgnoreCase);
    }

    // Phone field is digits-only and capped to 10 characters
    // (enforced separately by MaxLength="10" on the TextBox in XAML;
    // these handlers prevent pasting/typing non-digits).
    private void TxtPhone_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Setting Handled to true drops the input, so a typed chunk is accepted only if every
        // character in it is a digit.
        e.Handled = !_digitsOnly.IsMatch(e.Text);
    }

    private void TxtPhone_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Rejects the whole paste if it has no text or contains any non-digit. "555 1234" is
        // refused entirely, not filtered.
        if (!e.DataObject.GetDataPresent(System.Windows.DataFormats.Text) ||
            !_digitsOnly.IsMatch((string)e.DataObject.GetData(System.Windows.DataFormats.Text)))
        {
            e.CancelCommand();
        }
    }

    /// <summary>
    /// Exactly 29 characters: five groups of five uppercase letters or digits, joined by four
    /// hyphens.
    /// </summary>
    private static bool IsValidTokenFormat(string token)
    {
        // Format: XXXXX-XXXXX-XXXXX-XXXXX-XXXXX
        // where X = [A-Z0-9] (uppercase alpha or digit)
        return Regex.IsMatch(token, @"^[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}$");
    }

    // True while the re-download panel is visible, so its status
    // elements are used instead of the request panel's.
    private bool IsRedownloadActive =>
        BlockRedownload.Visibility == Visibility.Visible;

    // ── UI helpers ─────────────────────────────────────────────
    private void SetRequestBusy(bool busy, string msg = "")
    {
        // Passing false only re-enables the button. Any status message already shown stays in
        // place.
        BtnRequest.IsEnabled = !busy;
        if (busy) ShowRequestStatus(msg, false, showSpinner: true);
    }

    // One status helper serves both the request panel and the redownload
    // panel; it picks whichever panel is currently visible.
    private void ShowRequestStatus(string msg, bool isError, bool showSpinner = false)
    {
        // Recomputed on every call, so switching panels between calls moves the feedback to the
        // newly visible area.
        var panel   = IsRedownloadActive ? RedownloadFeedback      : RequestFeedback;
        var spinner = IsRedownloadActive ? RedownloadSpinnerWrap   : RequestSpinnerWrap;
        var text    = IsRedownloadActive ? RedownloadStatusText    : RequestStatusText;

        // An empty message hides the feedback area but still clears the text and sets the spinner.
        panel.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
        spinner.Visibility = showSpinner ? Visibility.Visible : Visibility.Collapsed;
        text.Text = msg;
        // Errors use the red dot colour. Other messages use a fixed neutral colour.
        text.Foreground = new SolidColorBrush(
            isError ? Red.Dot : Color.FromRgb(107, 114, 128));
    }

    private void ShowActivateStatus(string msg, bool isError, bool showSpinner = false)
    {
        // Works like ShowRequestStatus but always targets the activation area, and non-error
        // messages are green.
        ActivateFeedback.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
        ActivateSpinnerWrap.Visibility = showSpinner ? Visibility.Visible : Visibility.Collapsed;
        ActivateStatusText.Text = msg;
        ActivateStatusText.Foreground = new SolidColorBrush(
            isError ? Red.Dot : Green.Dot);
    }

    /// <summary>
    /// Needs at least one digit, so an empty input or an empty paste fails the match and is
    /// rejected.
    /// </summary>
    private static readonly Regex _digitsOnly = new Regex(@"^\d+$");
}
