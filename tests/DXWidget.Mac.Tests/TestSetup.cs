using App.Strings;
using DxSpots;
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
        ClearSavedFiles();
    }

    /// <summary>The marker the first-run prompt leaves once it was shown.</summary>
    internal static string PromptMarker => Path.Combine(AppPaths.DataDirectory,
        StringTable.PromptMarkerPrefix() + StringTable.PromptVersion().Replace('.', '-') + StringTable.PromptMarkerSuffix());

    /// <summary>
    /// Removes every file the program has saved, so a test starts as a first run whose first-run
    /// prompt was already seen.
    /// </summary>
    internal static void ClearSavedFiles()
    {
        var folder = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!;
        foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        {
            File.Delete(file);
        }
        Directory.CreateDirectory(AppPaths.DataDirectory);
        File.WriteAllText(PromptMarker, "");
    }

    /// <summary>
    /// Runs an action with a stand-in for the desktop's page opener (xdg-open) first on the path,
    /// and returns the addresses it was asked to open.
    /// </summary>
    internal static string[] PagesOpenedDuring(Action action)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var record = Path.Combine(folder, "opened.txt");
        var opener = Path.Combine(folder, "xdg-open");
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" >> '{record}'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
        try
        {
            action();
            Thread.Sleep(500);
            return File.Exists(record) ? File.ReadAllLines(record) : [];
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
