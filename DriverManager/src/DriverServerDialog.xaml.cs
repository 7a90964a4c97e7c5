using System.Windows;
using System.Windows.Input;

namespace DriverManager;

/// <summary>
/// Non-modal progress window shown while driver packages download from the server and install.
/// </summary>
public partial class DriverServerDialog : Window
{
    public DriverServerDialog()
    {
        InitializeComponent();
    }

    public string Status
    {
        get => TxtStatus.Text;
        set => TxtStatus.Text = value;
    }

    public string Progress
    {
        get => TxtProgress.Text;
        set => TxtProgress.Text = value;
    }

    public string SizeText
    {
        get => TxtSize.Text;
        set => TxtSize.Text = value;
    }

    /// <summary>
    /// Needed because WindowStyle is None, so there is no title bar to drag by.
    /// </summary>
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
}
