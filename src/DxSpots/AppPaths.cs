using App.Awards;

namespace DxSpots;

/// <summary>
/// Where the program keeps its files: the data folder is the log folder, and the base folder is
/// the one that holds it.
/// </summary>
internal static class AppPaths
{
    public static readonly string DataDirectory = AppLog.LogFolder;
    public static readonly string BaseDirectory = Path.GetDirectoryName(AppLog.LogFolder) ?? AppLog.LogFolder;
}
