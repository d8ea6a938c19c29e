using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DXWidget.Mac.Tests;

internal static class TestSetup
{
    /// <summary>
    /// The program keeps its files under the user's application-data folder; the tests point that
    /// folder at a fresh temporary one before any of the program's paths are read.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "dxwidget-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
    }
}
