/*
 * Stores one pixel position per owner string, each in its own JSON file whose name is built from
 * the owner. Loading succeeds only when X and Y are both present as 32-bit integers. Otherwise, or
 * on any exception, it returns false with the position left at default.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace App.Awards;

internal static class PositionStore
{
    /// <summary>
    /// Saved under the key "SchemaVersion" next to X and Y; LoadPosition does not read it.
    /// </summary>
    private const int SchemaVersion = 1;

    public static bool LoadPosition(string owner, out Avalonia.PixelPoint position)
    {
        position = default;

        try
        {
            var path = StorageFile(owner);
            if (!File.Exists(path))
            {
                return false;
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            // The checks short-circuit from left to right, so the integer reads run only once both
            // properties have been found.
            if (!root.TryGetProperty(Constants.XKey(), out var x) ||
                !root.TryGetProperty(Constants.YKey(), out var y) ||
                !x.TryGetInt32(out var xValue) ||
                !y.TryGetInt32(out var yValue))
            {
                return false;
            }

            position = new Avalonia.PixelPoint(xValue, yValue);
            return true;
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
            return false;
        }
    }

    public static void SavePosition(string owner, Avalonia.PixelPoint point)
    {
        try
        {
            Directory.CreateDirectory(AppLog.LogFolder);
            var payload = new Dictionary<string, object>
            {
                [nameof(SchemaVersion)] = SchemaVersion,
                [Constants.XKey()] = point.X,
                [Constants.YKey()] = point.Y
            };

            File.WriteAllText(StorageFile(owner), JsonSerializer.Serialize(payload, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
        }
    }

    /// <summary>
    /// Replaces every match of the unsafe-name pattern in owner before building the file name, so
    /// owners that differ only in replaced characters share one file.
    /// </summary>
    private static string StorageFile(string owner)
    {
        var safeOwner = Regex.Replace(owner, Constants.UnsafeFileNamePattern(), Constants.UnsafeFileNameReplacement());
        return Path.Combine(AppLog.LogFolder, Constants.PositionFilePrefix() + safeOwner + Constants.PositionFileSuffix());
    }
}
