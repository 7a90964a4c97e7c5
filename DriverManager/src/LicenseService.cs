/*
 * Wraps the exports of AppGuard.dll that read the app hash and stored license token, validate the
 * license and activate it, and maps their integer return codes to labels and badge colours. The
 * text outputs come back through StringBuilder buffers whose capacity is also passed as the size
 * argument. GetAppHash, GetLicenseToken and ActivateLicense catch exceptions and return an empty
 * string or -99. ValidateLicense does not catch anything. Activation also sends the first usable
 * local IPv4 address.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DriverManager;

/// <summary>
/// Wraps AppGuard.dll P/Invoke calls used by the driver app for license
/// validation, activation, and retrieval of its own app hash.
/// </summary>
internal static class LicenseService
{
    /// <summary>
    /// Returns the app hash reported by AppGuard.
    /// Empty string if not found or AppGuard is unavailable.
    /// </summary>
    public static string GetAppHash(string appId)
    {
        try
        {
            // The capacity and the size argument are the same value, so the native side knows how
            // many characters it may write.
            var buf = new StringBuilder(65); // 64 hex + null terminator
            return AG_GetAppHash(appId, buf, 65) ? buf.ToString() : "";
        }
        catch
        {
            // Any exception, such as the DLL failing to load, gives the same empty string as a
            // false return.
            return "";
        }
    }

    [DllImport("AppGuard.dll", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    private static extern bool AG_GetAppHash(
        string appId,
        StringBuilder outHash, int outSize);

    /// <summary>
    /// Has no try/catch, so a load or entry-point failure reaches the caller. The result is meant
    /// to be checked with IsValid and the constants below.
    /// </summary>
    public static int ValidateLicense(string appId, string appName, string appVersion,
                                       out int licenseType, out int remainingDays)
        => AG_ValidateLicense(appId, appName, appVersion, out licenseType, out remainingDays);

    /// <summary>
    /// Returns the stored license token.
    /// Empty string if not activated or AppGuard unavailable.
    /// </summary>
    public static string GetLicenseToken()
    {
        try
        {
            // The capacity 32 is also passed as maxLen. A false return gives "".
            var buf = new StringBuilder(32);
            return AG_GetLicenseToken(buf, 32) ? buf.ToString() : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Activates the license. Returns (retCode, errorMessage).
    /// retCode: 1=Full OK, 2=Trial OK, 0=Expired, negative=error.
    /// </summary>
    public static (int retCode, string error) ActivateLicense(
        string appId, string token, string appVersion, string serverUrl)
    {
        // The native call fills this buffer. Its text is returned with every code, and it may be
        // empty on success.
        var errorMsg = new StringBuilder(512);
        try
        {
            // Gives "" when no address qualifies.
            var ip  = GetLocalIPv4();
            int ret = AG_ActivateLicense(appId, token, appVersion, ip, serverUrl,
                                          errorMsg, 512);
            return (ret, errorMsg.ToString());
        }
        catch (Exception ex)
        {
            // -99 matches none of the constants, so IsValid returns false, LicenseLabel shows
            // "Invalid License" and the badge uses the red fallback.
            return (-99, ex.Message);
        }
    }

    /// <summary>Returns the first non-loopback, non-APIPA IPv4 address.</summary>
    private static string GetLocalIPv4()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces that are down and loopback adapters are skipped.
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 addresses are considered. IPv6 addresses on the same adapter are
                    // ignored.
                    if (addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                        continue;
                    if (IPAddress.IsLoopback(addr.Address)) continue;

                    var bytes = addr.Address.GetAddressBytes();
                    if (bytes[0] == 169 && bytes[1] == 254) continue; // APIPA
                    return addr.Address.ToString();
                }
            }
        }
        catch { }
        // Reached when no address qualifies or when enumeration throws.
        return "";
    }

    // ── Return code constants ─────────────────────────────────────────────────
    public const int AG_LICENSE_TAMPERED = -2;
    public const int AG_LICENSE_INVALID  = -1;
    public const int AG_LICENSE_EXPIRED  =  0;
    public const int AG_LICENSE_FULL     =  1;
    public const int AG_LICENSE_TRIAL    =  2;

    /// <summary>
    /// Only full (1) and trial (2) count. Expired (0), every negative code and -99 do not.
    /// </summary>
    public static bool IsValid(int returnCode)
        => returnCode == AG_LICENSE_FULL || returnCode == AG_LICENSE_TRIAL;

    /// <summary>
    /// For example, (1, 30) gives "Activated  ·  30 day(s) left", while (1, -1) drops the count and
    /// gives "Activated". The trial label always shows the day count.
    /// </summary>
    public static string LicenseLabel(int returnCode, int remainingDays) => returnCode switch
    {
        AG_LICENSE_FULL =>
            remainingDays >= 0 ? $"Activated  ·  {remainingDays} day(s) left" : "Activated",
        AG_LICENSE_TRIAL =>
            $"Trial  ·  {remainingDays} day(s) left",
        AG_LICENSE_EXPIRED  => "License Expired",
        AG_LICENSE_TAMPERED => "License Tampered",
        _                   => "Invalid License",
    };

    /// <summary>
    /// Every code other than full and trial, including -99, gets the red colour.
    /// </summary>
    public static string LicenseBadgeColor(int returnCode) => returnCode switch
    {
        AG_LICENSE_FULL  => "#4FC3F7",
        AG_LICENSE_TRIAL => "#FFB300",
        _                => "#EF5350",
    };

    // ── P/Invoke ──────────────────────────────────────────────────────────────

    [DllImport("AppGuard.dll", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    private static extern int AG_ValidateLicense(
        [MarshalAs(UnmanagedType.LPStr)] string appId,
        [MarshalAs(UnmanagedType.LPStr)] string appName,
        [MarshalAs(UnmanagedType.LPStr)] string appVersion,
        out int licenseType, out int remainingDays);

    [DllImport("AppGuard.dll", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    private static extern bool AG_GetLicenseToken(
        StringBuilder outToken, int maxLen);

    /// <summary>
    /// errorLen tells the native side the capacity of errorMsg. ActivateLicense passes 512 to match
    /// its buffer.
    /// </summary>
    [DllImport("AppGuard.dll", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    private static extern int AG_ActivateLicense(
        [MarshalAs(UnmanagedType.LPStr)] string appId,
        [MarshalAs(UnmanagedType.LPStr)] string token,
        [MarshalAs(UnmanagedType.LPStr)] string appVersion,
        [MarshalAs(UnmanagedType.LPStr)] string ipAddress,
        [MarshalAs(UnmanagedType.LPStr)] string serverUrl,
        StringBuilder errorMsg, int errorLen);

}
