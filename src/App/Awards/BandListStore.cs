/*
 * Keeps a chosen subset of the five built-in band entries in a text file under AppLog.LogFolder.
 * Loading splits the file on commas, semicolons, line breaks and spaces. It drops names not in
 * DefaultBands and duplicates that differ only by case, keeping the first spelling. When nothing
 * usable remains, loading falls back to the full default list, and saving applies the same
 * filtering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace App.Awards;

internal static class BandListStore
{
    private static readonly string BandsPath = Path.Combine(AppLog.LogFolder, Constants.fky());

    private static readonly string[] DefaultBands = new string[5]
    {
        Constants.dpp(), Constants.dpv(), Constants.dpw(), Constants.dqe(), Constants.dpx()
    };

    public static IReadOnlyList<string> LoadBands()
    {
        try
        {
            if (!File.Exists(BandsPath))
            {
                // A missing file returns the shared DefaultBands array itself.
                return DefaultBands;
            }

            string[] array = File.ReadAllText(BandsPath)
                .Split(new char[5] { ',', ';', '\r', '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(IsKnownBand)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // An empty file, or one with only unrecognised names, gives the defaults rather than
            // an empty selection.
            if (array.Length == 0)
            {
                return DefaultBands;
            }

            return array;
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
            return DefaultBands;
        }
    }

    public static void SaveBands(IEnumerable<string> bands)
    {
        try
        {
            string[] array = bands.Where(IsKnownBand).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (array.Length == 0)
            {
                // An empty or wholly unknown selection is saved as the five defaults.
                array = DefaultBands;
            }

            Directory.CreateDirectory(AppLog.LogFolder);
            File.WriteAllText(BandsPath, string.Join(Constants.dim(), array));
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
        }
    }

    private static bool IsKnownBand(string value)
    {
        // The match ignores case, and callers keep the spelling of the input entry, not of the
        // default.
        return DefaultBands.Contains(value, StringComparer.OrdinalIgnoreCase);
    }
}
