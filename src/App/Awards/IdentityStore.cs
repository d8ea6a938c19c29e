/*
 * Keeps a single identity string in a plain text file. Sanitize is applied both when saving and
 * when loading, so a hand-edited file is also reduced to the allowed form. Saving text that cleans
 * down to nothing deletes the file. After that, LoadIdentity returns Constants.Blank() and
 * LoadIdentityOrDefault returns Constants.FallbackIdentity().
 */
using System.Text;

namespace App.Awards;

internal static class IdentityStore
{
    public static string LoadIdentity()
    {
        try
        {
            return File.Exists(_filePath)
                ? Sanitize(File.ReadAllText(_filePath))
                : Constants.Blank();
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
            return Constants.Blank();
        }
    }

    public static string LoadIdentityOrDefault()
    {
        var identity = LoadIdentity();
        if (!string.IsNullOrWhiteSpace(identity))
        {
            return identity;
        }

        return Constants.FallbackIdentity();
    }

    public static void SaveIdentity(string identity)
    {
        try
        {
            Directory.CreateDirectory(AppLog.LogFolder);
            var sanitized = Sanitize(identity);
            if (string.IsNullOrWhiteSpace(sanitized))
            {
                if (File.Exists(_filePath))
                {
                    File.Delete(_filePath);
                }

                return;
            }

            File.WriteAllText(_filePath, sanitized);
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
        }
    }

    /// <summary>
    /// Trims, uppercases, keeps only letters, digits, '-', '/' and '_', then cuts the result to 14
    /// characters; for example " ab1cd/p! " becomes "AB1CD/P".
    /// </summary>
    private static string Sanitize(string value)
    {
        var builder = new StringBuilder();
        foreach (var c in value.Trim().ToUpperInvariant())
        {
            if (char.IsLetterOrDigit(c) || c == '-' || c == '/' || c == '_')
            {
                builder.Append(c);
            }
        }

        var text = builder.ToString();
        return text.Substring(0, Math.Min(text.Length, 14));
    }

    private static readonly string _filePath = Path.Combine(AppLog.LogFolder, Constants.IdentityFileName());
}
