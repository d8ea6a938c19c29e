/*
 * Counts attempts per call for the current day in a JSON file holding a day stamp and a map from
 * call to count. IsBelowDailyLimit compares a call's count with the limit from
 * DxSpots.ConfigFileStore.LoadLevel. RecordAttempt reads the counts, increments one and rewrites
 * the file, stamping the current day. A file stamped with another day reads as empty, so counts
 * start over on the first read after the day changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace App.Awards;

internal static class DailyCallLimiter
{
    private static readonly string CountsPath = Path.Combine(AppLog.LogFolder, Constants.fld());

    public static bool IsBelowDailyLimit(string call)
    {
        string normalizedCall = Normalize(call);
        int limit = DxSpots.ConfigFileStore.LoadLevel();
        int value;
        // A blank call gives false. A limit of zero or less means no limit. Example with a limit
        // of 5: a count of 4 gives true, a count of 5 gives false, and a call not yet counted
        // gives true.
        return !string.IsNullOrWhiteSpace(normalizedCall) && (limit <= 0 || !LoadCounts().TryGetValue(normalizedCall, out value) || value < limit);
    }

    public static void RecordAttempt(string call)
    {
        string normalizedCall = Normalize(call);
        if (!string.IsNullOrWhiteSpace(normalizedCall))
        {
            Dictionary<string, int> dictionary = LoadCounts();
            // A call seen for the first time starts at 1. Counts are keyed by the normalised call,
            // ignoring case, so "ab-1" and "AB1" share one count.
            dictionary[normalizedCall] = (dictionary.TryGetValue(normalizedCall, out var value) ? (value + 1) : 1);
            SaveCounts(dictionary);
        }
    }

    private static Dictionary<string, int> LoadCounts()
    {
        try
        {
            if (!File.Exists(CountsPath))
            {
                return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            }

            using JsonDocument jsonDocument = JsonDocument.Parse(File.ReadAllText(CountsPath));
            JsonElement rootElement = jsonDocument.RootElement;
            // The day is taken from local time and formatted with a fixed pattern in the invariant
            // culture, the same way SaveCounts writes it.
            string today = DateTime.Now.ToString(Constants.fla(), CultureInfo.InvariantCulture);
            // A missing day stamp, or one that differs from today, discards all stored counts.
            if (!rootElement.TryGetProperty(Constants.flb(), out var day) || !today.Equals(day.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            }

            Dictionary<string, int> dictionary = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (rootElement.TryGetProperty(Constants.flc(), out var counts) && counts.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty item in counts.EnumerateObject())
                {
                    // Names are normalised again on load, so keys that differ only by punctuation
                    // collapse into one and the later one wins. A non-integer count becomes 0, and
                    // a negative count is raised to 0.
                    dictionary[Normalize(item.Name)] = (item.Value.TryGetInt32(out var count) ? Math.Max(0, count) : 0);
                }
            }

            return dictionary;
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
            return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static void SaveCounts(Dictionary<string, int> counts)
    {
        try
        {
            Directory.CreateDirectory(AppLog.LogFolder);
            // The day stamp and the counts sit side by side in one object. The counts dictionary
            // serialises as a nested JSON object, which is what LoadCounts enumerates.
            Dictionary<string, object> value = new()
            {
                [Constants.flb()] = DateTime.Now.ToString(Constants.fla(), CultureInfo.InvariantCulture),
                [Constants.flc()] = counts
            };
            File.WriteAllText(CountsPath, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
        }
    }

    private static string Normalize(string call)
    {
        return new string(call.Trim().ToUpperInvariant().Where(ch => char.IsLetterOrDigit(ch) || ch == '/').ToArray());
    }
}
