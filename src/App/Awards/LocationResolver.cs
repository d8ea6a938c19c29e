/*
 * Finds a geographic point for the app, either for the user's own position or for a typed place.
 * The user's position comes from a saved JSON file under the log folder if it exists. Otherwise it
 * comes from three network lookups tried in turn, and then from a hard-coded point. A typed place
 * is taken as coordinates when it parses as two numbers. Otherwise it is broken into candidate
 * phrases and alias variants, and each one goes to SearchNominatimAsync and SearchPhotonAsync,
 * which score the returned JSON items and keep the best. A region found in the text through
 * RegionAliases sets which search runs first and is sent to both as the country filter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using a;

namespace App.Awards;

internal static class LocationResolver
{
	/// <summary>
	/// SaveLocation, LoadSavedLocation and ClearSavedLocation all use this one path. SaveLocation
	/// creates the folder before writing, since the folder may not exist yet.
	/// </summary>
	private static readonly string SavedLocationPath = Path.Combine(AppLog.LogFolder, Constants.fge());

	/// <summary>
	/// Several case-insensitive alias keys map to the same region value. FindRegion normalizes each
	/// key at lookup time, so accents and punctuation in either the key or the text do not block a
	/// match. The first key matched in enumeration order wins.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, string> RegionAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
	{
		[Constants.fgf()] = Constants.dfb(),
		[Constants.fgg()] = Constants.dfb(),
		[Constants.fgh()] = Constants.fgi(),
		[Constants.fgj()] = Constants.fgi(),
		[Constants.fgk()] = Constants.fgi(),
		[Constants.fgl()] = Constants.fgm(),
		[Constants.fgn()] = Constants.fgm(),
		[Constants.fgo()] = Constants.fgm(),
		[Constants.fgp()] = Constants.dom(),
		[Constants.fgq()] = Constants.dom(),
		[Constants.fgr()] = Constants.fgs(),
		[Constants.fgt()] = Constants.fgs(),
		[Constants.fgu()] = Constants.fgs(),
		[Constants.fgv()] = Constants.fgw(),
		[Constants.fgx()] = Constants.fgw(),
		[Constants.fgy()] = Constants.fgw(),
		[Constants.fgz()] = Constants.fha(),
		[Constants.fhb()] = Constants.fha(),
		[Constants.fhc()] = Constants.fha(),
		[Constants.fhd()] = Constants.fhe(),
		[Constants.fhf()] = Constants.fhe(),
		[Constants.fhg()] = Constants.ffe(),
		[Constants.fhh()] = Constants.ffe(),
		[Constants.fhi()] = Constants.ffe(),
		[Constants.fhj()] = Constants.ffe(),
		[Constants.fhk()] = Constants.fhl(),
		[Constants.fhm()] = Constants.fhl(),
		[Constants.fhn()] = Constants.fhl(),
		[Constants.fho()] = Constants.ffb(),
		[Constants.fhp()] = Constants.ffb(),
		[Constants.fhq()] = Constants.ffb(),
		[Constants.fhr()] = Constants.ffb(),
		[Constants.fhs()] = Constants.fht(),
		[Constants.fhu()] = Constants.fht(),
		[Constants.fhv()] = Constants.fht(),
		[Constants.fhw()] = Constants.fht(),
		[Constants.fhx()] = Constants.fht(),
		[Constants.fhy()] = Constants.fhz(),
		[Constants.fia()] = Constants.fhz(),
		[Constants.fib()] = Constants.fic(),
		[Constants.fid()] = Constants.fic(),
		[Constants.fie()] = Constants.fic(),
		[Constants.fif()] = Constants.fic()
	};

	/// <summary>
	/// The saved file takes priority and needs no network call. This method never returns null,
	/// because every path ends in a point. Results found here are not written to the file;
	/// SaveLocation has to be called for that.
	/// </summary>
	public static async Task<GeoPoint?> ResolveLocationAsync()
	{
		GeoPoint? saved = LoadSavedLocation();
		if (saved != null)
			return saved;

		// Order matters, because the first provider that returns a non-null point wins. A provider
		// that throws is logged and the next one is tried.
		Func<Task<GeoPoint?>>[] providers =
		{
			LookupByIpAsync,
			LookupVerifiedAsync,
			LookupByCoordinatesAsync
		};
		foreach (Func<Task<GeoPoint?>> provider in providers)
		{
			try
			{
				GeoPoint? result = await provider();
				if (result != null)
					return result;
			}
			catch (Exception ex)
			{
				ConditionsCache.LogError(ex);
			}
		}

		// This hard-coded point is used only when the saved file and all three providers give
		// nothing.
		return new GeoPoint(46.5197, 6.6323, Constants.hax(), Constants.fza());
	}

	/// <summary>
	/// This re-reads the file on each call. It returns Constants.ddk() when there is no valid saved
	/// point or its City is null.
	/// </summary>
	public static string GetCachedCity()
		=> LoadSavedLocation()?.City ?? Constants.ddk();

	public static void SaveLocation(GeoPoint location)
	{
		try
		{
			// A point that fails IsValidCoordinate, including one near (0, 0), is dropped without
			// any message. Any prior file is left as it was.
			if (!IsValidCoordinate(location.Latitude, location.Longitude))
				return;

			Directory.CreateDirectory(AppLog.LogFolder);
			File.WriteAllText(
				SavedLocationPath,
				JsonSerializer.Serialize(
					new LocationTuple<double, double, string>(location.Latitude, location.Longitude, location.City),
					new JsonSerializerOptions
					{
						WriteIndented = true
					}));
		}
		catch (Exception ex)
		{
			ConditionsCache.LogError(ex);
		}
	}

	/// <summary>
	/// Once the file is gone, ResolveLocationAsync goes on to the network providers. Errors are
	/// logged, not thrown.
	/// </summary>
	public static void ClearSavedLocation()
	{
		try
		{
			if (File.Exists(SavedLocationPath))
				File.Delete(SavedLocationPath);
		}
		catch (Exception ex)
		{
			ConditionsCache.LogError(ex);
		}
	}

	/// <summary>
	/// Coordinate text returns at once, with no network call. Otherwise every candidate phrase from
	/// GetCandidates is crossed with its alias variants, and each pair runs two searches until one
	/// returns a point. For text with five letter tokens and no region, that makes the full text
	/// plus 14 word windows, so up to 30 searches before the last try.
	/// </summary>
	public static async Task<GeoPoint?> LookupLocationAsync(string place, DisplayLanguage language = default)
	{
		string trimmed = place.Trim();
		if (TryParseCoordinates(trimmed, out GeoPoint? estimate))
			return estimate;

		// The region comes from the whole text, once. GetWordWindows drops region words from the
		// windows, but the region still filters every search.
		string region = FindRegion(trimmed);
		foreach (string query in GetCandidates(trimmed))
		foreach (string candidate in GetAliasVariants(query, region))
		foreach (Func<Task<GeoPoint?>> lookup in string.IsNullOrWhiteSpace(region)
			? new Func<Task<GeoPoint?>>[]
			{
				() => SearchPhotonAsync(candidate, language, region),
				() => SearchNominatimAsync(candidate, language, region)
			}
			: new Func<Task<GeoPoint?>>[]
			{
				() => SearchNominatimAsync(candidate, language, region),
				() => SearchPhotonAsync(candidate, language, region)
			})
		{
			GeoPoint? result = await SafeInvokeAsync(lookup);
			if (result != null)
				return result;
		}

		// This last try uses the trimmed text without a country filter. It still runs when the
		// text was blank and GetCandidates yielded nothing.
		return await SafeInvokeAsync(() => SearchNominatimAsync(trimmed, language, Constants.ddk()));
	}

	/// <summary>
	/// Turning exceptions into a logged null means one failing request does not end the candidate
	/// loop in LookupLocationAsync.
	/// </summary>
	private static async Task<GeoPoint?> SafeInvokeAsync(Func<Task<GeoPoint?>> provider)
	{
		try
		{
			return await provider();
		}
		catch (Exception ex)
		{
			ConditionsCache.LogError(ex);
			return null;
		}
	}

	/// <summary>
	/// Scores a Photon item. An exact normalized name match adds 100, or containment in either
	/// direction adds 35; two names that both normalize to nothing count as equal. A matching
	/// country code adds 80. The importance value is divided by 100000 and clamped to 0..25, so
	/// 1,500,000 adds 15 and 3,000,000 adds 25. A non-integer importance fails TryGetInt32 and adds
	/// nothing.
	/// </summary>
	private static int ScorePhotonResult(JsonElement element, string place, string countryCode)
	{
		int score = 0;
		string resultName = NormalizeText(GetString(element, Constants.fde(), Constants.ddk()));
		string placeName = NormalizeText(place);
		if (resultName.Equals(placeName, StringComparison.OrdinalIgnoreCase))
			score += 100;
		else if (!string.IsNullOrWhiteSpace(resultName)
		         && (placeName.Contains(resultName, StringComparison.OrdinalIgnoreCase)
		             || resultName.Contains(placeName, StringComparison.OrdinalIgnoreCase)))
			score += 35;

		if (!string.IsNullOrWhiteSpace(countryCode)
		    && GetString(element, Constants.fff(), Constants.ddk()).Equals(countryCode, StringComparison.OrdinalIgnoreCase))
			score += 80;

		if (element.TryGetProperty(Constants.ffg(), out JsonElement importanceElement)
		    && importanceElement.ValueKind == JsonValueKind.Number
		    && importanceElement.TryGetInt32(out int importance))
			score += Math.Min(25, Math.Max(0, importance / 100000));

		return score;
	}

	/// <summary>
	/// Scores a Nominatim item. A place type in the six listed values adds 80. An address name
	/// found inside the normalized query adds 120; this is a plain substring test in one direction,
	/// unlike Photon. A matching country adds 80. Confidence times 20 is rounded to even, so 0.625
	/// gives 12.5 and adds 12.
	/// </summary>
	private static int ScoreNominatimResult(JsonElement result, string place, string countryCode)
	{
		int score = 0;
		string placeType = GetString(result, Constants.ffh(), Constants.ddk());
		if (placeType == Constants.ffi()
		    || placeType == Constants.ffj()
		    || placeType == Constants.ffk()
		    || placeType == Constants.ffl()
		    || placeType == Constants.ffm()
		    || placeType == Constants.ffn())
			score += 80;

		if (result.TryGetProperty(Constants.ffo(), out JsonElement addressElement)
		    && addressElement.ValueKind == JsonValueKind.Object)
		{
			string resultName = NormalizeText(
				FirstNonBlank(
					addressElement,
					Constants.ffi(),
					Constants.ffj(),
					Constants.ffk(),
					Constants.ffl(),
					Constants.ffm(),
					Constants.ffn(),
					Constants.ffp(),
					Constants.ffq()));
			string normalizedPlace = NormalizeText(place);
			if (!string.IsNullOrWhiteSpace(resultName) && normalizedPlace.Contains(resultName, StringComparison.OrdinalIgnoreCase))
				score += 120;

			if (!string.IsNullOrWhiteSpace(countryCode)
			    && FirstNonBlank(addressElement, Constants.fff()).Equals(countryCode, StringComparison.OrdinalIgnoreCase))
				score += 80;
		}

		if (result.TryGetProperty(Constants.ffr(), out JsonElement confidenceElement)
		    && confidenceElement.ValueKind == JsonValueKind.Number
		    && confidenceElement.TryGetDouble(out double confidence))
			score += (int)Math.Round(confidence * 20.0);

		return score;
	}

	/// <summary>
	/// Builds a label from up to three address fields, dropping blanks and case-insensitive
	/// duplicates. With no address object, or with all three fields blank, it uses the top-level
	/// Constants.ffs() property or the fallback. Its key order for place differs from
	/// ScoreNominatimResult, so the label may come from a different key than the one scored.
	/// </summary>
	private static string DescribeNominatimResult(JsonElement result, string fallback)
	{
		if (!result.TryGetProperty(Constants.ffo(), out JsonElement addressElement)
		    || addressElement.ValueKind != JsonValueKind.Object)
			return GetString(result, Constants.ffs(), fallback);

		string place = FirstNonBlank(addressElement,
			Constants.ffi(), Constants.ffj(), Constants.ffn(), Constants.ffk(), Constants.ffl(), Constants.ffm(), Constants.ffp(), Constants.ffq());
		string city = FirstNonBlank(addressElement,
			Constants.fft(), Constants.ffu(), Constants.ffv(), Constants.ffw());
		string street = FirstNonBlank(addressElement, Constants.fff(), Constants.ffx());
		string[] parts = new[] { place, city, street }
			.Where(static value => !string.IsNullOrWhiteSpace(value))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToArray();
		if (parts.Length == 0)
			return GetString(result, Constants.ffs(), fallback);

		return string.Join(Constants.dhv(), parts);
	}

	/// <summary>
	/// Returns the first named property that GetString finds non-blank, or Constants.ddk() when
	/// none is found.
	/// </summary>
	private static string FirstNonBlank(JsonElement item, params string[] names)
	{
		foreach (string name in names)
		{
			string value = GetString(item, name, Constants.ddk());
			if (!string.IsNullOrWhiteSpace(value))
				return value;
		}

		return Constants.ddk();
	}

	/// <summary>
	/// Keeps the order from GetWordWindows but drops case-insensitive repeats. Blank input yields
	/// nothing.
	/// </summary>
	private static IEnumerable<string> GetCandidates(string query)
	{
		query = query.Trim();
		if (string.IsNullOrWhiteSpace(query))
			yield break;

		var yielded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (string candidate in GetWordWindows(query))
		{
			if (yielded.Add(candidate))
				yield return candidate;
		}
	}

	/// <summary>
	/// Yields the full text first, then runs of adjacent tokens, longest first (at most four) and
	/// left to right. With five tokens A to E, that is A–D, B–E, then three runs of three, four of
	/// two, and five single tokens, 14 in all. Runs equal to the full text are skipped because it
	/// was already yielded.
	/// </summary>
	private static IEnumerable<string> GetWordWindows(string place)
	{
		yield return place;

		// Tokens lose edge punctuation and must contain a letter, so a house number drops out. A
		// token is removed as a region only if it alone holds an alias, so an alias made of
		// several separate tokens stays.
		string[] tokens = place
			.Split(' ', StringSplitOptions.RemoveEmptyEntries)
			.Select(static value => value.Trim().Trim(',', ';', '.', '-'))
			.Where(static value => value.Any(char.IsLetter))
			.Where(static value => !IsKnownRegion(value))
			.ToArray();
		int maxTokens = Math.Min(4, tokens.Length);
		for (int count = maxTokens; count >= 1; count--)
		for (int start = 0; start + count <= tokens.Length; start++)
		{
			string candidate = string.Join(Constants.dhv(), tokens.Skip(start).Take(count));
			if (!candidate.Equals(place, StringComparison.OrdinalIgnoreCase))
				yield return candidate;
		}
	}

	/// <summary>
	/// The query itself is always yielded. Only the two regions Constants.ffe() and Constants.fhl()
	/// add variants. The three replacements are substring-based and run in sequence, so each sees
	/// the output of the one before. A variant is yielded only when it changed the text.
	/// </summary>
	private static IEnumerable<string> GetAliasVariants(string query, string region)
	{
		yield return query;
		if (region == Constants.ffe() || region == Constants.fhl())
		{
			string expanded = query
				.Replace(Constants.hap(), Constants.haq(), StringComparison.OrdinalIgnoreCase)
				.Replace(Constants.har(), Constants.has(), StringComparison.OrdinalIgnoreCase)
				.Replace(Constants.hat(), Constants.hau(), StringComparison.OrdinalIgnoreCase);
			if (!expanded.Equals(query, StringComparison.OrdinalIgnoreCase))
				yield return expanded;

			if (RemoveDiacritics(query).Equals(Constants.hav(), StringComparison.OrdinalIgnoreCase))
				yield return Constants.haw();
		}
	}

	private static bool IsKnownRegion(string value)
		=> !string.IsNullOrWhiteSpace(FindRegion(value));

	/// <summary>
	/// Both the text and each key pass through PadNormalized. The key is then wrapped in
	/// Constants.dhv() before the substring test, so a match must sit between separators and not
	/// inside a longer word. A blank result means no region was found.
	/// </summary>
	private static string FindRegion(string value)
	{
		string padded = PadNormalized(value);
		foreach (KeyValuePair<string, string> alias in RegionAliases)
		{
			string canonicalAlias = PadNormalized(alias.Key).Trim();
			if (padded.Contains(Constants.dhv() + canonicalAlias + Constants.dhv(), StringComparison.OrdinalIgnoreCase))
				return alias.Value;
		}

		return Constants.ddk();
	}

	/// <summary>
	/// Strips accents, lowercases invariantly, and turns every non-alphanumeric character into a
	/// break. It then joins the words with Constants.dhv() and wraps the result in it at both ends,
	/// so FindRegion can match whole words.
	/// </summary>
	private static string PadNormalized(string value)
	{
		string normalized = RemoveDiacritics(value).ToLowerInvariant();
		normalized = new string(normalized.Select(static character => char.IsLetterOrDigit(character) ? character : ' ').ToArray());
		return Constants.dhv() + string.Join(Constants.dhv(), normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries)) + Constants.dhv();
	}

	/// <summary>
	/// This is the same cleanup as PadNormalized without the outer wrapping. The scoring methods
	/// use it so that case, accents and punctuation do not change comparisons.
	/// </summary>
	private static string NormalizeText(string value)
	{
		string lowered = RemoveDiacritics(value).ToLowerInvariant();
		string normalized = new string(lowered.Select(static character =>
			char.IsLetterOrDigit(character) ? character : ' ').ToArray());
		return string.Join(Constants.dhv(), normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries));
	}

	/// <summary>
	/// FormD splits é into e plus a combining mark, and the mark is dropped. Letters with no
	/// canonical decomposition, such as ø, pass through unchanged.
	/// </summary>
	private static string RemoveDiacritics(string value)
	{
		string decomposed = value.Normalize(NormalizationForm.FormD);
		var builder = new StringBuilder(decomposed.Length);
		foreach (char character in decomposed)
		{
			if (CharUnicodeInfo.GetUnicodeCategory(character)
			    != UnicodeCategory.NonSpacingMark)
				builder.Append(character);
		}

		return builder.ToString().Normalize(NormalizationForm.FormC);
	}

	/// <summary>
	/// GetProperty throws when a coordinate is missing or not a number. That exception is logged
	/// and gives null, the same as an invalid point. A null here sends ResolveLocationAsync to the
	/// network.
	/// </summary>
	private static GeoPoint? LoadSavedLocation()
	{
		try
		{
			if (!File.Exists(SavedLocationPath))
				return null;

			using JsonDocument document = JsonDocument.Parse(File.ReadAllText(SavedLocationPath));
			JsonElement root = document.RootElement;
			double latitude = root.GetProperty(Constants.ffy()).GetDouble();
			double longitude = root.GetProperty(Constants.ffz()).GetDouble();
			string city = root.TryGetProperty(Constants.ffl(), out JsonElement cityElement)
				? cityElement.ToString()
				: Constants.fga();
			return IsValidCoordinate(latitude, longitude)
				? new GeoPoint(latitude, longitude, city, Constants.fgb())
				: null;
		}
		catch (Exception ex)
		{
			ConditionsCache.LogError(ex);
			return null;
		}
	}

	/// <summary>
	/// Both coordinates must be present. TryGetCoordinate accepts JSON numbers or numeric strings.
	/// The city falls back to Constants.haz().
	/// </summary>
	private static async Task<GeoPoint?> LookupByIpAsync()
	{
		using JsonDocument document = await WebJson.GetJsonAsync(Constants.hay());
		JsonElement root = document.RootElement;
		if (!TryGetCoordinate(root, Constants.ffy(), out double latitude)
		    || !TryGetCoordinate(root, Constants.ffz(), out double longitude))
			return null;

		string city = GetString(root, Constants.ffl(), Constants.haz());
		return IsValidCoordinate(latitude, longitude)
			? new GeoPoint(latitude, longitude, city, Constants.hba())
			: null;
	}

	/// <summary>
	/// Only an explicit JSON false in Constants.hbf() rejects the reply. A missing property lets
	/// the coordinate checks decide.
	/// </summary>
	private static async Task<GeoPoint?> LookupVerifiedAsync()
	{
		using JsonDocument document = await WebJson.GetJsonAsync(Constants.hbe());
		JsonElement root = document.RootElement;
		if (root.TryGetProperty(Constants.hbf(), out JsonElement successElement)
		    && successElement.ValueKind == JsonValueKind.False)
			return null;

		if (!TryGetCoordinate(root, Constants.ffy(), out double latitude)
		    || !TryGetCoordinate(root, Constants.ffz(), out double longitude))
			return null;

		string city = GetString(root, Constants.ffl(), Constants.haz());
		return IsValidCoordinate(latitude, longitude)
			? new GeoPoint(latitude, longitude, city, Constants.hbg())
			: null;
	}

	/// <summary>
	/// The coordinates come from one comma-separated string and must be exactly two parts. For
	/// example, "12.5, 34.25" parses, while "12.5,34.25,0" returns null.
	/// </summary>
	private static async Task<GeoPoint?> LookupByCoordinatesAsync()
	{
		using JsonDocument document = await WebJson.GetJsonAsync(Constants.hbb());
		JsonElement root = document.RootElement;
		string[] parts = GetString(root, Constants.hbc(), Constants.ddk())
			.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		if (parts.Length != 2
		    || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double latitude)
		    || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double longitude))
			return null;

		string city = GetString(root, Constants.ffl(), Constants.haz());
		return IsValidCoordinate(latitude, longitude)
			? new GeoPoint(latitude, longitude, city, Constants.hbd())
			: null;
	}

	private static async Task<GeoPoint?> SearchNominatimAsync(string query, DisplayLanguage language, string countryCode)
	{
		// The default language value selects Constants.fgf(). Any other value selects
		// Constants.fka().
		string url = Constants.hbh() + (language == default ? Constants.fgf() : Constants.fka())
		             + Constants.hbi() + Uri.EscapeDataString(query)
		             + (string.IsNullOrWhiteSpace(countryCode) ? Constants.ddk() : Constants.hbj() + Uri.EscapeDataString(countryCode.ToLowerInvariant()));

		using JsonDocument document = await WebJson.GetJsonAsync(url);
		JsonElement root = document.RootElement;
		if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0)
			return null;

		JsonElement? best = null;
		// Starting at int.MinValue means the first valid item is taken. A later item replaces it
		// only on a strictly higher score, so ties keep the earlier item.
		int bestScore = int.MinValue;

		foreach (JsonElement item in root.EnumerateArray())
		{
			if (!TryGetCoordinate(item, Constants.hbk(), out double latitude)
			    || !TryGetCoordinate(item, Constants.hbl(), out double longitude)
			    || !IsValidCoordinate(latitude, longitude))
				continue;

			int score = ScoreNominatimResult(item, query, countryCode);
			if (score <= bestScore)
				continue;

			best = item;
			bestScore = score;
		}

		if (!best.HasValue)
			return null;

		JsonElement result = best.Value;
		if (!TryGetCoordinate(result, Constants.hbk(), out double bestLatitude)
		    || !TryGetCoordinate(result, Constants.hbl(), out double bestLongitude)
		    || !IsValidCoordinate(bestLatitude, bestLongitude))
			return null;

		return new GeoPoint(bestLatitude, bestLongitude, DescribeNominatimResult(result, query), Constants.fgb());
	}

	/// <summary>
	/// Unlike SearchNominatimAsync, the country code is uppercased here. The results must be a
	/// non-empty array under Constants.hbq(). Because the city falls back to the query, the label
	/// is blank only when the query is blank.
	/// </summary>
	private static async Task<GeoPoint?> SearchPhotonAsync(string query, DisplayLanguage language, string countryCode)
	{
		string url = Constants.hbm() + Uri.EscapeDataString(query)
		             + Constants.hbn() + (language == default ? Constants.fgf() : Constants.fka())
		             + Constants.hbo() + (string.IsNullOrWhiteSpace(countryCode) ? Constants.ddk() : Constants.hbp() + Uri.EscapeDataString(countryCode.ToUpperInvariant()));

		using JsonDocument document = await WebJson.GetJsonAsync(url);
		JsonElement root = document.RootElement;
		if (!root.TryGetProperty(Constants.hbq(), out JsonElement results)
		    || results.ValueKind != JsonValueKind.Array || results.GetArrayLength() == 0)
			return null;

		JsonElement? best = null;
		int bestScore = int.MinValue;
		foreach (JsonElement item in results.EnumerateArray())
		{
			if (!TryGetCoordinate(item, Constants.ffy(), out double latitude)
			    || !TryGetCoordinate(item, Constants.ffz(), out double longitude)
			    || !IsValidCoordinate(latitude, longitude))
				continue;

			int score = ScorePhotonResult(item, query, countryCode);
			if (score <= bestScore)
				continue;

			best = item;
			bestScore = score;
		}

		if (!best.HasValue)
			return null;

		JsonElement result = best.Value;
		if (!TryGetCoordinate(result, Constants.ffy(), out double bestLatitude)
		    || !TryGetCoordinate(result, Constants.ffz(), out double bestLongitude)
		    || !IsValidCoordinate(bestLatitude, bestLongitude))
			return null;

		string city = GetString(result, Constants.fde(), query);
		string place = GetString(result, Constants.hbr(), Constants.ddk());
		string resultCountry = GetString(result, Constants.fff(), Constants.ddk());
		string label = string.Join(Constants.dhv(), new[] { city, place, resultCountry }
			.Where(static value => !string.IsNullOrWhiteSpace(value))
			.Distinct(StringComparer.OrdinalIgnoreCase));

		return new GeoPoint(bestLatitude, bestLongitude,
			string.IsNullOrWhiteSpace(label) ? query : label, Constants.fgb());
	}

	/// <summary>
	/// The ranges are inclusive. A point with both |lat| and |lon| at most 0.0001 is rejected:
	/// (0.00005, 0) fails, while (0, 0.0002) passes. NaN fails every comparison and is rejected.
	/// </summary>
	private static bool IsValidCoordinate(double latitude, double longitude)
		=> latitude >= -90.0
		   && latitude <= 90.0
		   && longitude >= -180.0
		   && longitude <= 180.0
		   && (Math.Abs(latitude) > 0.0001 || Math.Abs(longitude) > 0.0001);

	/// <summary>
	/// Any text whose first two parts, split on comma, semicolon or space, parse as an in-range
	/// pair is taken as coordinates. Further parts are ignored, so "10 20 Main" parses. On false,
	/// estimate holds a placeholder that the caller does not use.
	/// </summary>
	private static bool TryParseCoordinates(string value, out GeoPoint? estimate)
	{
		estimate = new GeoPoint(0.0, 0.0, Constants.ddk(), Constants.fgc());
		string[] parts = value.Split(new[] { ',', ';', ' ' },
			StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		if (parts.Length < 2
		    || !double.TryParse(parts[0].Replace(Constants.dim(), Constants.din()), NumberStyles.Float,
			    CultureInfo.InvariantCulture, out double latitude)
		    || !double.TryParse(parts[1].Replace(Constants.dim(), Constants.din()), NumberStyles.Float,
			    CultureInfo.InvariantCulture, out double longitude)
		    || !IsValidCoordinate(latitude, longitude))
			return false;

		// The label is both values formatted with Constants.fgd() and joined by Constants.dsg().
		estimate = new GeoPoint(latitude, longitude,
			latitude.ToString(Constants.fgd()) + Constants.dsg() + longitude.ToString(Constants.fgd()),
			Constants.fgb());
		return true;
	}

	/// <summary>
	/// ToString lets a JSON number and a numeric string parse alike. value is 0.0 whenever this
	/// returns false.
	/// </summary>
	private static bool TryGetCoordinate(JsonElement item, string name, out double value)
	{
		value = 0.0;
		return item.TryGetProperty(name, out JsonElement element)
		       && double.TryParse(element.ToString().Replace(Constants.dim(), Constants.din()), NumberStyles.Float,
			       CultureInfo.InvariantCulture, out value);
	}

	/// <summary>
	/// A missing or blank property gives the fallback. Non-string values come back as their raw
	/// JSON text, so the number 5 gives "5".
	/// </summary>
	private static string GetString(JsonElement item, string name, string fallback)
		=> item.TryGetProperty(name, out JsonElement element) && !string.IsNullOrWhiteSpace(element.ToString())
			? element.ToString()
			: fallback;
}
