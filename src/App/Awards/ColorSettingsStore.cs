/*
 * Reads and writes a two-color scheme as a small JSON object in the log folder. LoadColors and
 * SaveColors both pass each value through Normalize, so a missing, blank or malformed entry
 * becomes the matching color from Default on either side. Any exception is handed to
 * ConditionsCache.LogError, and loading then returns Default.
 */
using System.Text.Json;

namespace App.Awards;

internal static class ColorSettingsStore
{
    private static readonly string _filePath = Path.Combine(AppLog.LogFolder, Constants.ColorsFileName());

    public static readonly ColorScheme Default = new(Constants.DefaultUtcColor(), Constants.DefaultCallsignColor());
    /// <summary>
    /// Both palettes hold six entries: the first starts with the default UTC color, and the second
    /// starts with the default callsign color.
    /// </summary>
    public static readonly string[] ColorPalette = [Constants.DefaultUtcColor(), Constants.PaletteColor1(), Constants.DefaultCallsignColor(), Constants.PaletteColor2(), Constants.PaletteColor3(), Constants.PaletteColor4()];
    public static readonly string[] AltColorPalette = [Constants.DefaultCallsignColor(), Constants.DefaultUtcColor(), Constants.PaletteColor2(), Constants.PaletteColor5(), Constants.PaletteColor3(), Constants.PaletteColor6()];

    public static ColorScheme LoadColors()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return Default;
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(_filePath));
            var root = doc.RootElement;
            // Each key is read on its own, so a file holding only one color still loads it and
            // takes the other color from Default.
            var utc = root.TryGetProperty(Constants.UtcColorKey(), out var utcElement)
                ? Normalize(utcElement.ToString(), Default.UtcColor)
                : Default.UtcColor;
            var call = root.TryGetProperty(Constants.CallsignColorKey(), out var callElement)
                ? Normalize(callElement.ToString(), Default.CallsignColor)
                : Default.CallsignColor;
            return new ColorScheme(utc, call);
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
            return Default;
        }
    }

    public static void SaveColors(ColorScheme palette)
    {
        try
        {
            // The folder is created first so the very first save can succeed; the call does
            // nothing when the folder already exists.
            Directory.CreateDirectory(AppLog.LogFolder);
            var normalized = new Dictionary<string, object>
            {
                [Constants.UtcColorKey()] = Normalize(palette.UtcColor, Default.UtcColor),
                [Constants.CallsignColorKey()] = Normalize(palette.CallsignColor, Default.CallsignColor)
            };

            File.WriteAllText(_filePath, JsonSerializer.Serialize(normalized, new JsonSerializerOptions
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
    /// Accepts only text that starts with '#' and is 7 or 9 characters long after trimming, and
    /// returns it uppercased; the characters after '#' are not checked. Example: " #ff8800 " gives
    /// "#FF8800", while "ff8800" or "#fff" gives the fallback.
    /// </summary>
    private static string Normalize(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var text = value.Trim();
        return text.StartsWith('#') && (text.Length == 7 || text.Length == 9)
            ? text.ToUpperInvariant()
            : fallback;
    }
}
