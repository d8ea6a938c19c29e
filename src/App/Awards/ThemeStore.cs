/*
 * Keeps one of three theme names in a text file and derives a scale factor and a localized label
 * from it. LoadTheme trims and lowercases the stored text and maps anything unrecognized to the
 * normal theme. LoadThemeScale and GetThemeLabel each reread the file through LoadTheme on every
 * call.
 */
namespace App.Awards;

internal static class ThemeStore
{
    public static string LoadTheme()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return Constants.ThemeNormal();
            }

            var value = File.ReadAllText(_filePath).Trim().ToLowerInvariant();
            return value == Constants.ThemeCompact() || value == Constants.ThemeNormal() || value == Constants.ThemeLarge()
                ? value
                : Constants.ThemeNormal();
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
            return Constants.ThemeNormal();
        }
    }

    /// <summary>
    /// Compact maps to 0.84, large maps to 1.24, and normal or any other value maps to 1.0.
    /// </summary>
    public static double LoadThemeScale()
    {
        var mode = LoadTheme();
        if (mode == Constants.ThemeCompact())
        {
            return 0.84;
        }

        if (mode == Constants.ThemeLarge())
        {
            return 1.24;
        }

        return 1.0;
    }

    /// <summary>
    /// Any language other than English gets the German label; the normal theme has one label for
    /// both languages.
    /// </summary>
    public static string GetThemeLabel(DisplayLanguage language)
    {
        var mode = LoadTheme();
        if (mode == Constants.ThemeCompact())
        {
            return language == DisplayLanguage.English
                ? Constants.ThemeCompactLabelEnglish()
                : Constants.ThemeCompactLabelGerman();
        }

        if (mode == Constants.ThemeLarge())
        {
            return language == DisplayLanguage.English
                ? Constants.ThemeLargeLabelEnglish()
                : Constants.ThemeLargeLabelGerman();
        }

        return Constants.ThemeNormalLabel();
    }

    public static void SaveTheme(string mode)
    {
        try
        {
            Directory.CreateDirectory(AppLog.LogFolder);
            // Only an exact, case-sensitive match for compact or large is written as given; every
            // other value, including null, is saved as normal.
            File.WriteAllText(_filePath, mode == Constants.ThemeCompact() || mode == Constants.ThemeLarge()
                ? mode
                : Constants.ThemeNormal());
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
        }
    }

    private static readonly string _filePath = Path.Combine(AppLog.LogFolder, Constants.ThemeFileName());
}
