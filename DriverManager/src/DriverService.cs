/*
 * Plain data holders for a device driver and a storage disk, each with read-only computed
 * properties that turn raw values into display text, colour codes, category names or bar widths.
 * No logic runs on set; every derived value is recomputed on each read.
 */
using System;

namespace DriverManager;

// ── Model ──
public class DriverInfo
{
    public string DeviceName       { get; set; } = "";
    public string Manufacturer     { get; set; } = "";
    public string DriverVersion    { get; set; } = "";
    public string DriverDate       { get; set; } = "";
    public string Status           { get; set; } = "";
    public string DeviceClass      { get; set; } = "";
    public string DriverDir        { get; set; } = "";
    public string[] MissingFiles   { get; set; } = Array.Empty<string>();
    public string[] DriverOwnedFiles { get; set; } = Array.Empty<string>();
    public string DeviceInstanceId { get; set; } = "";
    public uint   ConfigManagerErrorCode { get; set; }
    /// <summary>"Printer" or "NonPrinter".</summary>
    public string DriverType       { get; set; } = "";
    /// <summary>Printer driver name without its manufacturer prefix.</summary>
    public string ModelName        { get; set; } = "";

    // Display helpers
    public string StatusDisplay => Status == "OK" ? "" : Status;
    /// <summary>
    /// Statuses not listed, including an empty one, fall to the last colour code.
    /// </summary>
    public string StatusColor => Status switch
    {
        "OK"=>"#4CAF50","Corrupted"=>"#E65100","No Driver"=>"#9E9E9E",
        "Disconnected"=>"#90A4AE",_=>"#F44336"
    };

    /// <summary>
    /// Several raw device classes collapse into one group name; null, empty or Unknown become
    /// Other, and any unlisted class is shown under its raw name.
    /// </summary>
    public string Category => DeviceClass switch
    {
        "Printer"or"PrintQueue"  => "Printers",
        "Display"                => "Display Adapters",
        "Net"or"NetClient"or
        "NetTrans"or"NetService" => "Network Adapters",
        "AudioEndpoint"or"Media" => "Audio Devices",
        "USB"                    => "USB Controllers",
        "DiskDrive"or"SCSI"or
        "SCSIAdapter"or"HDC"     => "Storage",
        "Keyboard"               => "Keyboards",
        "Mouse"or"HIDClass"      => "Mice & Input Devices",
        "Bluetooth"              => "Bluetooth",
        "System"                 => "System Devices",
        "Processor"              => "Processors",
        "Battery"                => "Batteries",
        "Image"or"Camera"        => "Cameras & Imaging",
        "SmartCardReader"        => "Smart Card Readers",
        "Biometric"              => "Biometric Devices",
        null or""or"Unknown"     => "Other",
        _                        => DeviceClass
    };
}

// ── Storage Disk ─────
public class StorageDisk
{
    public string Model     { get; set; } = "";
    public string MediaType { get; set; } = "";
    public string Interface { get; set; } = "";
    public long   SizeBytes { get; set; }
    public long   FreeBytes { get; set; }
    public long   UsedBytes => SizeBytes - FreeBytes;

    public string SizeDisplay  => FormatGB(SizeBytes);
    public string UsedDisplay  => FormatGB(UsedBytes);
    public string FreeDisplay  => FormatGB(FreeBytes);
    /// <summary>
    /// Used fraction clamped to 0..1 and scaled to at most 350; e.g. SizeBytes 100 GB and FreeBytes
    /// 25 GB give 0.75 × 350 = 262.5, free space larger than size clamps to 0, and a zero size
    /// skips the division.
    /// </summary>
    public double UsedBarWidth => SizeBytes > 0
        ? Math.Max(0, Math.Min(1, (double)UsedBytes / SizeBytes)) * 350
        : 0;

    /// <summary>
    /// Binary gigabytes with one decimal in the current culture: 1,610,612,736 bytes gives 1.5 GB.
    /// </summary>
    private static string FormatGB(long b) => $"{b / 1024.0 / 1024 / 1024:F1} GB";
}
