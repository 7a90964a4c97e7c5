/*
 * Merges drivers reported during a scan into the window's shared update list and shows the running
 * count, with small helpers and row types alongside. Each server-found driver is filtered against
 * hidden devices and this session's Windows Update installs. On the UI thread, an OEM server
 * driver then evicts matching Windows Update entries before it is added. Word extraction drives
 * that matching, and RenderTabSummary turns label/value grid rows into report text.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using DriverCore;

namespace DriverManager
{
    public partial class MainWindow : Window
    {
        // Called for each driver the server reports while the scan is still running
        private void OnServerDriverFound(DriverUpdate update)
        {
            if (_hiddenUpdates.Contains(update.DeviceName)) return;
            // Windows Update drivers already installed in this session are dropped so they are not
            // offered again.
            if (update.Source == UpdateSource.WindowsUpdate && _wuaInstalledThisSession.Contains(update.DeviceName)) return;

            // Invoke runs the list change and label updates on the UI thread and blocks the
            // calling scan thread until they finish.
            Dispatcher.Invoke(() =>
            {
                // An OEM server driver replaces the WUA entries for the same device
                if (update.Source == UpdateSource.DriverServer)
                {
                    // A Windows Update entry matches if either name contains the other, ignoring
                    // case, or if it is generic and shares a word. Because && binds tighter than
                    // ||, IsGeneric gates only the shared-word test.
                    var toRemove = _driverUpdates
                        .Where(u => u.Source == UpdateSource.WindowsUpdate &&
                                    (u.DeviceName.Contains(update.DeviceName, StringComparison.OrdinalIgnoreCase) ||
                                     update.DeviceName.Contains(u.DeviceName, StringComparison.OrdinalIgnoreCase) ||
                                     u.IsGeneric && SharesDeviceWord(u.DeviceName, update.DeviceName)))
                        .ToList();

                    foreach (var d in toRemove)
                        _driverUpdates.Remove(d);
                }

                _driverUpdates.Add(update);
                int count = _driverUpdates.Count;
                // The first added driver swaps the ring's idle icon for the numeric count.
                TxtUpdateRingIcon.Visibility  = Visibility.Collapsed;
                TxtUpdateRingCount.Visibility = Visibility.Visible;
                TxtUpdateRingCount.Text       = count.ToString();
            });
        }

        /// <summary>
        /// Only pieces of four or more characters count, upper-cased. For example, "HD Audio
        /// (Realtek)" yields AUDIO and REALTEK.
        /// </summary>
        internal static IEnumerable<string> ExtractWords(string s) =>
            s.Split(new[] { ' ', '-', '_', '(', ')', ',', '.' }, StringSplitOptions.RemoveEmptyEntries)
             .Where(w => w.Length >= 4)
             .Select(w => w.ToUpperInvariant());

        private static bool SharesDeviceWord(string a, string b) => ExtractWords(a).Intersect(ExtractWords(b)).Any();

        static void RenderTabSummary(string title, StackPanel panel, ref System.Text.StringBuilder sb)
        {
            sb.AppendLine($"=== {title} ===");
            foreach (System.Windows.UIElement child in panel.Children)
            {
                // Only grids with exactly two TextBlock children are treated as label/value rows,
                // and anything else is skipped.
                if (!(child is Grid g) || g.Children.Count != 2) continue;
                if (!(g.Children[0] is TextBlock lbl)) continue;
                if (!(g.Children[1] is TextBlock val)) continue;
                // The label is left-aligned and padded to 20 characters so the values line up in a
                // column.
                sb.AppendLine($"  {lbl.Text,-20} {val.Text}");
            }
            sb.AppendLine();
        }

        public record CleanItem(string Name, string Path, long Bytes)
        {
            public string SizeDisplay => FormatBytes(Bytes);

            /// <summary>
            /// Arms are tried in order. For example, 1536 gives "1.5 KB" and 3221225472 gives "3.00
            /// GB", and negative values fall into the byte arm.
            /// </summary>
            public static string FormatBytes(long b) => b switch
            {
                < 1024L              => $"{b} B",
                < 1024L * 1024       => $"{b / 1024d:F1} KB",
                < 1024L * 1024 * 1024 => $"{b / 1024d / 1024d:F1} MB",
                _                    => $"{b / 1024d / 1024d / 1024d:F2} GB"
            };
        }

        public class ServiceItem
        {
            public string ServiceName { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public string StatusText  { get; set; } = "";
            public string StartupType { get; set; } = "";
            public string Description { get; set; } = "";
        }

        public record StartupItem(string Name, string Command, string Source, string RegKey);
    }
}
