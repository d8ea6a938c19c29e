/*
 * Maintains a newline-separated list of call entries in a text file under AppLog.LogFolder.
 * Lookups, additions and removals compare the Normalize form, ignoring case. Each change rewrites
 * the whole file through WriteRaw, which trims lines, upper-cases them and drops blank lines and
 * duplicates. IsListed and LoadCalls reread the file on every call, so nothing is cached between
 * operations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace App.Awards;

internal static class CallList
{
    private static readonly string ListPath = Path.Combine(AppLog.LogFolder, Constants.fkz());

    /// <summary>
    /// A file that cannot be read gives an empty list, or with <paramref name="throwOnError"/> the
    /// read error, so that a rewrite does not replace calls it could not read.
    /// </summary>
    public static string ReadRaw(bool throwOnError = false)
    {
        try
        {
            // A missing file reads the same as a failed read: Constants.ddk().
            return File.Exists(ListPath) ? File.ReadAllText(ListPath).Trim() : Constants.ddk();
        }
        catch when (!throwOnError)
        {
            return Constants.ddk();
        }
    }

    public static void WriteRaw(string text)
    {
        try
        {
            Directory.CreateDirectory(AppLog.LogFolder);
            // Lines are trimmed and upper-cased but not passed through Normalize. Text supplied
            // directly can therefore keep characters such as '-' that LoadCalls later strips.
            string contents = string.Join(Environment.NewLine, text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(line => line.ToUpperInvariant()).Distinct(StringComparer.OrdinalIgnoreCase));
            File.WriteAllText(ListPath, contents);
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
        }
    }

    public static IReadOnlyList<string> LoadCalls(bool throwOnError = false)
    {
        string[] lines = ReadRaw(throwOnError).Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A line that normalises to nothing, such as "--", is skipped.
        return (from call in lines.Select(Normalize)
                where !string.IsNullOrWhiteSpace(call)
                select call).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public static bool IsListed(string call)
    {
        string text = Normalize(call);
        // The input is normalised first, so " ab-1 " matches a stored "AB1". An input with no
        // letters, digits or '/' gives false.
        return !string.IsNullOrWhiteSpace(text) && LoadCalls().Contains(text, StringComparer.OrdinalIgnoreCase);
    }

    public static void AddCall(string call)
    {
        string text = Normalize(call);
        // Nothing is written when the input normalises to empty or is already listed. Otherwise
        // the new entry is appended after the existing ones.
        if (!string.IsNullOrWhiteSpace(text) && !IsListed(text))
        {
            try
            {
                WriteRaw(string.Join(Environment.NewLine, LoadCalls(throwOnError: true).Append(text)));
            }
            catch (Exception ex)
            {
                // A list that cannot be read is left as it is on disk.
                ConditionsCache.LogError(ex);
            }
        }
    }

    public static void RemoveCall(string call)
    {
        string text = Normalize(call);
        try
        {
            // Every entry equal to the normalised input is dropped. The file is rewritten even
            // when nothing matched.
            WriteRaw(string.Join(Environment.NewLine, LoadCalls(throwOnError: true).Where(item => !item.Equals(text, StringComparison.OrdinalIgnoreCase))));
        }
        catch (Exception ex)
        {
            // A list that cannot be read is left as it is on disk.
            ConditionsCache.LogError(ex);
        }
    }

    public static void DeleteFile()
    {
        try
        {
            if (File.Exists(ListPath))
            {
                File.Delete(ListPath);
            }
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
        }
    }

    private static string Normalize(string call)
    {
        // Trims, upper-cases with the invariant culture and keeps only letters, digits and '/'.
        // For example, " ab1c/p " becomes "AB1C/P".
        return new string(call.Trim().ToUpperInvariant().Where(ch => char.IsLetterOrDigit(ch) || ch == '/').ToArray());
    }
}
