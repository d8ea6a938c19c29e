/*
 * Downloads a JSON contest calendar through the shared WebJson client and turns it into a
 * ContestList of Contest records. GetContestsAsync fetches the text and hands it to ParseContests,
 * which reads the list-level source fields and then each contest entry. A network or parse failure
 * is logged and replaced by an empty list with default source fields and a MinValue timestamp, so
 * callers get a list object instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using a;

namespace App.Awards {
	internal static class ContestFetcher {
		public static async Task<ContestList> GetContestsAsync() {
			try {
				return ParseContests(await WebJson.Http.GetStringAsync(Constants.gwz()));
			} catch (Exception error) {
				ConditionsCache.LogError(error);
				// Callers can recognise the failure result by its MinValue generation time and
				// empty contest list.
				return new ContestList(Constants.fcz(), Constants.fdb(), DateTimeOffset.MinValue, Array.Empty<Contest>());
			}
		}

		private static ContestList ParseContests(string json) {
			using JsonDocument document = JsonDocument.Parse(json);
			JsonElement root = document.RootElement;
			string source = GetString(root, Constants.fcy(), Constants.fcz());
			string sourceUrl = GetString(root, Constants.fda(), Constants.fdb());
			DateTimeOffset generatedAt = GetDate(root, Constants.fdc());
			List<Contest> contests = new List<Contest>();
			// A missing or non-array contests property yields an empty list with the source fields
			// still filled in.
			if (root.TryGetProperty(Constants.fdd(), out var contestArray) && contestArray.ValueKind == JsonValueKind.Array)
				foreach (JsonElement item in contestArray.EnumerateArray())
					contests.Add(new Contest(GetString(item, Constants.fde(), Constants.dgu()), GetDate(item, Constants.fdf()), GetDate(item, Constants.fdg()), GetString(item, Constants.fdh(), Constants.dgu()), GetString(item, Constants.fdi(), Constants.dgu()), GetString(item, Constants.fdj(), sourceUrl)));
			return new ContestList(source, sourceUrl, generatedAt, contests);
		}

		private static string GetString(JsonElement element, string name, string fallback) {
			return (element.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null) ? value.ToString() : fallback;
		}

		private static DateTimeOffset GetDate(JsonElement element, string name) {
			// Dates without an offset are read as UTC; absent or unparseable dates become MinValue
			// rather than throwing, so one bad date does not lose the list.
			return (element.TryGetProperty(name, out var value) && DateTimeOffset.TryParse(value.ToString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed)) ? parsed.ToUniversalTime() : DateTimeOffset.MinValue;
		}
	}
}
