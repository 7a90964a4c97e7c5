namespace DriverManager;

/// <summary>
/// Where an update row came from; DriverPackInfo rows carry driver-pack details from the server
/// rather than a package of their own.
/// </summary>
public enum UpdateSource
{
    DriverServer,
    WindowsUpdate,
    DriverPackInfo
}
