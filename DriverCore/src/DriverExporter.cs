/*
 * Exports Windows driver files to a folder by two routes. For device drivers it runs pnputil to
 * find a device's current INF name, which ExportNonPrinterAsync takes, and has pnputil export that
 * package. For printer drivers it reads the spooler's driver list through EnumPrinterDrivers level
 * 6, and ExportPrinter copies the files of one named driver. RunAsync runs each external process
 * and turns any failure into exit code -1 instead of throwing.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DriverCore;

public static class DriverExporter
{
    public static async Task<string> FindCurrentInfAsync(string deviceInstanceId)
    {
        var (ec, stdout, _) = await RunAsync("pnputil", $"/enum-devices /instanceid \"{deviceInstanceId}\" /drivers");
        // A failed pnputil run and a missing "Driver Name:" line both return an empty string.
        if (ec != 0) return "";
        foreach (var line in stdout.Split('\n'))
        {
            var t = line.Trim();
            if (t.StartsWith("Driver Name:", StringComparison.OrdinalIgnoreCase))
            {
                int i = t.IndexOf(':');
                // The first matching line wins and is split at its first colon, so "Driver Name:
                // oem12.inf" yields "oem12.inf".
                return i < 0 ? "" : t[(i + 1)..].Trim();
            }
        }
        return "";
    }

    public static async Task<int> ExportNonPrinterAsync(string infName, string destDir, IProgress<string>? progress = null)
    {
        Directory.CreateDirectory(destDir);
        progress?.Report($"Exporting {infName}…");
        // On a non-zero exit, 0 is returned. The count below takes only files directly in destDir,
        // including any that were there before the export.
        var (ec, _, _) = await RunAsync("pnputil", $"/export-driver \"{infName}\" \"{destDir}\"");
        if (ec != 0) return 0;
        // exported folder contains the .inf plus any CopyFiles — count files
        return Directory.GetFiles(destDir).Length;
    }

    public static IEnumerable<(string Name, string[] Files)> EnumeratePrinterDriverFiles()
    {
        uint needed = 0, returned = 0;
        // This first call, with no buffer and size 0, only probes for size: it sets needed to the
        // required byte count, and its bool result is ignored.
        NativePrinter.EnumPrinterDrivers(null, null, 6, IntPtr.Zero, 0, ref needed, ref returned);
        if (needed == 0) yield break;
        // The buffer holds the structure array and the strings its pointers refer to. Since this
        // is an iterator, the finally frees it when enumeration ends or the caller disposes the
        // enumerator, such as at ExportPrinter's break.
        IntPtr buf = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!NativePrinter.EnumPrinterDrivers(null, null, 6, buf, needed, ref needed, ref returned))
                yield break;
            // Entries sit back to back, so entry i starts at buf + i * stride.
            var stride = Marshal.SizeOf<NativePrinter.DRIVER_INFO_6>();
            for (uint i = 0; i < returned; i++)
            {
                var info = Marshal.PtrToStructure<NativePrinter.DRIVER_INFO_6>(buf + (int)i * stride);
                var name = Marshal.PtrToStringUni(info.pName) ?? "";
                if (string.IsNullOrWhiteSpace(name)) continue;
                yield return (name, CollectPrinterFiles(info));
            }
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    public static int ExportPrinter(string driverName, string destDir, IProgress<string>? progress = null)
    {
        Directory.CreateDirectory(destDir);
        int copied = 0;
        foreach (var (name, files) in EnumeratePrinterDriverFiles())
        {
            // The name match ignores case, and the break below stops after the first matching
            // driver.
            if (!string.Equals(name, driverName, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var f in files)
            {
                // Missing files are skipped, and failed copies are neither counted nor rethrown,
                // so the result counts only files actually copied.
                if (!File.Exists(f)) continue;
                try
                {
                    File.Copy(f, Path.Combine(destDir, Path.GetFileName(f)), overwrite: true);
                    copied++;
                }
                catch { /* locked / permission */ }
            }
            break;
        }
        return copied;
    }

    private static string[] CollectPrinterFiles(NativePrinter.DRIVER_INFO_6 info)
    {
        var files = new List<string>();
        // PtrToStringUni returns null for a zero pointer, so absent fields add nothing.
        void add(IntPtr p)
        {
            var s = Marshal.PtrToStringUni(p);
            if (!string.IsNullOrEmpty(s)) files.Add(s);
        }
        add(info.pDriverPath); add(info.pDataFile); add(info.pConfigFile); add(info.pHelpFile);

        // NUL-separated, double-NUL-terminated string list
        if (info.pDependentFiles != IntPtr.Zero)
        {
            // Relative dependent-file names resolve against the driver file's directory; with no
            // driver path, baseDir is "" and Path.Combine leaves the name as it is.
            var baseDir = Path.GetDirectoryName(Marshal.PtrToStringUni(info.pDriverPath) ?? "") ?? "";
            IntPtr p = info.pDependentFiles;
            while (true)
            {
                var s = Marshal.PtrToStringUni(p) ?? "";
                if (string.IsNullOrEmpty(s)) break;
                files.Add(Path.IsPathRooted(s) ? s : Path.Combine(baseDir, s));
                // The pointer moves past the string and its NUL in UTF-16, so "a.dll" advances 12
                // bytes. The empty string at the final NUL ends the loop.
                p = IntPtr.Add(p, (s.Length + 1) * 2);
            }
        }
        // Duplicates are removed ignoring case, and the first occurrence keeps its position.
        return files.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    internal static async Task<(int ExitCode, string Stdout, string Stderr)> RunAsync(string exe, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = exe, Arguments = args, UseShellExecute = false,
                CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            });
            if (p == null) return (-1, "", "");
            // Both pipe reads start before the wait, so a full output buffer cannot block the
            // child process.
            var so = p.StandardOutput.ReadToEndAsync();
            var se = p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            return (p.ExitCode, await so, await se);
        }
        catch (Exception ex) { return (-1, "", ex.Message); }
    }
}
