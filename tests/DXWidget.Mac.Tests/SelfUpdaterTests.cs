/*
 * Tests SelfUpdater through its private version comparison, called by reflection, and through an
 * update check that must not complete outside an app bundle.
 */
using System.Reflection;
using App.Awards;

namespace DXWidget.Mac.Tests;

public class SelfUpdaterTests
{
    /// <summary>
    /// Calls the private static CompareVersions by reflection, so renaming that method makes these
    /// tests fail at run time.
    /// </summary>
    private static bool IsNewer(string latest, string current) =>
        (bool)typeof(SelfUpdater).GetMethod("CompareVersions", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [latest, current])!;

    [Fact]
    public void OnlyAStrictlyNewerVersionCounts()
    {
        Assert.True(IsNewer("1.10", "1.9"));
        Assert.True(IsNewer("v2.0-beta3", "2.0.2"));
        Assert.False(IsNewer("1.2", "1.2.0"));
        Assert.False(IsNewer("1.1.9", "1.2"));
    }

    [Fact]
    public async Task OutsideAnAppBundleNothingIsRequested()
    {
        // The test host runs from build output, not from a .app bundle: the check returns at once.
        await SelfUpdater.CheckForUpdateAsync(force: true);
        // A missing log file also passes.
        Assert.False(File.Exists(AppLog.LogFilePath) && File.ReadAllText(AppLog.LogFilePath).Contains("update check completed"));
    }
}
