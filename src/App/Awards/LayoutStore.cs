/*
 * Saves and restores a window's position, size and display language as one JSON object. SaveLayout
 * refuses a non-positive width or height, and LoadLayout returns false for one, so a caller only
 * gets true together with a positive size. X and Y fall back to 20 when missing or not a 32-bit
 * integer. The language is German only when the stored code matches the German code; otherwise it
 * is English.
 */
using System.Text.Json;

namespace App.Awards;

internal readonly record struct WindowLayout(
    int X,
    int Y,
    double Width,
    double Height,
    DisplayLanguage Language);

internal static class LayoutStore
{
    /// <summary>
    /// Written to the file under the key "SchemaVersion"; LoadLayout does not read it.
    /// </summary>
    private const int SchemaVersion = 1;

    public static bool LoadLayout(out WindowLayout layout)
    {
        // layout is set before anything can fail, so every false return hands out a zeroed layout.
        layout = default;

        try
        {
            if (!File.Exists(_filePath))
            {
                return false;
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(_filePath));
            var root = doc.RootElement;
            var x = root.TryGetProperty(Constants.XKey(), out var xElement) && xElement.TryGetInt32(out var rawX)
                ? rawX
                : 20;
            var y = root.TryGetProperty(Constants.YKey(), out var yElement) && yElement.TryGetInt32(out var rawY)
                ? rawY
                : 20;
            var width = root.TryGetProperty(Constants.WidthKey(), out var widthElement) && widthElement.TryGetDouble(out var rawWidth)
                ? rawWidth
                : 0;
            var height = root.TryGetProperty(Constants.HeightKey(), out var heightElement) && heightElement.TryGetDouble(out var rawHeight)
                ? rawHeight
                : 0;

            // Missing or non-numeric size entries read as 0, so a file without a usable width or
            // height is treated the same as no file.
            if (width <= 0 || height <= 0)
            {
                return false;
            }

            var language = root.TryGetProperty(Constants.LanguageKey(), out var languageElement) &&
                           languageElement.ToString().Equals(Constants.GermanCode(), StringComparison.OrdinalIgnoreCase)
                ? DisplayLanguage.German
                : DisplayLanguage.English;

            layout = new WindowLayout(x, y, width, height, language);
            return true;
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
            return false;
        }
    }

    public static void SaveLayout(Avalonia.PixelPoint point, double width, double height, DisplayLanguage language)
    {
        try
        {
            // Returning before the write keeps any existing file when the size is zero or
            // negative.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            Directory.CreateDirectory(AppLog.LogFolder);
            var payload = new Dictionary<string, object>
            {
                [nameof(SchemaVersion)] = SchemaVersion,
                [Constants.XKey()] = point.X,
                [Constants.YKey()] = point.Y,
                [Constants.WidthKey()] = width,
                [Constants.HeightKey()] = height,
                [Constants.LanguageKey()] = language == DisplayLanguage.German ? Constants.GermanCode() : Constants.EnglishCode()
            };

            File.WriteAllText(_filePath, JsonSerializer.Serialize(payload, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
        }
    }

    private static readonly string _filePath = Path.Combine(AppLog.LogFolder, Constants.LayoutFileName());
}
