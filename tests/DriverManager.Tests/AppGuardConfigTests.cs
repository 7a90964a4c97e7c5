/*
 * Tests AppGuardConfig's readers against real appguard.json and scan_cache.json files written
 * beside the test binaries. Each test writes both files with Write, calls the readers, and
 * compares the results with the expected values or fallbacks. Dispose deletes both files, so every
 * test starts with neither file present.
 */
namespace DriverManager.Tests;

/// <summary>The readers of appguard.json and scan_cache.json, which sit beside the program (here,
/// the test binaries).</summary>
public sealed class AppGuardConfigTests : IDisposable
{
    private static readonly string AppGuardJson = Path.Combine(AppContext.BaseDirectory, "appguard.json");

    private static void Write(string appGuard, string scanCache)
    {
        File.WriteAllText(AppGuardJson, appGuard);
        File.WriteAllText(AppGuardConfig.ScanCachePath, scanCache);
    }

    /// <summary>
    /// Also called at the start of a test to clear the files; it is harmless when they are already
    /// gone.
    /// </summary>
    public void Dispose()
    {
        File.Delete(AppGuardJson);
        File.Delete(AppGuardConfig.ScanCachePath);
    }

    [Fact]
    public void SettingsAreReadFromTheirOwnFiles()
    {
        // appguard.json says Manual but scan_cache.json says Disabled, so the mode must come from
        // scan_cache.json.
        Write("""{ "ServerUrl": "http://127.0.0.1:5050/", "MachineApiKey": "k-1", "RestorePointMode": "Manual" }""",
              """{ "RestorePointMode": "Disabled", "HiddenUpdates": ["Contoso Pad", "contoso pad", "", "Other"] }""");

        Assert.Equal("http://127.0.0.1:5050", AppGuardConfig.ReadServerUrl());
        Assert.Equal("k-1", AppGuardConfig.ReadMachineApiKey());
        Assert.Equal("Disabled", AppGuardConfig.ReadRestorePointMode());
        var hidden = AppGuardConfig.ReadHiddenUpdates();
        // Expects duplicates differing only in case, and the empty entry, to be dropped: the four
        // entries leave Contoso Pad and Other.
        Assert.Equal(2, hidden.Count);
        Assert.Contains("CONTOSO PAD", hidden);
    }

    [Fact]
    public void MissingInvalidOrUnreadableValuesGiveTheFallbacks()
    {
        Dispose();
        Assert.Equal("http://localhost:5050", AppGuardConfig.ReadServerUrl());
        Assert.Equal("BeforeInstall", AppGuardConfig.ReadRestorePointMode());

        // The mode is only taken from scan_cache.json, and only when it is one of the three known.
        Write("""{ "RestorePointMode": "Manual" }""", """{ "RestorePointMode": "Sometimes" }""");
        Assert.Equal("BeforeInstall", AppGuardConfig.ReadRestorePointMode());

        // Files that cannot be parsed must not throw. Each reader returns its fallback instead:
        // the passed default, an empty key or an empty list.
        Write("not json", "not json");
        Assert.Equal("fallback", AppGuardConfig.ReadServerUrl("fallback"));
        Assert.Equal("", AppGuardConfig.ReadMachineApiKey());
        Assert.Empty(AppGuardConfig.ReadHiddenUpdates());
    }
}
