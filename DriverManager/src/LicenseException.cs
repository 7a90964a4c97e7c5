/*
 * Declares an internal license exception and a mapping from license detail codes to readable
 * messages.
 */
using System;

namespace DriverManager
{
    internal sealed class LicenseException : Exception
    {
        public LicenseException(string message) : base(message) { }

        /// <summary>
        /// Known codes must match exactly, including case. Any other non-empty detail is echoed
        /// after a prefix, so "X" gives "License error: X". Null or empty text gets the generic
        /// fallback. The guarded arm must stay above the final discard arm, which would otherwise
        /// catch every input.
        /// </summary>
        internal static string ToUserMessage(string detail) => detail switch
        {
            "TRIAL_EXPIRED"        => "Your trial license has expired. Please purchase a full license to continue using driver updates.",
            "FULL_EXPIRED"         => "Your license subscription has expired. Please renew to continue using driver updates.",
            "FULL_REVOKED"         => "Your license has been revoked. Please contact support.",
            "NO_LICENSE"           => "No license found for this machine. Please activate your license.",
            "LICENSE_MISSING"      => "License information is missing. Please restart the application.",
            "LICENSE_CHECK_FAILED" => "The server could not verify your license. Please try again later.",
            _ when !string.IsNullOrEmpty(detail) => $"License error: {detail}",
            _ => "License validation failed. Please check your license status."
        };
    }
}
