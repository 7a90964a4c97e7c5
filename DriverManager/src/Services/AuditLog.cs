/*
 * Appends timestamped one-line records of update checks and driver updates to a file in the
 * program's base directory. Each call opens the file and appends one line. A failed write goes to
 * App.Log and is never thrown.
 */
using System.IO;

namespace DriverManager.Services;

/// <summary>
/// Appends user-visible actions to DriverManager-audit.log beside the program's other logs.
/// </summary>
public static class AuditLog
{
    private static readonly string LogPath =
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DriverManager-audit.log");

    public static void LogCheckUpdates(string outcome) => Write($"Check updates: {outcome}");

    public static void LogUpdateDrivers(string outcome, int targetCount) =>
        Write($"Update drivers ({targetCount} target(s)): {outcome}");

    private static void Write(string line)
    {
        try { File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}{Environment.NewLine}"); }
        catch (Exception ex) { App.Log($"[AuditLog] Write failed: {ex.Message}"); }
    }
}
