/*
 * Reads and writes one trimmed text value in a file under AppLog.LogFolder. A missing or
 * unreadable file reads as Constants.ddk(), and write failures are passed to
 * ConditionsCache.LogError.
 */
using System;
using System.IO;

namespace App.Awards;

internal static class TextFileStore
{
    private static readonly string TextPath = Path.Combine(AppLog.LogFolder, Constants.fkp());

    public static string ReadText()
    {
        try
        {
            return File.Exists(TextPath) ? File.ReadAllText(TextPath).Trim() : Constants.ddk();
        }
        catch
        {
            return Constants.ddk();
        }
    }

    public static void WriteText(string text)
    {
        try
        {
            Directory.CreateDirectory(AppLog.LogFolder);
            File.WriteAllText(TextPath, text.Trim());
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
        }
    }
}
