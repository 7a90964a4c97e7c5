/*
 * Shows a confirmation window whose title, message, button captions and colour scheme are all set
 * once in the constructor from the caller's arguments and the chosen ConfirmDialogKind. The caller
 * reads Confirmed after the window closes: only the confirm button sets it to true, so cancelling
 * or closing the window any other way leaves it false. An optional copy button puts
 * caller-supplied text on the clipboard.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DriverManager
{
    public enum ConfirmDialogKind { Warning, Danger, Info, Success }

    public partial class ConfirmDialog : Window
    {
        /// <summary>
        /// Text for the copy button; stays null when the constructor gets no copyContent, which
        /// BtnCopy_Click treats as nothing to copy.
        /// </summary>
        private string? _copyContent;

        public bool Confirmed { get; private set; }

        public ConfirmDialog(Window owner, string title, string message,
                             string confirmText = "Confirm",
                             string cancelText  = "Cancel",
                             ConfirmDialogKind kind = ConfirmDialogKind.Warning,
                             string? copyContent = null)
        {
            InitializeComponent();
            Owner         = owner;
            TxtTitle.Text = title;
            TxtMessage.Text = message;
            BtnConfirm.Content = confirmText;

            // A null or empty cancelText hides the cancel button entirely, leaving a single-button
            // dialog.
            if (string.IsNullOrEmpty(cancelText))
                BtnCancel.Visibility = Visibility.Collapsed;
            else
                BtnCancel.Content = cancelText;

            // Enable copy button when content is provided
            if (copyContent != null)
            {
                _copyContent       = copyContent;
                BtnCopy.Visibility = Visibility.Visible;
            }

            // Colours per kind — header strip, icon bubble, confirm button, icon glyph (monochrome symbol only)
            var (accentColor, headerResource, iconChar) = kind switch
            {
                ConfirmDialogKind.Danger  => (Color.FromRgb(0xC6, 0x28, 0x28), "RedBadgeBg",    "⛔"),
                ConfirmDialogKind.Info    => (Color.FromRgb(0x15, 0x65, 0xC0), "RollbackBtnBg", "⎋"),
                ConfirmDialogKind.Success => (Color.FromRgb(0x2E, 0x7D, 0x32), "GreenBadgeBg",  "✓"),
                _                         => (Color.FromRgb(0xE6, 0x51, 0x00), "OrangeBadgeBg", "⚠"),
            };

            TxtIcon.Text       = iconChar;
            TxtIcon.Foreground = new SolidColorBrush(accentColor);

            // Same hue as the accent but with alpha 0x28 (40 of 255, about 16% opacity), giving a
            // faint tint behind the icon.
            IconCircle.Background = new SolidColorBrush(Color.FromArgb(0x28, accentColor.R, accentColor.G, accentColor.B));

            // A resource reference rather than a fixed brush, so the header follows later changes
            // to that named resource.
            HeaderBorder.SetResourceReference(Border.BackgroundProperty, headerResource);

            BtnConfirm.Background = new SolidColorBrush(accentColor);
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            if (_copyContent == null) return;
            // A clipboard failure is swallowed and the label keeps its text; after a success the
            // label is never reset.
            try
            {
                Clipboard.SetText(_copyContent);
                TxtCopyLabel.Text = "Copied!";
            }
            catch { }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
    }
}
