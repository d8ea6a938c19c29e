/*
 * Persists the latest propagation report and weather alert as indented JSON files in the log
 * folder and reads them back into their record types. Each save turns the object's fields into a
 * dictionary, stamps it with the current Unix time and overwrites its file. Each load rebuilds the
 * object field by field through GetString, substituting a fallback for any missing or null
 * property. Saves and loads catch exceptions and log them through AppLog, and a failed load
 * returns null, which callers see as no usable cache. Weather loads also reject snapshots older
 * than two hours.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using a;

namespace App.Awards {
	internal static class ConditionsCache {
		/// <summary>
		/// Writes the full exception text, including the stack trace, so cache and fetch failures
		/// share one log file.
		/// </summary>
		public static void LogError(Exception error) {
			AppLog.AppendLog(error.ToString());
		}

		public static void SaveSolarConditions(PropagationReport report) {
			try {
				Directory.CreateDirectory(AppLog.LogFolder);
				// Band states are stored by enum name so the load path can parse them back with
				// Enum.TryParse.
				var snapshot = new Dictionary<string, object> {
					[Constants.fbo()]=report.Sfi, [Constants.fbp()]=report.SunspotNumber, [Constants.ela()]=report.A, [Constants.don()]=report.K, [Constants.fbq()]=report.Xray,
					[Constants.fbr()]=report.HfSummary, [Constants.fbs()]=report.HfColor,
					[Constants.fbt()]=report.SfiState, [Constants.fbu()]=report.SnState,
					[Constants.fbv()]=report.AState, [Constants.fbw()]=report.KState,
					[Constants.fbx()]=report.XrayState,
					[Constants.fby()]=report.Source, [Constants.fca()]=report.Updated,
					[Constants.fcc()]=report.Muf,
					[Constants.edt()]=report.Bands.Select(b => new Dictionary<string, string> { [Constants.dyw()]=b.Band, [Constants.fbl()]=b.State.ToString(), [Constants.fbn()]=b.Tooltip }).ToArray(),
					["savedAt"]=DateTimeOffset.UtcNow.ToUnixTimeSeconds()
				};
				// Overwrites the previous snapshot instead of appending, so the file only ever
				// holds the latest report.
				File.WriteAllText(SolarFilePath, JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true }));
			} catch (Exception error) {
				LogError(error);
			}
		}

		/// <summary>
		/// Returns null both when no file exists and when reading or parsing fails.
		/// </summary>
		public static PropagationReport LoadSolarConditions() {
			try {
				if (!File.Exists(SolarFilePath))
					return null;
				using JsonDocument document = JsonDocument.Parse(File.ReadAllText(SolarFilePath));
				JsonElement root = document.RootElement;
				List<BandStatus> bands = new List<BandStatus>();
				// A missing or non-array band property leaves the list empty rather than failing
				// the whole load.
				if (root.TryGetProperty(Constants.edt(), out var bandArray) && bandArray.ValueKind == JsonValueKind.Array)
					foreach (JsonElement item in bandArray.EnumerateArray()) {
						string band = GetString(item, Constants.dyw(), Constants.ddk());
						string stateText = GetString(item, Constants.fbl(), Constants.fbm());
						string tooltip = GetString(item, Constants.fbn(), Constants.ddk());
						// Entries with a blank band name or a state that does not parse are
						// skipped, so one damaged entry drops only itself.
						if (!string.IsNullOrWhiteSpace(band) && Enum.TryParse<BandState>(stateText, out BandState state)) {
							bands.Add(new BandStatus(band, state, tooltip));
						}
					}
				// Scalar fields are read back as text; a number stored in the file becomes its
				// JSON text, for example 42 becomes "42".
				return new PropagationReport(GetString(root, Constants.fbo(), Constants.dgu()), GetString(root, Constants.fbp(), Constants.dgu()), GetString(root, Constants.ela(), Constants.dgu()), GetString(root, Constants.don(), Constants.dgu()), GetString(root, Constants.fbq(), Constants.dgu()), GetString(root, Constants.fbr(), Constants.dgu()), GetString(root, Constants.fbs(), Constants.epu()), GetString(root, Constants.fbt(), Constants.dgu()), GetString(root, Constants.fbu(), Constants.dgu()), GetString(root, Constants.fbv(), Constants.dgu()), GetString(root, Constants.fbw(), Constants.dgu()), GetString(root, Constants.fbx(), Constants.dgu()), GetString(root, Constants.fby(), Constants.fbz()), GetString(root, Constants.fca(), Constants.fcb()), GetString(root, Constants.fcc(), Constants.dgu()), bands);
			} catch (Exception error) {
				LogError(error);
				return null;
			}
		}

		/// <summary>
		/// Writes into the same folder as the log, creating it first in case it does not exist yet.
		/// </summary>
		public static void SaveWeatherSummary(WeatherAlert alert) {
			try {
				Directory.CreateDirectory(AppLog.LogFolder);
				var snapshot = new Dictionary<string, object> { [Constants.fce()]=alert.Level, [Constants.fcf()]=alert.Color, [Constants.fcg()]=alert.Summary, [Constants.fch()]=alert.Horizon, [Constants.fci()]=alert.Details, [Constants.fcj()]=alert.WeatherLine, [Constants.fcl()]=alert.Place, [Constants.fcd()]=DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
				File.WriteAllText(WeatherFilePath, JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true }));
			} catch (Exception error) {
				LogError(error);
			}
		}

		public static WeatherAlert LoadWeatherSummary() {
			try {
				if (!File.Exists(WeatherFilePath))
					return null;
				using JsonDocument document = JsonDocument.Parse(File.ReadAllText(WeatherFilePath));
				JsonElement root = document.RootElement;
				// If the stored timestamp is missing or not an integer, the file's last write time
				// stands in, so older files still age out.
				long savedAt = root.TryGetProperty(Constants.fcd(), out var savedElement) && savedElement.TryGetInt64(out long savedSeconds) ? savedSeconds : new DateTimeOffset(File.GetLastWriteTimeUtc(WeatherFilePath)).ToUnixTimeSeconds();
				// Snapshots are valid for 7200 seconds: saved at 1000 and read at 8300 gives 7300,
				// over the limit, so null is returned.
				if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - savedAt > 7200L)
					return null;
				return new WeatherAlert(GetString(root, Constants.fce(), Constants.ecl()), GetString(root, Constants.fcf(), Constants.epu()), GetString(root, Constants.fcg(), Constants.fbz()), GetString(root, Constants.fch(), Constants.dgu()), GetString(root, Constants.fci(), Constants.dgu()), GetString(root, Constants.fcj(), Constants.fck()), GetString(root, Constants.fcl(), Constants.ddk()));
			} catch (Exception error) {
				LogError(error);
				return null;
			}
		}

		private static string GetString(JsonElement element, string name, string fallback) {
			// Only an absent or explicit null property takes the fallback; an empty string or any
			// other value is returned as its text.
			return (element.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null) ? value.ToString() : fallback;
		}
		private static readonly string SolarFilePath = Path.Combine(AppLog.LogFolder, Constants.fcm());
		private static readonly string WeatherFilePath = Path.Combine(AppLog.LogFolder, Constants.fcn());
	}
}
