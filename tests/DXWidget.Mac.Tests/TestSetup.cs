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

    /// <summary>
    /// Removes every file the program has saved, so a test starts as a first run.
    /// </summary>
    internal static void ClearSavedFiles()
    {
        var folder = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!;
        foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        {
            File.Delete(file);
        }
    }
}
