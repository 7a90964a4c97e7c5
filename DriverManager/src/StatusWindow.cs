using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DriverManager;

/// <summary>
/// Borderless toast in the owner's bottom-right corner with the statement of a finished install.
/// It closes itself after 10 seconds or when clicked.
/// </summary>
public class StatusWindow : Window
{
    private static StatusWindow? _current;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(10) };

    private StatusWindow(Window owner, string text)
    {
        Owner                 = owner;
        Width                 = 340;
        SizeToContent         = SizeToContent.Height;
        WindowStyle           = WindowStyle.None;
        ResizeMode            = ResizeMode.NoResize;
        AllowsTransparency    = true;
        Background            = Brushes.Transparent;
        ShowInTaskbar         = false;
        ShowActivated         = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Cursor                = Cursors.Hand;
        Content = new Border
        {
            CornerRadius    = new CornerRadius(8),
            Background      = Brushes.White,
            BorderBrush     = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD)),
            BorderThickness = new Thickness(1),
            Padding         = new Thickness(16, 12, 16, 12),
            Child           = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
        };

        Loaded             += (_, _) => PlaceAtOwnerCorner();
        MouseLeftButtonUp  += (_, _) => Close();
        _timer.Tick        += (_, _) => Close();
        Closed += (_, _) =>
        {
            _timer.Stop();
            if (_current == this) _current = null;
        };
    }

    /// <summary>
    /// Null or empty text shows nothing; a toast still open is replaced by the new one.
    /// </summary>
    public static void ShowStatus(Window owner, string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        _current?.Close();
        _current = new StatusWindow(owner, text);
        _current.Show();
        _current._timer.Start();
    }

    private void PlaceAtOwnerCorner()
    {
        // Screen coordinates rather than Owner.Left/Top, which hold the restore bounds while the
        // owner is maximized. Without them the toast goes to the work area's corner.
        var corner = new Point(SystemParameters.WorkArea.Right, SystemParameters.WorkArea.Bottom);
        if (Owner?.Content is FrameworkElement root &&
            PresentationSource.FromVisual(root)?.CompositionTarget is { } target)
        {
            corner = target.TransformFromDevice.Transform(
                root.PointToScreen(new Point(root.ActualWidth, root.ActualHeight)));
        }
        Left = corner.X - ActualWidth - 16;
        Top  = corner.Y - ActualHeight - 16;
    }
}
