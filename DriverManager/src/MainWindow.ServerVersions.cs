/*
 * Drives two overlay panels on the main window: a dialog listing the versions a driver server
 * offers for one driver, and a details panel for a single update-history entry.
 * ShowSvrVerDialogAsync works out the installed driver and its version, then asks
 * DriverServerClient for versions. It looks up the device name first, then either the model parsed
 * from the download URL or each hardware ID until one returns rows. It builds one row per version
 * with BuildSvrVerRow and fades the rows in one after another. A request counter field kept
 * between calls lets a newer opening of the dialog make an older call, still awaiting, drop its
 * results. The element builders create WPF controls in code and bind most colors with
 * SetResourceReference to named resources, so those colors follow any later change to the
 * resources.
 */
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Controls = System.Windows.Controls;

namespace DriverManager;

public partial class MainWindow
{
    // ── Server Version Dialog ────────────────────────────────────────────────

    private async Task ShowSvrVerDialogAsync(DriverUpdate update)
    {
        // Cleared at the start of every opening, before the first await.
        _svrVerDialogBackup = null;
        // The counter is raised before any await, so this call holds the newest number. For
        // example, a first opening takes 1 and a second takes 2. When the first call's lookup
        // finishes, 1 no longer equals 2, and that call returns without touching the list.
        int request = ++_svrVerDialogRequest;

        TxtSvrDlgDriverName.Text = update.DeviceName;

        // The installed driver is matched by device instance ID, ignoring case. If there is no ID
        // or no match, the device name is tried next; if neither matches, the driver stays null
        // and rows carry a null driver.
        var installedDriverEarly = !string.IsNullOrEmpty(update.DeviceInstanceId)
            ? _allDrivers.FirstOrDefault(d => d.DeviceInstanceId.Equals(
                  update.DeviceInstanceId, StringComparison.OrdinalIgnoreCase))
            : null;
        installedDriverEarly ??= _allDrivers.FirstOrDefault(d =>
            d.DeviceName.Equals(update.DeviceName, StringComparison.OrdinalIgnoreCase));

        // The update's own VersionBefore wins when it is non-empty; otherwise the matched driver's
        // version is used, and "" if there is none. Only a server version equal to this value,
        // ignoring case, is marked as installed.
        var installedVerEarly = update.VersionBefore.Length > 0
            ? update.VersionBefore
            : installedDriverEarly?.DriverVersion ?? "";
        TxtSvrDlgInstalledVer.Text = string.IsNullOrEmpty(installedVerEarly) ? "—" : installedVerEarly;

        // The dialog is reset to its loading look before the first await, so rows and counts from
        // an earlier opening never show while the new lookup runs.
        SvrDlgCountBadge.Visibility  = Visibility.Collapsed;
        SvrDlgLoadingState.Visibility = Visibility.Visible;
        SvrDlgEmptyState.Visibility  = Visibility.Collapsed;
        SvrDlgScroll.Visibility      = Visibility.Collapsed;
        SvrDlgList.Children.Clear();
        SvrVerDialogOverlay.Visibility = Visibility.Visible;

        // Every path past this point, unless the dialog is reopened meanwhile, ends with the loading
        // panel collapsed and either the empty state or the list shown; the overlay stays open on
        // failure so the message is visible.
        try
        {
            // Only this one driver name is requested. The result is looked up by the same name, so
            // a server reply keyed differently lands in the empty state.
            var allVersions = await DriverServerClient.GetAllServerVersionsForDriversAsync(
                _driverServerUrl, new[] { update.DeviceName }, excludePrinter: false);

            // A name the server does not list is looked up by the model its download came from, or
            // else by the device's hardware IDs.
            if (!allVersions.ContainsKey(update.DeviceName))
            {
                // When the download URL parses into category, company, type and model relative to
                // the server URL, that model's list is stored under the device name even if it is
                // empty. The hardware-ID search is then skipped.
                if (TryParseDriverServerPath(update.DownloadUrl ?? "", _driverServerUrl,
                        out var category, out var company, out var driverType, out var model))
                    allVersions[update.DeviceName] = await DriverServerClient.GetModelVersionsAsync(
                        _driverServerUrl, category, company, driverType, model);
                else
                    foreach (var hwid in GetHardwareIdsFromRegistry(update.DeviceInstanceId))
                    {
                        // Hardware IDs are queried one after another, each costing its own server
                        // round trip, in the order the registry lookup returns them.
                        var byHwid = await DriverServerClient.GetServerVersionsByHwidAsync(_driverServerUrl, hwid);
                        // An empty result is skipped so the next ID can still find versions. The
                        // first non-empty list is kept and the loop stops.
                        if (byHwid.Count == 0) continue;
                        allVersions[update.DeviceName] = byHwid;
                        break;
                    }
            }

            // The dialog was reopened for another driver meanwhile: these rows are not its rows.
            if (request != _svrVerDialogRequest) return;
            // Collapsed only after the stale check, so a superseded call cannot hide the loading
            // panel of the newer one.
            SvrDlgLoadingState.Visibility = Visibility.Collapsed;

            // A missing key and an empty list both lead here; for example, a parsed model with
            // zero versions shows this message.
            if (!allVersions.TryGetValue(update.DeviceName, out var versions) || versions.Count == 0)
            {
                TxtSvrDlgEmpty.Text = "No versions found for this driver on the server.";
                SvrDlgEmptyState.Visibility = Visibility.Visible;
                return;
            }

            // The plural "s" is added for any count except one: 1 gives "1 version available", 3
            // gives "3 versions available".
            TxtSvrDlgCount.Text = $"{versions.Count} version{(versions.Count != 1 ? "s" : "")} available";
            SvrDlgCountBadge.Visibility = Visibility.Visible;

            foreach (var sv in versions)
            {
                // Every row whose version matches the installed one is marked current, so a
                // version listed twice would show two installed rows.
                var isCurrent = string.Equals(sv.Version, installedVerEarly,
                    StringComparison.OrdinalIgnoreCase);
                SvrDlgList.Children.Add(BuildSvrVerRow(sv, installedDriverEarly, isCurrent));
            }

            SvrDlgScroll.Visibility = Visibility.Visible;

            // Cascading fade-in via code-behind
            foreach (UIElement child in SvrDlgList.Children)
            {
                // Opacity is set to 0 before the animation starts, so rows the loop has not
                // reached stay hidden instead of appearing fully drawn and then flashing out.
                child.Opacity = 0;
                child.BeginAnimation(OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(
                        0, 1, new Duration(TimeSpan.FromMilliseconds(200))));
                // Awaiting here yields to the dispatcher, so each row starts its fade 35 ms after
                // the previous one; with 10 rows the last begins about 315 ms in. The method keeps
                // running after the dialog is closed and stops once it is reopened, whose rows
                // replace these.
                await Task.Delay(35);
                if (request != _svrVerDialogRequest) return;
            }
        }
        catch (Exception ex)
        {
            // Failures from any lookup or from building rows land here. The message is logged and
            // reuses the empty-state text block that the no-results case also uses.
            App.Log("[SvrVerDialog] Load failed: " + ex.Message);
            SvrDlgLoadingState.Visibility = Visibility.Collapsed;
            TxtSvrDlgEmpty.Text = "Could not load versions: " + ex.Message;
            SvrDlgEmptyState.Visibility = Visibility.Visible;
        }
    }

    // ── Version dialog close handlers ────────────────────────────────────────

    private void CloseSvrVerDialog_Click(object sender, RoutedEventArgs e)
        => SvrVerDialogOverlay.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Clicking the dimmed background closes the dialog the same way as the close button; only the
    /// overlay is collapsed.
    /// </summary>
    private void SvrVerDialogBg_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => SvrVerDialogOverlay.Visibility = Visibility.Collapsed;

    // ── Update History details ─────────────────────────────────────────────

    private void BtnViewHistoryDetails_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is the history row item. Anything other than an
        // UpdateHistoryEntry is ignored.
        if (((Button)sender).DataContext is not UpdateHistoryEntry entry) return;
        ShowHistDetailDialog(entry);
    }

    private void ShowHistDetailDialog(UpdateHistoryEntry entry)
    {
        // The shown entry is stored in _histDetailEntry before any field is filled.
        _histDetailEntry = entry;

        HistDtlDriverName.Text      = entry.DriverName;
        // The date is rendered as four-digit year, month and day, then the hour on a 24-hour clock
        // and the minutes.
        HistDtlDate.Text            = entry.InstalledAt.ToString("yyyy-MM-dd HH:mm");
        // Empty or null version and method values show a dash rather than a blank field.
        HistDtlVersionBefore.Text   = string.IsNullOrEmpty(entry.VersionBefore) ? "—" : entry.VersionBefore;
        HistDtlVersionAfter.Text    = string.IsNullOrEmpty(entry.VersionAfter)  ? "—" : entry.VersionAfter;
        HistDtlType.Text            = entry.DriverType;
        HistDtlSource.Text          = entry.Source;
        HistDtlMethod.Text          = string.IsNullOrEmpty(entry.InstallMethod) ? "—" : entry.InstallMethod;

        // The source badge color depends only on IsRollback, choosing between two fixed hex
        // strings that the converter parses into colors.
        HistDtlSourceBadge.Background = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                entry.IsRollback ? "#E65100" : "#0277BD"));
        HistDtlSourceText.Text = entry.Source;
        HistDtlTypeText.Text   = entry.DriverType;

        // ResultColor must be a string ColorConverter can parse, such as a "#RRGGBB" hex value, or
        // ConvertFromString throws.
        HistDtlResultBadge.Background = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                entry.ResultColor));
        HistDtlResultText.Text = entry.ResultDisplay;

        HistDtlError.Text = entry.Error ?? "";
        // The error, reason, server path and technique sections are each collapsed when their
        // value is null or empty, so no labeled blank rows appear.
        HistDtlErrorSection.Visibility = string.IsNullOrEmpty(entry.Error)
            ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        HistDtlReasonSection.Visibility = string.IsNullOrEmpty(entry.RollbackReason)
            ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        HistDtlReason.Text = entry.RollbackReason ?? "";

        HistDtlServerPathSection.Visibility = string.IsNullOrEmpty(entry.ServerPath)
            ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        HistDtlServerPath.Text = entry.ServerPath ?? "";

        HistDtlTechniqueSection.Visibility = string.IsNullOrEmpty(entry.InstallTechnique)
            ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        HistDtlTechnique.Text = entry.InstallTechnique ?? "";

        // The panel is made visible only after every field has been filled.
        HistoryDetailsPanel.Visibility = System.Windows.Visibility.Visible;
    }

    private void BtnCloseHistDetails_Click(object sender, RoutedEventArgs e)
        => HistoryDetailsPanel.Visibility = System.Windows.Visibility.Collapsed;

    /// <summary>
    /// Any change of grid selection hides the panel, so it never shows details for a row that is no
    /// longer selected.
    /// </summary>
    private void HistoryGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => HistoryDetailsPanel.Visibility = System.Windows.Visibility.Collapsed;

    // ── Group header builder ─────────────────────────────────────────────────

    private static Border BuildSvrVerGroupHeader(string driverName,
        string installedVersion, string driverType)
    {
        // This is an exact, case-sensitive match on "Printer"; every other driver type gets the
        // non-printer icon and colors.
        bool isPrinter = driverType == "Printer";
        // Only the top corners are rounded (10, 10, 0, 0). The 1-pixel bottom margin separates the
        // header from whatever is stacked below it.
        var headerBorder = new Border
        {
            Background   = new SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 247, 255)),
            CornerRadius = new CornerRadius(10, 10, 0, 0),
            Padding      = new System.Windows.Thickness(14, 10, 14, 10),
            Margin       = new System.Windows.Thickness(0, 0, 0, 1),
        };

        var sp = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
        };

        // Icon
        var icon = new Border
        {
            Width = 32, Height = 32,
            CornerRadius = new CornerRadius(16),
            Background = new SolidColorBrush(isPrinter
                ? Color.FromRgb(232, 245, 233) : Color.FromRgb(225, 245, 254)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
            Child = new TextBlock
            {
                Text       = isPrinter ? "\uE713" : "\uE7F4",
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize   = 14,
                Foreground = new SolidColorBrush(isPrinter
                    ? Color.FromRgb(46, 125, 50) : Color.FromRgb(2, 119, 189)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
            }
        };
        sp.Children.Add(icon);

        // Text column
        var textCol = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };

        textCol.Children.Add(new System.Windows.Controls.TextBlock  // name
        {
            Text         = driverName,
            FontSize     = 13.5,
            FontWeight   = System.Windows.FontWeights.SemiBold,
            Foreground   = new SolidColorBrush(Color.FromRgb(13, 27, 42)),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        // The "Installed:" line is omitted when there is no installed version, leaving the name
        // alone in the column.
        if (!string.IsNullOrEmpty(installedVersion))
        {
            textCol.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text       = "Installed: v" + installedVersion,
                FontSize   = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 130, 160)),
                Margin     = new Thickness(0, 2, 0, 0),
            });
        }

        sp.Children.Add(textCol);

        headerBorder.Child = sp;
        return headerBorder;
    }

    // ── Version row builder ──────────────────────────────────────────────────

    private Border BuildSvrVerRow(
        ServerDriverVersion sv, DriverInfo? driver, bool isCurrent)
    {
        var row = new Border
        {
            BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
            Padding         = new System.Windows.Thickness(24, 16, 20, 16),
        };
        // SetResourceReference works like a dynamic resource, so the row background follows later
        // changes to GreenBadgeBg or SurfaceBg.
        row.SetResourceReference(Border.BackgroundProperty, isCurrent ? "GreenBadgeBg" : "SurfaceBg");
        row.SetResourceReference(Border.BorderBrushProperty, "BorderLight");

        // The grid has three columns: an auto-width column for the dot, a star column for the info
        // that takes the leftover width, and an auto-width column for the button.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // ── Status dot ──
        var dot = new Ellipse
        {
            Width = 10, Height = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0),
        };
        dot.SetResourceReference(Shape.FillProperty, isCurrent ? "GreenBadgeFg" : "AccentText");
        // The dot gets no column set, so it sits in column 0.
        grid.Children.Add(dot);

        // ── Info column ──
        var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

        // Version + badge row
        var versionLine = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin      = new Thickness(0, 0, 0, 5),
        };

        var verText = new System.Windows.Controls.TextBlock
        {
            Text              = "v" + sv.Version,
            FontSize          = 16,
            FontWeight        = System.Windows.FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        verText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
            isCurrent ? "GreenBadgeFg" : "TextPrimary");
        versionLine.Children.Add(verText);

        // The "Installed" badge appears only on current rows; those rows also get no Install
        // button further down.
        if (isCurrent)
        {
            var curBadge = new Border
            {
                CornerRadius      = new CornerRadius(6),
                Padding           = new Thickness(8, 2, 8, 2),
                Margin            = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            curBadge.SetResourceReference(Border.BackgroundProperty, "GreenBadgeBg");
            var curText = new System.Windows.Controls.TextBlock
            {
                Text = "Installed", FontSize = 10,
                FontWeight = System.Windows.FontWeights.SemiBold,
            };
            curText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "GreenBadgeFg");
            curBadge.Child = curText;
            versionLine.Children.Add(curBadge);
        }

        col.Children.Add(versionLine);

        // Metadata chips on one line
        var metaLine = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

        // Each chip is added only when its value exists, and the whole metadata line is dropped
        // below if no chip was added.
        if (!string.IsNullOrEmpty(sv.Date))
            metaLine.Children.Add(SvrMetaChip(sv.Date));
        if (sv.FileSize > 0)
            metaLine.Children.Add(SvrMetaChip(DriverServerClient.FormatBytes(sv.FileSize)));
        // Descriptions longer than 48 characters are cut to 45 characters plus an ellipsis. A
        // 60-character description shows 46 characters, while one of exactly 48 is kept whole.
        if (!string.IsNullOrEmpty(sv.Description))
            metaLine.Children.Add(SvrMetaChip(sv.Description.Length > 48
                ? sv.Description[..45] + "…" : sv.Description));

        // OS badge
        if (!string.IsNullOrEmpty(sv.SupportedOS))
        {
            // The OS list is split on commas, trimmed, and stripped of empty parts. For example,
            // "10, 11," becomes ["10", "11"], is labeled "Windows 10 / 11", and counts as
            // supported when OsVersion equals either part, ignoring case.
            var osParts = sv.SupportedOS.Split(',')
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            bool supported = osParts.Contains(DriverServerClient.OsVersion,
                StringComparer.OrdinalIgnoreCase);
            var osLabel = "Windows " + string.Join(" / ", osParts);
            var osBadge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding      = new Thickness(6, 2, 6, 2),
                Margin       = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            var osText = new System.Windows.Controls.TextBlock
            {
                Text       = osLabel,
                FontSize   = 10,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = new SolidColorBrush(supported
                    ? Color.FromRgb(0, 131, 143)
                    : Color.FromRgb(120, 144, 156)),
            };
            osBadge.SetResourceReference(Border.BackgroundProperty, supported ? "ScanChipBg" : "SurfaceHover");
            // For unsupported versions, the literal gray foreground is replaced by the TextMuted
            // resource reference.
            if (!supported)
                osText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextMuted");
            osBadge.Child = osText;
            metaLine.Children.Add(osBadge);
        }

        if (metaLine.Children.Count > 0)
            col.Children.Add(metaLine);

        Controls.Grid.SetColumn(col, 1);
        grid.Children.Add(col);

        // ── Action button ──
        if (!isCurrent)
        {
            // Support is computed again here, but an empty SupportedOS counts as supported, so a
            // version with no OS data gets no badge and an enabled button.
            bool osSupported = string.IsNullOrEmpty(sv.SupportedOS)
                || sv.SupportedOS.Split(',').Select(s => s.Trim()).Contains(DriverServerClient.OsVersion,
                    StringComparer.OrdinalIgnoreCase);

            // Tag holds the version and the installed driver as a tuple, and the driver may be
            // null. Unsupported buttons are disabled, show the arrow cursor and carry a tooltip
            // naming the current OS.
            var installBtn = new Button
            {
                Content         = "Install",
                FontSize        = 12,
                FontWeight      = System.Windows.FontWeights.SemiBold,
                Padding         = new System.Windows.Thickness(20, 8, 20, 8),
                Cursor          = osSupported
                                      ? System.Windows.Input.Cursors.Hand
                                      : System.Windows.Input.Cursors.Arrow,
                BorderThickness = new System.Windows.Thickness(0),
                IsEnabled       = osSupported,
                Background      = new SolidColorBrush(osSupported
                    ? System.Windows.Media.Color.FromRgb(21, 101, 192) : System.Windows.Media.Color.FromRgb(60, 80, 100)),
                Foreground      = new SolidColorBrush(osSupported
                    ? System.Windows.Media.Colors.White : System.Windows.Media.Color.FromRgb(100, 120, 140)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin          = new Thickness(16, 0, 0, 0),
                Tag             = (sv, driver),
                Style           = (Style)TryFindResource("SolidButton"),
                ToolTip         = osSupported ? null : "Not supported on Windows " + DriverServerClient.OsVersion,
            };
            // The click handler is attached only when the OS is supported, so a disabled button
            // has nothing wired to it.
            if (osSupported)
                installBtn.Click += BtnInstallSvrVersion_Click;

            // On current rows column 2 stays empty, and its auto width collapses to zero.
            Controls.Grid.SetColumn(installBtn, 2);
            grid.Children.Add(installBtn);
        }

        row.Child = grid;
        return row;
    }

    /// <summary>
    /// Returns the chip text wrapped in a horizontal StackPanel with a 14-pixel right gap before
    /// the next chip. The text color follows the TextSlate resource.
    /// </summary>
    private static StackPanel SvrMetaChip(string text)
    {
        var sp = new System.Windows.Controls.StackPanel
            { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 0) };
        var t = new System.Windows.Controls.TextBlock { Text = text, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        t.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextSlate");
        sp.Children.Add(t);
        return sp;
    }

    /// <summary>
    /// Returns the text itself as a 10.5-point TextBlock with a 10-pixel right margin and no
    /// wrapping panel, colored by the TextSlate resource.
    /// </summary>
    private static System.Windows.Controls.TextBlock MetaChip(string text)
    {
        var chip = new System.Windows.Controls.TextBlock
        {
            Text       = text,
            FontSize   = 10.5,
            Margin     = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        chip.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextSlate");
        return chip;
    }
}
