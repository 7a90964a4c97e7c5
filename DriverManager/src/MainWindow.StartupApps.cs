/*
 * Lets the window control Windows services and the programs that start at sign-in. Service actions
 * run on a worker thread and go back through the Dispatcher to refresh the list or show an error.
 * Startup entries are collected from three Run registry keys into one list. Each entry remembers
 * its full key path, so removal can find the hive and subkey again. Additions are written to a Run
 * key chosen from an inline form, and the list is reloaded after each change.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.ServiceProcess;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using FontFamily = System.Windows.Media.FontFamily;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;

namespace DriverManager
{
    public partial class MainWindow : System.Windows.Window
    {
        // ══════════════════════════════════════════════════════
        //  SERVICES CONTROL
        // ══════════════════════════════════════════════════════
        private void ControlService(ServiceItem svc, string action)
        {
            // Without admin rights nothing is attempted; the user may only choose to relaunch
            // elevated, and the method returns either way.
            if (!IsAdmin()) { if (ShowElevationDialog("Controlling services")) RestartAsAdmin(); return; }
            // The blocking Start/Stop waits run off the UI thread so the window stays responsive.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using var sc = new ServiceController(svc.ServiceName);
                    switch (action)
                    {
                        // Each wait allows up to 15 seconds; a service that does not reach the
                        // state in time throws, and the catch below reports it.
                        case "start": if (sc.Status != ServiceControllerStatus.Running) { sc.Start(); sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15)); } break;
                        case "stop": if (sc.Status == ServiceControllerStatus.Running) { sc.Stop(); sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15)); } break;
                        // Restart stops only a running service, then always starts it, so a
                        // stopped service ends up running.
                        case "restart":
                            if (sc.Status == ServiceControllerStatus.Running) { sc.Stop(); sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15)); }
                            sc.Start(); sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                            break;
                    }
                    // The refresh is marshalled back to the UI thread. An action string matching
                    // no case still reaches here and just reloads the list.
                    Dispatcher.Invoke(() => LoadServicesAsync());
                }
                catch (Exception ex) { Dispatcher.Invoke(() => System.Windows.MessageBox.Show($"Failed to {action} service: {ex.Message}", "Service Error", MessageBoxButton.OK, MessageBoxImage.Warning)); }
            });
        }

        // ══════════════════════════════════════════════════════
        //  STARTUP APPS CONTROL
        // ══════════════════════════════════════════════════════
        private void LoadStartupApps()
        {
            // The list is rebuilt from scratch on every call, so removed or added entries show up
            // after a reload.
            var items = new List<StartupItem>();

            // HKCU Run
            ReadStartupReg(items, Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "Current User");
            // HKLM Run
            ReadStartupReg(items, Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "All Users");
            // HKLM Run32 (32-bit apps on 64-bit)
            ReadStartupReg(items, Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "All Users (32-bit)");

            StartupItemsList.ItemsSource = items;
        }

        /// <summary>
        /// Appends one StartupItem per value name under the given key. The stored path is the hive
        /// name plus subkey, e.g.
        /// "HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Run".
        /// </summary>
        private static void ReadStartupReg(List<StartupItem> list, RegistryKey hive, string subkey, string source)
        {
            try
            {
                using var key = hive.OpenSubKey(subkey, false);
                // A missing key adds nothing.
                if (key == null) return;
                foreach (var name in key.GetValueNames())
                {
                    // A value that reads back as null is listed with an empty command.
                    var cmd = key.GetValue(name)?.ToString() ?? "";
                    list.Add(new StartupItem(name, cmd, source, hive.Name + @"\" + subkey));
                }
            }
            catch { }
        }

        private void BtnDisableStartup_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button; if (btn == null) return;
            var item = btn.Tag as StartupItem;
            if (item == null) return;

            var r = System.Windows.MessageBox.Show(
                $"Remove \"{item.Name}\" from startup?" + "\n\n" + "This will prevent it from launching automatically at Windows startup.",
                "Disable Startup", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) return;

            try
            {
                // Reverses the path built in ReadStartupReg: a HKEY_CURRENT_USER prefix selects
                // HKCU, and anything else is treated as HKLM.
                var regTarget = item.RegKey.StartsWith("HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase) ? Registry.CurrentUser : Registry.LocalMachine;
                // Drops the hive name up to the first backslash, so
                // "HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\...\Run" yields
                // "SOFTWARE\WOW6432Node\...\Run".
                string subkey = item.RegKey.Substring(item.RegKey.IndexOf('\\') + 1);
                using var key = regTarget.OpenSubKey(subkey, true);
                // With false, a value that is already gone does not throw.
                key?.DeleteValue(item.Name, false);
                System.Windows.MessageBox.Show($"\"{item.Name}\" removed from startup.", "Done", MessageBoxButton.OK, MessageBoxImage.Information);
                LoadStartupApps();
            }
            catch (Exception ex) { System.Windows.MessageBox.Show($"Failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void BtnAddStartup_Click(object sender, RoutedEventArgs e)
        {
            // The form's visibility toggles; fields are reset only when it is being opened.
            bool shown = StartupAddForm.Visibility == Visibility.Visible;
            StartupAddForm.Visibility = shown ? Visibility.Collapsed : Visibility.Visible;
            if (!shown) { TxtStartupName.Text = ""; TxtStartupCommand.Text = ""; CboStartupScope.SelectedIndex = 0; TxtStartupName.Focus(); }
        }

        private void BtnBrowseStartupExe_Click(object sender, RoutedEventArgs e)
        {
            var d = new Microsoft.Win32.OpenFileDialog { Title = "Select executable", Filter = "Executable files (*.exe)|*.exe|All files (*.*)|*.*" };
            // The chosen path is wrapped in quotes so a path with spaces stays one command.
            if (d.ShowDialog() == true) TxtStartupCommand.Text = $"\"{d.FileName}\"";
        }

        private void BtnSaveStartup_Click(object sender, RoutedEventArgs e)
        {
            var name = TxtStartupName.Text.Trim();
            var cmd = TxtStartupCommand.Text.Trim();
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(cmd))
            { System.Windows.MessageBox.Show("Name and command are both required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // Only the text "All Users" selects HKLM; any other choice, or no selection, writes to
            // HKCU.
            var scope = (CboStartupScope.SelectedItem as ComboBoxItem)?.Content?.ToString();
            var root = scope == "All Users" ? Registry.LocalMachine : Registry.CurrentUser;
            try
            {
                using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                if (key == null) throw new InvalidOperationException("Cannot open registry key.");
                // SetValue replaces any existing entry with the same name. The form closes and the
                // list reloads only after the write succeeds.
                key.SetValue(name, cmd, RegistryValueKind.String); StartupAddForm.Visibility = Visibility.Collapsed; LoadStartupApps();
            }
            catch (Exception ex) { System.Windows.MessageBox.Show($"Failed to add startup entry: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void BtnCancelStartup_Click(object sender, RoutedEventArgs e)
        {
            StartupAddForm.Visibility = Visibility.Collapsed;
            // Clearing the fields here leaves the form empty if it is opened again.
            TxtStartupName.Text = ""; TxtStartupCommand.Text = ""; CboStartupScope.SelectedIndex = 0;
        }
    }
}
