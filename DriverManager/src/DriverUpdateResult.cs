/*
 * Immutable outcome of one driver update, with optional error and server path.
 */
namespace DriverManager;

public record DriverUpdateResult(
    string DriverName,
    string VersionBefore,
    string VersionAfter,
    string Source,
    bool   Success,
    string? Error        = null,
    string? ServerPath   = null
);
