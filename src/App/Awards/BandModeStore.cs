/*
 * Loads and saves the enabled bands and modes as a JSON object under AppLog.LogFolder, holding a
 * version number and two string arrays. LoadSettings reads each array through ReadArray, which
 * keeps only names found in DefaultBands or DefaultModes. A file with a missing or older version
 * gets the defaults merged in and is rewritten at once. Any failure, including malformed JSON,
 * yields the full default lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace App.Awards;

internal static class BandModeStore
{
    /// <summary>
    /// A file whose version is missing or lower than this gets every default band and mode added on
    /// load. Raising the number makes existing files pick up new defaults once.
    /// </summary>
    private const int SettingsVersion = 2;

    private static readonly string SettingsPath = Path.Combine(AppLog.LogFolder, Constants.fkw());

    private static readonly string[] DefaultBands = new string[11]
    {
        Constants.ddo(), Constants.ddp(), Constants.ddq(), Constants.ddr(), Constants.dds(), Constants.ddt(), Constants.ddu(), Constants.ddv(), Constants.ddw(), Constants.ddx(),
        Constants.ddz()
    };

    private static readonly string[] DefaultModes = new string[7]
    {
        Constants.duf(), Constants.due(), Constants.etg(), Constants.eth(), Constants.fkx(), Constants.eti(), Constants.elm()
    };

    public static BandModeFilter LoadSettings()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return new BandModeFilter(DefaultBands, DefaultModes);
            }

            using JsonDocument jsonDocument = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            JsonElement rootElement = jsonDocument.RootElement;
            string[] bands = ReadArray(rootElement, Constants.edt(), DefaultBands);
            string[] modes = ReadArray(rootElement, Constants.edx(), DefaultModes);
            // Example: a version 1 file listing one band loads as that band followed by the other
            // ten defaults. It is then saved with version 2, so the merge does not repeat on the
            // next load.
            if (!rootElement.TryGetProperty(Constants.fkv(), out var versionElement) || !versionElement.TryGetInt32(out var version) || version < SettingsVersion)
            {
                bands = Merge(bands, DefaultBands);
                modes = Merge(modes, DefaultModes);
                SaveSettings(bands, modes);
            }

            return new BandModeFilter(bands, modes);
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
            return new BandModeFilter(DefaultBands, DefaultModes);
        }
    }

    public static void SaveSettings(IEnumerable<string> bands, IEnumerable<string> modes)
    {
        try
        {
            // Filtering runs again here, so callers may pass any strings. Unknown names and
            // case-only duplicates are dropped, and an empty list is replaced by the defaults.
            string[] bandArray = bands.Where(IsKnownBand).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            string[] modeArray = modes.Where(IsKnownMode).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (bandArray.Length == 0)
            {
                bandArray = DefaultBands;
            }

            if (modeArray.Length == 0)
            {
                modeArray = DefaultModes;
            }

            Directory.CreateDirectory(AppLog.LogFolder);
            // The property names match those ReadArray and LoadSettings look up, so a saved file
            // reads back unchanged and does not trigger a merge.
            Dictionary<string, object> value = new()
            {
                [Constants.fkv()] = SettingsVersion,
                [Constants.edt()] = bandArray,
                [Constants.edx()] = modeArray
            };
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
        }
    }

    private static string[] ReadArray(JsonElement root, string propertyName, string[] fallback)
    {
        // A missing property, or one that is not a JSON array, gives the fallback.
        if (!root.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return fallback;
        }

        // For string elements, ToString yields the string value. The bands property name decides
        // whether items are checked against the band list or the mode list.
        string[] array = value.EnumerateArray()
            .Select(element => element.ToString())
            .Where(item => propertyName == Constants.edt() ? IsKnownBand(item) : IsKnownMode(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // An array with no known entries, such as ["x"], also gives the fallback.
        if (array.Length == 0)
        {
            return fallback;
        }

        return array;
    }

    private static string[] Merge(string[] current, string[] defaults)
    {
        // Keeps the current order, then appends defaults not yet present, ignoring case and
        // dropping blanks. For example, current [B] with defaults [A, B] gives [B, A].
        return (from item in current.Concat(defaults)
                where !string.IsNullOrWhiteSpace(item)
                select item).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static bool IsKnownBand(string value)
    {
        return DefaultBands.Contains(value, StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsKnownMode(string value)
    {
        return DefaultModes.Contains(value, StringComparer.OrdinalIgnoreCase);
    }
}
