/*
 * Keeps two small settings, an on/off flag and a numeric level, as plain text files in
 * AppLog.LogFolder. The readers catch failures and return false or DefaultLevel for a missing,
 * unreadable or unrecognised file. The writers create the folder first and pass any failure to
 * ConditionsCache.LogError. Both level paths run through NormalizeLevel, so WriteLevel only ever
 * stores one of the allowed values.
 */
using System;
using System.Globalization;
using System.IO;

namespace App.Awards;

internal static class AppOptions
{
    public const int DefaultLevel = 2;

    private static readonly string FlagPath = Path.Combine(AppLog.LogFolder, Constants.fkt());

    private static readonly string LevelPath = Path.Combine(AppLog.LogFolder, Constants.fku());

    public static bool ReadFlag()
    {
        try
        {
            if (!File.Exists(FlagPath))
            {
                return false;
            }

            string text = File.ReadAllText(FlagPath).Trim();
            // The flag is on when the trimmed text matches any of three accepted spellings,
            // ignoring case. Any other text, including an empty file, reads as off.
            return text.Equals(Constants.fkq(), StringComparison.OrdinalIgnoreCase) || text.Equals(Constants.fkr(), StringComparison.OrdinalIgnoreCase) || text.Equals(Constants.fks(), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public static void WriteFlag(bool enabled)
    {
        try
        {
            Directory.CreateDirectory(AppLog.LogFolder);
            // True is written as the first accepted spelling, so ReadFlag reads it back as on.
            File.WriteAllText(FlagPath, enabled ? Constants.fkq() : Constants.drq());
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
        }
    }

    public static int ReadLevel()
    {
        try
        {
            if (!File.Exists(LevelPath))
            {
                return DefaultLevel;
            }

            // Parsing uses the invariant culture. A number outside the allowed set, such as "7",
            // comes back as DefaultLevel (2), and so does text that is not a number.
            return int.TryParse(File.ReadAllText(LevelPath).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? NormalizeLevel(result) : DefaultLevel;
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
            return DefaultLevel;
        }
    }

    public static void WriteLevel(int level)
    {
        try
        {
            Directory.CreateDirectory(AppLog.LogFolder);
            File.WriteAllText(LevelPath, NormalizeLevel(level).ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
        }
    }

    private static int NormalizeLevel(int level)
    {
        // Only 0, 2, 5, 10 and 20 pass unchanged. Any other value, such as 3 or -1, becomes
        // DefaultLevel.
        if (level != 0 && level != 2 && level != 5 && level != 10 && level != 20)
        {
            return DefaultLevel;
        }

        return level;
    }
}
