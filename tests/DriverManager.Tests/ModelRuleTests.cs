/*
 * Checks the row models' derived display and decision properties, the license helpers and the
 * conversion of server codes into user messages. Each test builds a model with object initializers
 * and asserts on computed members, so the expected values here pin down the rules those members
 * follow.
 */
namespace DriverManager.Tests;

public class DriverUpdateRuleTests
{
    [Fact]
    public void CategoryIsDerivedInOrderUnlessSet()
    {
        // Missing files make a row Corrupted even when its status also says no driver, so the
        // missing-files check comes before the status and source checks.
        Assert.Equal("Corrupted", new DriverUpdate { MissingFiles = ["a.dll"], Status = "No Driver" }.UpdateCategory);
        Assert.Equal("No Driver Installed", new DriverUpdate { Status = "No Driver" }.UpdateCategory);
        Assert.Equal("No Driver Installed", new DriverUpdate { Source = UpdateSource.DriverServer }.UpdateCategory);
        // A row that names no source, such as a problem device, is a Windows Update row.
        Assert.Equal("Update Available", new DriverUpdate().UpdateCategory);

        // An explicitly set category overrides derivation, even with missing files present, and
        // the sort key and update permission are expected to follow from the set value.
        var set = new DriverUpdate { MissingFiles = ["a.dll"], UpdateCategory = "Up to Date" };
        Assert.Equal("Up to Date", set.UpdateCategory);
        Assert.Equal(3, set.CategorySortKey);
        Assert.False(set.CanUpdate);
    }

    /// <summary>
    /// Equal versions mean Repair, a higher one means Upgrade and a lower one means Update; a
    /// version that is not purely dotted numbers, such as one with a suffix, or an empty previous
    /// version also gives Update.
    /// </summary>
    [Theory]
    [InlineData("2.0", "2.0", "Repair")]
    [InlineData("2.1", "2.0", "Upgrade")]
    [InlineData("1.9", "2.0", "Update")]
    [InlineData("2.0-beta", "1.0", "Update")]
    [InlineData("2.0", "", "Update")]
    public void VersionChangeKindComparesDottedVersions(string newVersion, string before, string kind) =>
        Assert.Equal(kind, new DriverUpdate { NewVersion = newVersion, VersionBefore = before }.VersionChangeKind);

    [Fact]
    public void OnlyActionableRowsCanUpdateAndMissingVersionsAreShown()
    {
        // A default row counts as actionable, so only an explicit IsActionable false blocks
        // updating.
        Assert.True(new DriverUpdate().CanUpdate);
        Assert.False(new DriverUpdate { IsActionable = false }.CanUpdate);
        // A Windows Update row with no offered version gets a text placeholder, while an empty
        // previous version is shown as a dash.
        Assert.Equal("Version info missing", new DriverUpdate { Source = UpdateSource.WindowsUpdate }.NewVersionDisplay);
        Assert.Equal("—", new DriverUpdate().VersionBeforeDisplay);
    }

    [Fact]
    public void NoUpdateFoundOnlyForHealthyRowsWithoutANewerVersion()
    {
        // A healthy or unset status with no newer offer counts as no update found; a newer
        // version, an error status or missing files each rule it out.
        Assert.True(new DriverUpdate { NewVersion = "1.0", VersionBefore = "1.0", Status = "OK" }.IsNoUpdateFound);
        Assert.True(new DriverUpdate { VersionBefore = "1.0" }.IsNoUpdateFound);
        Assert.False(new DriverUpdate { NewVersion = "1.1", VersionBefore = "1.0" }.IsNoUpdateFound);
        Assert.False(new DriverUpdate { VersionBefore = "1.0", Status = "Error (Code 10)" }.IsNoUpdateFound);
        Assert.False(new DriverUpdate { NewVersion = "1.0", VersionBefore = "1.0", MissingFiles = ["a.dll"] }.IsNoUpdateFound);
    }

    // Shaped like the Windows Update agent's driver update, which the row holds as a COM object:
    // it has a title and a driver date, but no version.
    public sealed class WindowsUpdateEntry
    {
        /// <summary>
        /// ComputeVersions is expected to take the version from the trailing part of this title and
        /// to format the date as year-month-day.
        /// </summary>
        public string Title { get; set; } = "Contoso - Display - 3.1.0.7";
        public DateTime DriverVerDate { get; set; } = new(2024, 5, 6);
    }

    [Fact]
    public void ComputeVersionsFillsOnlyTheMissingOfferedVersionAndDate()
    {
        // The offered version and date are filled from the Windows Update object only when they
        // are empty; preset values are kept, as the second row shows.
        var row = new DriverUpdate { WuaUpdate = new WindowsUpdateEntry() };
        row.ComputeVersions();
        Assert.Equal("3.1.0.7", row.NewVersion);
        Assert.Equal("2024-05-06", row.DriverDate);

        var known = new DriverUpdate { NewVersion = "2.0", DriverDate = "2023-01-01", WuaUpdate = new WindowsUpdateEntry() };
        known.ComputeVersions();
        Assert.Equal("2.0", known.NewVersion);
        Assert.Equal("2023-01-01", known.DriverDate);
    }
}

public class DeviceModelRuleTests
{
    /// <summary>
    /// Some device classes are grouped under a shared name; an unknown or empty class maps to
    /// Other, and an unlisted class is returned as it is.
    /// </summary>
    [Theory]
    [InlineData("PrintQueue", "Printers")]
    [InlineData("NetService", "Network Adapters")]
    [InlineData("Unknown", "Other")]
    [InlineData("", "Other")]
    [InlineData("Sensor", "Sensor")]
    public void DriverCategoryGroupsDeviceClasses(string deviceClass, string category) =>
        Assert.Equal(category, new DriverInfo { DeviceClass = deviceClass }.Category);

    /// <summary>
    /// Any status other than OK or Disconnected, including an empty one, is expected to get the
    /// same color as an error.
    /// </summary>
    [Theory]
    [InlineData("OK", "#4CAF50")]
    [InlineData("Disconnected", "#90A4AE")]
    [InlineData("Error (Code 10)", "#F44336")]
    [InlineData("", "#F44336")]
    public void DriverStatusColorFallsToRed(string status, string color)
    {
        var info = new DriverInfo { Status = status };
        Assert.Equal(color, info.StatusColor);
        // StatusDisplay hides the OK status and shows every other status text unchanged.
        Assert.Equal(status == "OK" ? "" : status, info.StatusDisplay);
    }

    [Fact]
    public void StorageBarIsClampedAndSizesAreBinaryGigabytes()
    {
        // Half the disk used gives 175, so a full bar is 350 wide; more free than total space
        // clamps to 0, and a zero size also gives 0.
        Assert.Equal(175, new StorageDisk { SizeBytes = 500, FreeBytes = 250 }.UsedBarWidth);
        Assert.Equal(0, new StorageDisk { SizeBytes = 500, FreeBytes = 900 }.UsedBarWidth);
        Assert.Equal(0, new StorageDisk().UsedBarWidth);
        // One binary gigabyte shows as 1.0 GB; the expected text uses the same F1 format, so the
        // decimal separator matches the current culture.
        Assert.Equal($"{1.0:F1} GB", new StorageDisk { SizeBytes = 1L << 30 }.SizeDisplay);
    }

    [Fact]
    public void HistoryEntryShowsVersionsAndRollbackResults()
    {
        // The arrow appears only when both versions are present and different; otherwise only the
        // after version is shown.
        Assert.Equal("1.0 → 2.0", new UpdateHistoryEntry { VersionBefore = "1.0", VersionAfter = "2.0" }.VersionDisplay);
        Assert.Equal("2.0", new UpdateHistoryEntry { VersionBefore = "2.0", VersionAfter = "2.0" }.VersionDisplay);
        Assert.Equal("2.0", new UpdateHistoryEntry { VersionAfter = "2.0" }.VersionDisplay);
        // A successful Rollback entry reads Restored, other successful sources read Success, and
        // an unset Success reads Failed.
        Assert.Equal("Restored", new UpdateHistoryEntry { Source = "Rollback", Success = true }.ResultDisplay);
        Assert.Equal("Success", new UpdateHistoryEntry { Source = "DriverServer", Success = true }.ResultDisplay);
        Assert.Equal("Failed", new UpdateHistoryEntry { Source = "Rollback" }.ResultDisplay);
    }

    [Fact]
    public void BackupIsRestorableOnlyWithWhatItsKindRestoresFrom()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // A non-printer backup needs an .inf file in its folder, and a file count alone is not
            // enough; a printer backup needs a positive file count and an existing folder.
            var nonPrinter = new DriverBackupInfo { DriverType = "NonPrinter", BackupDir = dir, FileCount = 3 };
            Assert.False(nonPrinter.IsRestorable);
            File.WriteAllText(Path.Combine(dir, "oem1.inf"), "[Version]");
            Assert.True(nonPrinter.IsRestorable);

            Assert.False(new DriverBackupInfo { DriverType = "Printer", BackupDir = dir }.IsRestorable);
            Assert.True(new DriverBackupInfo { DriverType = "Printer", BackupDir = dir, FileCount = 1 }.IsRestorable);
            Assert.False(new DriverBackupInfo { DriverType = "Printer", BackupDir = dir + "-gone", FileCount = 1 }.IsRestorable);
        }
        finally { Directory.Delete(dir, true); }
    }
}

public class LicenseRuleTests
{
    [Fact]
    public void OnlyFullAndTrialAreValid()
    {
        // Only the full and trial codes are valid; expired, tampered and unknown codes such as 7
        // are not.
        Assert.True(LicenseService.IsValid(LicenseService.AG_LICENSE_FULL));
        Assert.True(LicenseService.IsValid(LicenseService.AG_LICENSE_TRIAL));
        Assert.False(LicenseService.IsValid(LicenseService.AG_LICENSE_EXPIRED));
        Assert.False(LicenseService.IsValid(LicenseService.AG_LICENSE_TAMPERED));
        Assert.False(LicenseService.IsValid(7));
    }

    /// <summary>
    /// Code 1 leaves out the days when they are -1, but trial code 2 always shows them; the
    /// separator is a middle dot with two spaces on each side.
    /// </summary>
    [Theory]
    [InlineData(1, 30, "Activated  ·  30 day(s) left")]
    [InlineData(1, -1, "Activated")]
    [InlineData(2, -1, "Trial  ·  -1 day(s) left")]
    [InlineData(0, 5, "License Expired")]
    [InlineData(-2, 5, "License Tampered")]
    [InlineData(-1, 5, "Invalid License")]
    public void LabelNamesTheLicenceState(int code, int days, string label) =>
        Assert.Equal(label, LicenseService.LicenseLabel(code, days));

    [Fact]
    public void WithoutTheLicenceLibraryTheCheckFailsAndNoHashIsGiven()
    {
        // When the license library cannot be loaded, hashing returns an empty string and
        // validation throws.
        Assert.Equal("", LicenseService.GetAppHash("DriverManager|Company|v1"));
        Assert.ThrowsAny<Exception>(() => LicenseService.ValidateLicense("DriverManager|Company|v1", "DriverManager", "1.0.0.0", out _, out _));
    }

    /// <summary>
    /// Only the exact uppercase server code is translated; other codes get a generic prefix, and an
    /// empty detail gets the generic failure text.
    /// </summary>
    [Theory]
    [InlineData("TRIAL_EXPIRED", "Your trial license has expired.")]
    [InlineData("trial_expired", "License error: trial_expired")]
    [InlineData("", "License validation failed.")]
    public void ServerCodesBecomeUserMessages(string detail, string start) =>
        Assert.StartsWith(start, LicenseException.ToUserMessage(detail));
}
