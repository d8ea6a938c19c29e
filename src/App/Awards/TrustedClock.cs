/*
 * Gives a UTC date that does not move back when the system clock is set back. It takes the latest
 * of the system date, the last time this property was read, and a time stored through
 * SaveTrustedTime. Both stored times live in files that only move forward.
 */
using System;
using System.Globalization;
using System.IO;
using a;

namespace App.Awards;

internal static class TrustedClock
{
	/// <summary>
	/// If the system says day 10 but day 12 was recorded earlier, the result is day 12. Each read
	/// also records the current time.
	/// </summary>
	public static DateTime UtcToday
	{
		get
		{
			DateTime systemUtc = DateTime.UtcNow.Date;
			RecordLastSeen(DateTime.UtcNow);
			DateTime lastSeenUtc = LoadLastSeen().Date;
			DateTime trustedTimeUtc = LoadTrustedTime().Date;
			DateTime result = systemUtc;
			if (lastSeenUtc > result) result = lastSeenUtc;
			if (trustedTimeUtc > result) result = trustedTimeUtc;
			return result;
		}
	}

	public static void SaveTrustedTime(DateTime time)
	{
		try
		{
			// Only Local values are converted; Unspecified ones are saved as given. A time not
			// later than the stored one is ignored.
			if (time.Kind == DateTimeKind.Local) time = time.ToUniversalTime();
			DateTime saved = LoadTrustedTime();
			if (time <= saved) return;
			Directory.CreateDirectory(AppLog.LogFolder);
			File.WriteAllText(TrustedTimePath, time.ToString(Constants.ffd(), CultureInfo.InvariantCulture));
		}
		catch (Exception e) { ConditionsCache.LogError(e); }
	}

	private static DateTime LoadTrustedTime()
	{
		return ReadTime(TrustedTimePath);
	}

	private static void RecordLastSeen(DateTime time)
	{
		try
		{
			DateTime saved = LoadLastSeen();
			if (time <= saved) return;
			Directory.CreateDirectory(AppLog.LogFolder);
			File.WriteAllText(LastSeenPath, time.ToString(Constants.ffd(), CultureInfo.InvariantCulture));
		}
		catch { }
	}

	private static DateTime LoadLastSeen()
	{
		return ReadTime(LastSeenPath);
	}

	private static DateTime ReadTime(string path)
	{
		try
		{
			// A missing or unparseable file gives DateTime.MinValue, which never wins the
			// comparisons in UtcToday.
			if (!File.Exists(path)) return DateTime.MinValue;
			return DateTime.TryParse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime value) ? value : DateTime.MinValue;
		}
		catch
		{
			return DateTime.MinValue;
		}
	}

	private static readonly string TrustedTimePath = Path.Combine(AppLog.LogFolder, Constants.fnk());
	private static readonly string LastSeenPath = Path.Combine(AppLog.LogFolder, Constants.fnl());
}
