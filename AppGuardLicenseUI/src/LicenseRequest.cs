using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AppGuardLicenseUI;

/// <summary>The licence form's data: the app fields are set by MainWindow, the contact fields are
/// bound two-way by MainWindow.xaml and can be filled from the server's lookup after binding.</summary>
public class LicenseRequest : INotifyPropertyChanged
{
    public string? AppId { get; set; }
    public string? AppName { get; set; }
    public string? AppVersion { get; set; }
    public string? IpAddress { get; set; }

    public string? Name { get; set => Set(ref field, value); }
    public string? Company { get; set => Set(ref field, value); }
    public string? Email { get; set => Set(ref field, value); }
    public string? Phone { get; set => Set(ref field, value); }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set(ref string? field, string? value, [CallerMemberName] string? property = null)
    {
        if (field == value) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    }
}
