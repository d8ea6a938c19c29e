/*
 * Persists a zoom percentage as plain integer text, clamped to 70 through 100 on both save and
 * load. The value is 100 whenever the file is missing, unreadable or not an integer. ResetZoom
 * deletes the file, so the next load returns 100.
 */
using System.Globalization;

namespace App.Awards;

internal static class OpacityStore
{
    public static int LoadZoomPercent()
    {
        try
        {
            if (File.Exists(_filePath) &&
                int.TryParse(File.ReadAllText(_filePath).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var percent))
            {
                return Math.Clamp(percent, 70, 100);
            }
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
        }

        return 100;
    }

    public static double LoadZoomFactor()
    {
        // Turns the percentage into a factor; for example, 85 becomes 0.85.
        return LoadZoomPercent() / 100d;
    }

    public static void SaveZoomPercent(int percent)
    {
        try
        {
            Directory.CreateDirectory(AppLog.LogFolder);
            // Clamping on save as well means that saving 150 writes "100" and saving 50 writes
            // "70".
            File.WriteAllText(_filePath, Math.Clamp(percent, 70, 100).ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
        }
    }

    public static void ResetZoom()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                File.Delete(_filePath);
            }
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
        }
    }

    private static readonly string _filePath = Path.Combine(AppLog.LogFolder, Constants.ZoomFileName());
}
