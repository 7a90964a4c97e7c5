/*
 * Asks for a free-text reason in a window, updating a character counter as the user types.
 * Confirmed turns true only through the confirm button; Reason returns the box text trimmed, while
 * the counter shows the untrimmed length against 500.
 */
using System.Windows;
using System.Windows.Input;

namespace DriverManager
{
    public partial class RollbackReasonDialog : Window
    {
        public bool   Confirmed { get; private set; }
        public string Reason    => TxtReason.Text.Trim();

        public RollbackReasonDialog(Window owner, string title, string message)
        {
            InitializeComponent();
            Owner         = owner;
            TxtTitle.Text   = title;
            TxtMessage.Text = message;
            TxtReason.TextChanged += (_, _) =>
                TxtCharCount.Text = $"{TxtReason.Text.Length} / 500";
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
    }
}
