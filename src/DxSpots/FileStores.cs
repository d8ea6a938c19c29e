/*
 * Stores a text value, an on/off flag and a numeric level as small plain files in the application
 * data directory, with each path built once when its class is first used. Loads fall back to a
 * default when a file is missing or cannot be read. Saves create the directory first and log any
 * failure instead of throwing.
 */
using App.Strings;
using System;
using System.Globalization;
using System.IO;

namespace DxSpots;

internal static class TextFileStore
{
	private static readonly string TextFilePath = Path.Combine(AppPaths.DataDirectory, StringTable.TextFileName());

	public static string LoadText()
	{
		try
		{
			// The text is trimmed on load as on save, so surrounding whitespace never survives a
			// round trip.
			return File.Exists(TextFilePath) ? File.ReadAllText(TextFilePath).Trim() : StringTable.DefaultText();
		}
		catch
		{
			return StringTable.DefaultText();
		}
	}

	public static void SaveText(string text)
	{
		try
		{
			// CreateDirectory does nothing when the directory already exists, so it is safe to
			// call before every write.
			Directory.CreateDirectory(AppPaths.DataDirectory);
			File.WriteAllText(TextFilePath, text.Trim());
		}
		catch (Exception ex)
		{
			ErrorLog.LogError(ex);
		}
	}
}

internal static class ConfigFileStore
{
	public const int DefaultLevel = 2;

	private static readonly string FlagFilePath = Path.Combine(AppPaths.DataDirectory, StringTable.FlagFileName());

	private static readonly string LevelFilePath = Path.Combine(AppPaths.DataDirectory, StringTable.LevelFileName());

	public static bool LoadFlag()
	{
		try
		{
			if (!File.Exists(FlagFilePath))
			{
				return false;
			}
			string text = File.ReadAllText(FlagFilePath).Trim();
			// Any of three texts counts as on, compared case-insensitively. Anything else,
			// including an empty file, reads as off.
			return text.Equals(StringTable.FlagOnText(), StringComparison.OrdinalIgnoreCase) || text.Equals(StringTable.FlagOnAltText(), StringComparison.OrdinalIgnoreCase) || text.Equals(StringTable.FlagOnOtherText(), StringComparison.OrdinalIgnoreCase);
		}
		catch
		{
			return false;
		}
	}

	public static void SaveFlag(bool enabled)
	{
		try
		{
			Directory.CreateDirectory(AppPaths.DataDirectory);
			File.WriteAllText(FlagFilePath, enabled ? StringTable.FlagOnText() : StringTable.LookupString405());
		}
		catch (Exception ex)
		{
			ErrorLog.LogError(ex);
		}
	}

	public static int LoadLevel()
	{
		try
		{
			if (!File.Exists(LevelFilePath))
			{
				return DefaultLevel;
			}
			// Invariant culture keeps parsing independent of the machine's locale. A value such as
			// "7" parses but still normalizes to DefaultLevel.
			return int.TryParse(File.ReadAllText(LevelFilePath).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? NormalizeLevel(result) : DefaultLevel;
		}
		catch (Exception ex)
		{
			ErrorLog.LogError(ex);
			return DefaultLevel;
		}
	}

	public static void SaveLevel(int level)
	{
		try
		{
			Directory.CreateDirectory(AppPaths.DataDirectory);
			File.WriteAllText(LevelFilePath, NormalizeLevel(level).ToString(CultureInfo.InvariantCulture));
		}
		catch (Exception ex)
		{
			ErrorLog.LogError(ex);
		}
	}

	private static int NormalizeLevel(int level)
	{
		// Only 0, 2, 5, 10 and 20 are kept. Any other value, such as 3 or -1, becomes DefaultLevel
		// (2).
		if (level != 0 && level != 2 && level != 5 && level != 10 && level != 20)
		{
			return DefaultLevel;
		}
		return level;
	}
}
