/*
 * Stores a BandInfo summary as JSON under AppLog.LogFolder and builds one from ADIF text.
 * ParseAdif splits the text into records and reads each record's fields through FieldPattern. It
 * groups each record that has a call under an entity, taken from the record or guessed from the
 * call's prefix. Each group gathers the distinct bands, modes and a few calls. Loading and saving
 * log failures, and a failed load gives an empty BandInfo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using DxSpots;

namespace App.Awards;

internal static class LogFile
{
    private static readonly string LogPath = Path.Combine(AppLog.LogFolder, Constants.fkn());
    private static readonly Regex FieldPattern = new(Constants.fko(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static BandInfo LoadLog()
    {
        try
        {
            if (!File.Exists(LogPath))
            {
                return new BandInfo();
            }

            // A file holding JSON null deserialises to null, which is replaced by a new BandInfo.
            return JsonSerializer.Deserialize<BandInfo>(File.ReadAllText(LogPath)) ?? new BandInfo();
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
            return new BandInfo();
        }
    }

    public static void SaveLog(BandInfo stats)
    {
        try
        {
            Directory.CreateDirectory(AppLog.LogFolder);
            File.WriteAllText(LogPath, JsonSerializer.Serialize(stats, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
        }
    }

    public static BandInfo ParseAdif(string adif)
    {
        BandInfo result = new();
        // The split is case-insensitive. Text before the first separator, such as a header,
        // becomes a record too and is dropped only because it lacks a call field.
        string[] records = Regex.Split(adif, Constants.fkg(), RegexOptions.IgnoreCase);
        foreach (string record in records)
        {
            Dictionary<string, string> fields = ParseFields(record);
            // Records without a non-blank call are skipped and not counted in QsoCount.
            if (!fields.TryGetValue(Constants.ern(), out var call) || string.IsNullOrWhiteSpace(call))
            {
                continue;
            }

            // The first non-blank of two entity fields wins. Otherwise the entity is guessed from
            // the call, and a record whose entity stays blank is skipped.
            string entity = FirstValue(fields, Constants.ffx(), Constants.fkh());
            if (string.IsNullOrWhiteSpace(entity))
            {
                entity = GuessEntity(call);
            }

            if (string.IsNullOrWhiteSpace(entity))
            {
                continue;
            }

            string band = FirstValue(fields, Constants.fki());
            if (string.IsNullOrWhiteSpace(band))
            {
                // Without a band field, the band is derived from the frequency field. A frequency
                // that cannot be parsed or falls outside every range adds no band, because
                // AddUnique ignores blank values.
                band = BandFromFrequency(FirstValue(fields, Constants.ero()));
            }

            string mode = FirstValue(fields, Constants.fdh(), Constants.fkj());
            if (!result.Worked.TryGetValue(entity, out var details))
            {
                details = new FilterSet();
            }

            AddUnique(details.Bands, band);
            AddUnique(details.Modes, mode);
            // At most eight distinct calls are kept per entity, the first ones seen. QsoCount
            // still counts every accepted record.
            if (details.Calls.Count < 8)
            {
                AddUnique(details.Calls, call);
            }

            result.Worked[entity] = details;
            result.QsoCount++;
        }

        // DxccCount equals the number of entity keys in Worked after all records are read.
        result.DxccCount = result.Worked.Count;
        return result;
    }

    private static Dictionary<string, string> ParseFields(string record)
    {
        Dictionary<string, string> dictionary = new(StringComparer.OrdinalIgnoreCase);
        foreach (Match item in FieldPattern.Matches(record))
        {
            // A field whose length does not parse as an integer is ignored.
            string key = item.Groups[Constants.fkk()].Value.ToLowerInvariant();
            if (!int.TryParse(item.Groups[Constants.fkl()].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fieldLength))
            {
                continue;
            }

            // The value starts right after the matched tag. Its length is clamped to the record's
            // end, so a declared 20 with 5 characters left takes 5. A tag at the very end adds no
            // entry. Values are trimmed and upper-cased, and a repeated field keeps its last
            // value.
            int start = item.Index + item.Length;
            if (start >= 0 && start < record.Length)
            {
                int length = Math.Min(fieldLength, record.Length - start);
                dictionary[key] = record.Substring(start, length).Trim().ToUpperInvariant();
            }
        }

        return dictionary;
    }

    private static string FirstValue(IReadOnlyDictionary<string, string> fields, params string[] keys)
    {
        // Keys are tried in order and blank values are passed over. When no key has a value, the
        // result is Constants.ddk().
        foreach (string key in keys)
        {
            if (fields.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return Constants.ddk();
    }

    private static void AddUnique(List<string> list, string value)
    {
        // Blank values and case-only duplicates are ignored, so the first spelling is kept.
        if (!string.IsNullOrWhiteSpace(value) && !list.Contains(value, StringComparer.OrdinalIgnoreCase))
        {
            list.Add(value);
        }
    }

    private static string GuessEntity(string call)
    {
        // Prefix groups are checked in order and the first match wins, so this order decides
        // overlapping prefixes.
        call = call.ToUpperInvariant();
        if (call.StartsWith(Constants.doj(), StringComparison.Ordinal) || call.StartsWith(Constants.esk(), StringComparison.Ordinal) || call.StartsWith(Constants.fkm(), StringComparison.Ordinal))
        {
            return Constants.doj();
        }

        if (call.StartsWith(Constants.dol(), StringComparison.Ordinal) || call.StartsWith(Constants.dom(), StringComparison.Ordinal))
        {
            return Constants.doh();
        }

        if (call.StartsWith(Constants.doo(), StringComparison.Ordinal) || call.StartsWith(Constants.err(), StringComparison.Ordinal) || call.StartsWith(Constants.don(), StringComparison.Ordinal) || call.StartsWith(Constants.dki(), StringComparison.Ordinal) || call.StartsWith(Constants.dkm(), StringComparison.Ordinal))
        {
            return Constants.doi();
        }

        if (call.StartsWith(Constants.dop(), StringComparison.Ordinal) || call.StartsWith(Constants.esc(), StringComparison.Ordinal) || call.StartsWith(Constants.esd(), StringComparison.Ordinal))
        {
            return Constants.dkb();
        }

        if (call.StartsWith(Constants.esy(), StringComparison.Ordinal) || call.StartsWith(Constants.dok(), StringComparison.Ordinal))
        {
            return Constants.dog();
        }

        // An unmatched call falls back to its first two characters, or to the whole call if it is
        // shorter.
        if (call.Length >= 2)
        {
            return call.Substring(0, 2);
        }

        return call;
    }

    private static string BandFromFrequency(string frequency)
    {
        // A comma is accepted as the decimal point, so "14,074" parses as 14.074 and gives the
        // same result as "14.074".
        if (!double.TryParse(frequency.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz))
        {
            return Constants.ddk();
        }

        // The ranges are in MHz, include both ends and return the same eleven values BandModeStore
        // lists as its DefaultBands. A value in a gap, such as 2.5, gives Constants.ddk().
        if (mhz >= 1.8 && mhz <= 2.0)
        {
            return Constants.ddo();
        }

        if (mhz >= 3.5 && mhz <= 4.0)
        {
            return Constants.ddp();
        }

        if (mhz >= 5.3 && mhz <= 5.5)
        {
            return Constants.ddq();
        }

        if (mhz >= 7.0 && mhz <= 7.3)
        {
            return Constants.ddr();
        }

        if (mhz >= 10.1 && mhz <= 10.15)
        {
            return Constants.dds();
        }

        if (mhz >= 14.0 && mhz <= 14.35)
        {
            return Constants.ddt();
        }

        if (mhz >= 18.068 && mhz <= 18.168)
        {
            return Constants.ddu();
        }

        if (mhz >= 21.0 && mhz <= 21.45)
        {
            return Constants.ddv();
        }

        if (mhz >= 24.89 && mhz <= 24.99)
        {
            return Constants.ddw();
        }

        if (mhz >= 28.0 && mhz <= 29.7)
        {
            return Constants.ddx();
        }

        if (mhz >= 50.0 && mhz <= 54.0)
        {
            return Constants.ddz();
        }

        return Constants.ddk();
    }
}
