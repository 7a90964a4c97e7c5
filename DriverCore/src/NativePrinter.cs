/*
 * Declares the winspool EnumPrinterDriversW import and the level-6 driver-info structure that
 * DriverExporter reads out of its buffer. Field order and types must match the native layout,
 * because entries are located by Marshal.SizeOf stride.
 */
using System.Runtime.InteropServices;

namespace DriverCore;

internal static class NativePrinter
{
    [DllImport("winspool.drv", EntryPoint = "EnumPrinterDriversW", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool EnumPrinterDrivers(string? pName, string? pEnvironment, uint Level,
        IntPtr pDriverInfo, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

    // DRIVER_INFO_6 fields in winspool.h order
    [StructLayout(LayoutKind.Sequential)]
    internal struct DRIVER_INFO_6
    {
        public uint cVersion;
        /// <summary>
        /// Each pointer refers to memory inside the buffer passed to EnumPrinterDrivers, and
        /// pDependentFiles points to a NUL-separated list instead of one string.
        /// </summary>
        public IntPtr pName, pEnvironment, pDriverPath, pDataFile, pConfigFile, pHelpFile,
                      pDependentFiles, pMonitorName, pDefaultDataType, pPreviousNames;
        public long ftDriverDate;
        public ulong dwlDriverVersion;
        public IntPtr pMfgName, pOEMUrl, pHardwareID, pProvider;
    }
}
