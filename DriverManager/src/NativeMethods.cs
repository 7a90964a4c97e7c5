/*
 * Declares P/Invoke signatures for two newdev.dll functions that install a driver package from an
 * INF path, with flag constants that force the install. SetLastError lets a caller read the Win32
 * error after a false return.
 */
using System.Runtime.InteropServices;

namespace DriverManager;

/// <summary>
/// SetupAPI driver installation entry points from newdev.dll.
/// </summary>
internal static class NativeMethods
{
    public const uint DIIRFLAG_FORCE_INF = 0x00000002;
    public const uint INSTALLFLAG_FORCE  = 0x00000001;

    [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool DiInstallDriver(IntPtr hwndParent, string infPath, uint flags, out bool needReboot);

    [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool UpdateDriverForPlugAndPlayDevices(IntPtr hwndParent, string hardwareId,
        string fullInfPath, uint installFlags, out bool rebootRequired);
}
