/*
 * Shows a summary window for a batch of driver install results, with colors and wording chosen by
 * the overall outcome. The constructor stores the result list and the reboot flag. SetupHeader
 * then picks the header gradient, glyph, title and count chips, and BuildDriverRows fills
 * DriverList with section labels and cards built by MakeRow, BuildDetail and Chip. Every label and
 * card starts invisible and shifted left, and Window_Loaded later fades and slides them into
 * place, so the rows must exist before the window loads. Done fades the window out before closing
 * it, while Restart closes it and starts a timed system restart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Diagnostics;

namespace DriverManager
{
    public partial class UpdateSummaryDialog : Window
    {
        /// <summary>
        /// Held for the dialog's lifetime and read by both SetupHeader and BuildDriverRows, so it
        /// must be set before either runs.
        /// </summary>
        private readonly List<DriverUpdateResult> _results;
        /// <summary>
        /// Drives both the restart chip in the header and the restart banner and button.
        /// </summary>
        private readonly bool _reboot;

        public UpdateSummaryDialog(Window owner, List<DriverUpdateResult> results, bool reboot)
        {
            // InitializeComponent must run first because SetupHeader and BuildDriverRows write
            // into named elements created from the markup.
            InitializeComponent();
            Owner = owner;
            _results = results;
            _reboot = reboot;
            SetupHeader();
            BuildDriverRows();
            // The banner and restart button stay in their markup state unless a reboot is needed.
            if (reboot)
            {
                RestartBanner.Visibility = Visibility.Visible;
                BtnRestart.Visibility = Visibility.Visible;
            }
        }

        private void SetupHeader()
        {
            // Success and failure counts always sum to _results.Count, because every result falls
            // into exactly one of them.
            int success = _results.Count(r => r.Success);
            int failed  = _results.Count(r => !r.Success);

            Color gradA, gradB, iconColor;
            string iconGlyph, title;

            // An empty list is checked first because it would otherwise match the failed == 0
            // branch and report zero successful updates.
            if (_results.Count == 0)
            {
                gradA     = Color.FromRgb(21, 101, 192);
                gradB     = Color.FromRgb(13,  71, 161);
                iconColor = Color.FromRgb(21, 101, 192);
                iconGlyph = "\uE721"; // Info
                title     = "No Updates Installed";
            }
            else if (failed == 0)
            {
                gradA     = Color.FromRgb(46, 125, 50);
                gradB     = Color.FromRgb(27,  94, 32);
                iconColor = Color.FromRgb(56, 142, 60);
                iconGlyph = "\uE73E"; // Accept/checkmark
                // The title is singular when exactly one driver succeeded and otherwise embeds the
                // count, for example "3 Drivers Updated Successfully".
                title     = success == 1 ? "Driver Updated Successfully" : $"{success} Drivers Updated Successfully";
            }
            else if (success == 0)
            {
                gradA     = Color.FromRgb(198, 40, 40);
                gradB     = Color.FromRgb(140, 20, 20);
                iconColor = Color.FromRgb(229, 57, 53);
                iconGlyph = "\uE711"; // Cancel/X
                // Only failures remain here. One failure reads "Install Failed" and four read "All
                // 4 Installs Failed".
                title     = failed == 1 ? "Install Failed" : $"All {failed} Installs Failed";
            }
            else
            {
                // Mixed outcome: with 2 successes and 1 failure the title becomes "2 Updated, 1
                // Failed" on an orange gradient.
                gradA     = Color.FromRgb(230, 81, 0);
                gradB     = Color.FromRgb(183, 60, 0);
                iconColor = Color.FromRgb(255, 143, 0);
                iconGlyph = "\uE7BA"; // Warning
                title     = $"{success} Updated, {failed} Failed";
            }

            // The gradient runs from the top-left corner toward a point partway across the bottom,
            // blending the two shades chosen above.
            HeaderBorder.Background = new LinearGradientBrush(
                new GradientStopCollection {
                    new GradientStop(gradA, 0),
                    new GradientStop(gradB, 1)
                },
                new System.Windows.Point(0, 0), new System.Windows.Point(0.55, 1));

            TxtHeaderIcon.Text       = iconGlyph;
            TxtHeaderIcon.Foreground = new SolidColorBrush(iconColor);
            TxtSumTitle.Text         = title;

            // Chips are added in order (updated, failed, restart) and only when they apply, so an
            // empty result list with no reboot shows no chips.
            if (success > 0)
                AddChip($"✓  {success} Updated",
                        Color.FromRgb(200, 230, 201), Color.FromRgb(27, 94, 32));
            if (failed > 0)
                AddChip($"✗  {failed} Failed",
                        Color.FromRgb(255, 205, 210), Color.FromRgb(183, 28, 28));
            if (_reboot)
                AddChip("↺  Restart Required",
                        Color.FromRgb(255, 224, 178), Color.FromRgb(130, 75, 0));
        }

        /// <summary>
        /// Builds one rounded pill and appends it to StatChips in the header, so the call order
        /// decides left-to-right placement.
        /// </summary>
        private void AddChip(string text, Color bg, Color fg)
        {
            var chip = new Border
            {
                Background   = new SolidColorBrush(bg),
                CornerRadius = new CornerRadius(20),
                Padding      = new Thickness(13, 5, 13, 5),
                Margin       = new Thickness(4, 0, 4, 0),
                Child        = new TextBlock
                {
                    Text         = text,
                    FontSize     = 11.5,
                    FontWeight   = FontWeights.SemiBold,
                    Foreground   = new SolidColorBrush(fg)
                }
            };
            StatChips.Children.Add(chip);
        }

        private void BuildDriverRows()
        {
            bool hasUpdated = _results.Any(r => r.Success);
            bool hasFailed  = _results.Any(r => !r.Success);

            // Section headings appear only for a mixed outcome. When every result has the same
            // status, or the list is empty, the cards are added in their original order without
            // headings.
            if (hasUpdated && hasFailed)
            {
                // Split sections
                AddSection("UPDATED");
                foreach (var r in _results.Where(r => r.Success))
                    DriverList.Children.Add(MakeRow(r));

                // The extra top margin separates the FAILED heading from the last updated card.
                AddSection("FAILED", topMargin: 10);
                foreach (var r in _results.Where(r => !r.Success))
                    DriverList.Children.Add(MakeRow(r));
            }
            else
            {
                foreach (var r in _results)
                    DriverList.Children.Add(MakeRow(r));
            }
        }

        /// <summary>
        /// The heading is created transparent and shifted 20 units left, matching the cards, so
        /// Window_Loaded animates it in like the rows.
        /// </summary>
        private void AddSection(string label, double topMargin = 0)
        {
            var tb = new TextBlock
            {
                Text       = label,
                FontSize   = 10,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(120, 144, 156)),
                Margin     = new Thickness(2, topMargin, 0, 6),
                Opacity    = 0,
                RenderTransform = new TranslateTransform(-20, 0)
            };
            DriverList.Children.Add(tb);
        }

        /// <summary>
        /// Builds one result card: a colored accent strip beside a three-column grid with a status
        /// badge, the name and detail lines, and the source and status chips. The colors switch
        /// between green and red on Success.
        /// </summary>
        private static Border MakeRow(DriverUpdateResult r)
        {
            bool ok      = r.Success;
            var  accent  = ok ? Color.FromRgb(76, 175, 80) : Color.FromRgb(244, 67, 54);
            var  rowBg   = ok ? Color.FromRgb(248, 255, 248) : Color.FromRgb(255, 250, 250);
            var  badgeBg = ok ? Color.FromRgb(232, 245, 233) : Color.FromRgb(255, 235, 238);
            var  iconClr = ok ? Color.FromRgb(46, 125, 50) : Color.FromRgb(198, 40, 40);
            var  subClr  = ok ? Color.FromRgb(81, 120, 81) : Color.FromRgb(158, 80, 80);

            // Opacity 0 and the -22 offset are the starting state that Window_Loaded animates back
            // to fully visible at offset 0.
            var card = new Border
            {
                Background     = new SolidColorBrush(rowBg),
                CornerRadius   = new CornerRadius(10),
                Margin         = new Thickness(0, 0, 0, 8),
                ClipToBounds   = true,
                Opacity        = 0,
                Effect         = new DropShadowEffect { Color = Colors.LightGray, BlurRadius = 7,
                                     ShadowDepth = 1,  Opacity = 0.38 },
                RenderTransform = new TranslateTransform(-22, 0)
            };

            var outerGrid = new Grid();
            // The fixed 4-unit first column holds the accent strip, and the star column gives the
            // remaining width to the inner content.
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(new Border { Background = new SolidColorBrush(accent) }, 0);
            outerGrid.Children.Add(new Border { Background = new SolidColorBrush(accent) });

            // inner content
            var innerGrid = new Grid { Margin = new Thickness(14, 11, 14, 11) };
            // The 40-unit column fits the 36-unit badge, the star column lets the text trim with
            // an ellipsis, and the Auto column sizes to the chips.
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(innerGrid, 1);

            // status icon circle
            var statusBadge = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
                Background = new SolidColorBrush(badgeBg),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = ok ? "\uE73E" : "\uE711",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(iconClr)
                }
            };
            Grid.SetColumn(statusBadge, 0);
            innerGrid.Children.Add(statusBadge);

            // driver info
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 10, 0) };
            info.Children.Add(new TextBlock
            {
                Text = r.DriverName,
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(13, 27, 42)),
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            // The detail line is omitted when BuildDetail returns an empty string, so the card
            // shrinks to the name alone.
            string detail = BuildDetail(r);
            if (!string.IsNullOrEmpty(detail))
                info.Children.Add(new TextBlock
                {
                    Text = detail, FontSize = 11.5,
                    Foreground = new SolidColorBrush(subClr),
                    Margin = new Thickness(0, 2, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });

            // The server path is shown in a monospace font only when the result carries one.
            if (!string.IsNullOrEmpty(r.ServerPath))
                info.Children.Add(new TextBlock
                {
                    Text = r.ServerPath, FontSize = 10.5,
                    FontFamily = new FontFamily("Consolas"),
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 120, 140)),
                    Margin = new Thickness(0, 2, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });

            Grid.SetColumn(info, 1);
            innerGrid.Children.Add(info);

            // source + status chips
            bool isWu = r.Source == "Windows Update";
            var chips = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            chips.Children.Add(Chip(isWu ? "\uE774" : "\uE968",
                                    isWu ? "Win Update" : "Server",
                                    isWu ? Color.FromRgb(21,101,192) : Color.FromRgb(0,105,92),
                                    isWu ? Color.FromRgb(227,242,253) : Color.FromRgb(224,247,250)));
            var statusChipBorder = Chip(ok ? "\uE73E" : "\uE711",
                                        ok ? "Updated" : "Failed",
                                        ok ? Color.FromRgb(46,125,50) : Color.FromRgb(198,40,40),
                                        ok ? Color.FromRgb(232,245,233) : Color.FromRgb(255,235,238));
            // The top margin spaces the status chip below the source chip in the vertical stack.
            statusChipBorder.Margin = new Thickness(0, 4, 0, 0);
            chips.Children.Add(statusChipBorder);
            Grid.SetColumn(chips, 2);
            innerGrid.Children.Add(chips);

            outerGrid.Children.Add(innerGrid);
            card.Child = outerGrid;
            return card;
        }

        /// <summary>
        /// Picks one line of detail. A failure with an error text wins, then a version change, then
        /// whichever single version is known, and otherwise an empty string.
        /// </summary>
        private static string BuildDetail(DriverUpdateResult r)
        {
            if (!r.Success && !string.IsNullOrEmpty(r.Error))
            {
                // Line feeds become spaces and carriage returns are dropped, so "a\r\nb" becomes
                // "a b" and fits on one line.
                string e = r.Error.Replace("\n", " ").Replace("\r", "");
                // Messages over 65 characters are cut to 62 plus an ellipsis. An 80-character
                // error therefore shows as 63 characters.
                return e.Length > 65 ? e.Substring(0, 62) + "…" : e;
            }
            // With versions "1.0" and "2.0" the result is "v1.0  →  v2.0". When both are equal,
            // this case is skipped and "v" plus VersionAfter is returned.
            if (!string.IsNullOrEmpty(r.VersionBefore) && !string.IsNullOrEmpty(r.VersionAfter)
                && r.VersionBefore != r.VersionAfter)
                return "v" + r.VersionBefore + "  →  v" + r.VersionAfter;
            if (!string.IsNullOrEmpty(r.VersionAfter)) return "v" + r.VersionAfter;
            if (!string.IsNullOrEmpty(r.VersionBefore)) return "v" + r.VersionBefore;
            return "";
        }

        /// <summary>
        /// Builds the small icon-and-label badge used inside cards, with the glyph drawn in Segoe
        /// MDL2 Assets and both texts in the same foreground color.
        /// </summary>
        private static Border Chip(string icon, string label, Color fg, Color bg)
        {
            return new Border
            {
                Background = new SolidColorBrush(bg),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(7, 3, 7, 3),
                Child = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = icon, FontFamily = new FontFamily("Segoe MDL2 Assets"),
                            FontSize = 9.5, Foreground = new SolidColorBrush(fg),
                            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,4,0)
                        },
                        new TextBlock
                        {
                            Text = label, FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                            Foreground = new SolidColorBrush(fg),
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    }
                }
            };
        }

        // ── Animations ────────────────────────────────────────────────────────

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Window fade + slide
            Opacity = 0;
            // Opacity is set to 0 first so the window does not flash fully visible before the fade
            // starts.
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(300))));
            RootSlide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new DoubleAnimation(28, 0, new Duration(TimeSpan.FromMilliseconds(340)))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });

            // The short wait lets the window fade get under way before the rows begin to appear.
            await Task.Delay(200);

            // Stagger driver cards sliding in from left with fade
            foreach (UIElement child in DriverList.Children)
            {
                var fadeIn = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(290)));
                child.BeginAnimation(UIElement.OpacityProperty, fadeIn);

                // Only children created with a nonzero offset slide. Every heading and card from
                // this class starts at -20 or -22, so each one slides to 0.
                if (child.RenderTransform is System.Windows.Media.TranslateTransform tt && tt.X != 0)
                {
                    tt.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
                        new DoubleAnimation(tt.X, 0, new Duration(TimeSpan.FromMilliseconds(310)))
                        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                }

                // Each child starts 70 ms after the previous one. With a heading and three cards,
                // the last one starts about 410 ms after load.
                await Task.Delay(70);
            }
        }

        private void BtnDone_Click(object sender, RoutedEventArgs e)
        {
            var fadeOut = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(200)));
            // Close runs only when the fade completes, so the window disappears smoothly instead
            // of vanishing at once.
            fadeOut.Completed += (_, _) => Close();
            BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        private void BtnRestart_Click(object sender, RoutedEventArgs e)
        {
            Close();
            // The standard Windows shutdown command with /r /t 10 restarts the machine after ten
            // seconds. Any exception from starting it is ignored, and the dialog is already closed
            // either way.
            try { Process.Start("shutdown", "/r /t 10"); } catch { }
        }

        /// <summary>
        /// Dragging with the left button anywhere on the window moves it.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => DragMove();
    }
}
