namespace DriverManager;

/// <summary>
/// Where an update row came from; DriverPackInfo rows carry driver-pack details from the server
/// rather than a package of their own. A row that names no source is a Windows Update row.
/// </summary>
public enum UpdateSource
{
    WindowsUpdate,
    DriverServer,
    DriverPackInfo
}
