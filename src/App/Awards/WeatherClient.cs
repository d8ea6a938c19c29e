/*
 * Resolves the station location, requests a forecast and turns its current values plus the first
 * eight hourly entries into thunderstorm and heavy-rain flags, peak gust, precipitation and
 * instability. These are scored from 0 to 100 and formatted into a WeatherAlert. If anything in
 * the forecast path throws, the error is logged and a second request for the current observation
 * is scored with a smaller rule set. In both paths a score of 30 or more gives an active alert.
 * The helpers read JSON leniently, turning missing or unreadable values into 0, NaN or a fallback
 * string instead of throwing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace App.Awards;

/// <summary>
/// Local weather check for the station location: thunderstorm, heavy rain and wind risk.
/// </summary>
internal static class WeatherClient
{
    /// <summary>
    /// Resolves the station location and builds an alert from the forecast.
    /// When the forecast cannot be read, the current observation is used instead.
    /// </summary>
    public static async Task<WeatherAlert> GetWeatherAsync(UnitSystem units)
    {
        // Location resolution sits outside the try block, so a failure here reaches the caller and
        // no fallback request is made.
        GeoPoint location = await LocationResolver.ResolveLocationAsync();
        try
        {
            return await GetForecastAlertAsync(location.Latitude, location.Longitude, location.City, units);
        }
        catch (Exception ex)
        {
            // Any exception from the forecast path lands here, including network or JSON errors
            // and the KeyNotFoundException that GetProperty throws for a missing key. An exception
            // from the fallback request itself is not caught.
            ConditionsCache.LogError(ex);
            return await GetCurrentAlertAsync(location.Latitude, location.Longitude, location.City, units);
        }
    }

    /// <summary>
    /// Builds the alert from the forecast response. Steps 1 and 2 gather the inputs, step 3 scores
    /// them and step 4 picks texts by score and unit system.
    /// </summary>
    private static async Task<WeatherAlert> GetForecastAlertAsync(
        double latitude, double longitude, string city, UnitSystem units)
    {
        // ── 1. Forecast — current values ──────────────────────────────────────
        using JsonDocument doc = await WebJson.GetJsonAsync(
            Constants.ForecastUrl() + latitude.ToString(Constants.CoordinateFormat(), CultureInfo.InvariantCulture) +
            Constants.ForecastUrlLongitude() + longitude.ToString(Constants.CoordinateFormat(), CultureInfo.InvariantCulture) +
            Constants.ForecastUrlEnd());

        // GetProperty throws when the current block is absent, which sends control to the
        // current-observation fallback.
        JsonElement current = doc.RootElement.GetProperty(Constants.ForecastCurrentKey());
        // A missing weather code reads as 0, which matches neither the thunderstorm codes nor the
        // rain codes.
        int    weatherCode   = GetInt(current, Constants.WeatherCodeKey());
        double temperature   = GetDoubleOrNaN(current, Constants.ForecastTemperatureKey());
        double humidity      = GetDoubleOrNaN(current, Constants.ForecastHumidityKey());
        // Wind, gust and precipitation fall back to 0, while temperature, humidity and direction
        // fall back to NaN so the texts can show a placeholder instead of a misleading zero.
        double windKmh       = GetDecimal(current, Constants.ForecastWindKey());
        // Flooring the gust at the sustained wind keeps a missing gust, read as 0, from lowering
        // the peak wind used for scoring.
        double gustKmh       = Math.Max(windKmh, GetDecimal(current, Constants.ForecastGustKey()));
        double precip        = GetDecimal(current, Constants.ForecastPrecipitationKey());
        double direction     = GetDoubleOrNaN(current, Constants.ForecastDirectionKey());
        // NaN means the direction was missing or could not be parsed.
        string directionText = double.IsNaN(direction) ? Constants.NoDirection() : CompassPoint(direction);

        bool thunderstorm = weatherCode is 95 or 96 or 99;
        // The pattern binds before ||, so either a code of 65, 67 or 80 to 82, or at least 3 of
        // current precipitation, sets the flag.
        bool heavyRain    = weatherCode is 65 or 67 or (>= 80 and <= 82) || precip >= 3;

        // ── 2. Next hours ─────────────────────────────────────────────────────
        double instability = 0;
        // Without an hourly block, instability stays 0 and the flags and values come only from the
        // current block.
        if (doc.RootElement.TryGetProperty(Constants.ForecastHourlyKey(), out JsonElement hourly))
        {
            // Each hourly value only raises the current figure and never lowers it. Only the first
            // eight entries of each array are read.
            gustKmh      = Math.Max(gustKmh, Max(hourly, Constants.ForecastGustKey(), 8));
            precip       = Math.Max(precip, Max(hourly, Constants.ForecastPrecipitationKey(), 8));
            instability  = Max(hourly, Constants.ForecastInstabilityKey(), 8);
            thunderstorm = thunderstorm || AnyContains(hourly, code => code is 95 or 96 or 99, 8);
            heavyRain    = heavyRain || AnyContains(hourly, code => code is 65 or 67 or (>= 80 and <= 82), 8);
        }

        // ── 3. Risk score ─────────────────────────────────────────────────────
        int score = (thunderstorm ? 55 : 0)
                  + (heavyRain ? 18 : 0)
                  + (precip >= 5 ? 12 : precip >= 3 ? 8 : 0)
                  + (gustKmh >= 75 ? 20 : gustKmh >= 55 ? 10 : 0)
                  + (instability >= 1200 ? 12 : instability >= 600 ? 6 : 0);
        // Example: a thunderstorm (55) with heavy rain (18), 5 of precipitation (12), 80 km/h
        // gusts (20) and instability 1300 (12) sums to 117 and is capped at 100. Heavy rain with
        // 3.5 of precipitation and 60 km/h gusts gives 18 + 8 + 10 = 36, a moderate alert.
        score = Math.Min(100, score);

        // ── 4. Texts ──────────────────────────────────────────────────────────
        string place = FormatLocation(city);
        // Every value other than Metric takes the imperial wording. The summary shows the
        // sustained wind, not the gust.
        string summary = units != UnitSystem.Metric
            ? Constants.SummaryImperialStart() + place + Constants.SummaryTemperature() +
              FormatTemperature(temperature) + Constants.SummaryHumidity() + FormatPercent(humidity) +
              Constants.SummaryWindImperial() + directionText + Constants.Separator() + UnitStore.FormatDistance(windKmh)
            : Constants.SummaryStart() + place + Constants.SummaryTemperature() +
              FormatTemperature(temperature) + Constants.SummaryHumidity() + FormatPercent(humidity) +
              Constants.SummaryWind() + directionText + Constants.Separator() + UnitStore.FormatDistance(windKmh);

        // Both gust and wind are passed, and BuildDetail reports the larger of the two.
        string detail = BuildDetail(score, thunderstorm, heavyRain, gustKmh, windKmh, precip, instability, units);

        // A thunderstorm alone scores 55, so it always produces the severe subtitle. Scores from
        // 30 to 54 give the moderate one.
        if (score >= 30)
        {
            string subtitle = score >= 55
                ? (units == UnitSystem.Metric ? Constants.SevereSubtitle() : Constants.SevereSubtitleImperial())
                : (units == UnitSystem.Metric ? Constants.ModerateSubtitle() : Constants.ModerateSubtitleImperial());
            return new WeatherAlert(
                Constants.AlertActive(), Constants.AlertActiveAccent(),
                units == UnitSystem.Metric ? Constants.ForecastWarningTitle() : Constants.ForecastWarningTitleImperial(),
                subtitle, detail, summary, place);
        }

        return new WeatherAlert(
            Constants.AlertClear(), Constants.AlertClearAccent(),
            units == UnitSystem.Metric ? Constants.ForecastClearTitle() : Constants.ForecastClearTitleImperial(),
            units == UnitSystem.Metric ? Constants.ForecastClearSubtitle() : Constants.ForecastClearSubtitleImperial(),
            detail, summary, place);
    }

    /// <summary>
    /// Fallback path against a differently shaped response. Wind comes in m/s and there is no
    /// instability figure. Only the next-hour block supplies precipitation and the condition
    /// symbol.
    /// </summary>
    private static async Task<WeatherAlert> GetCurrentAlertAsync(
        double latitude, double longitude, string city, UnitSystem units)
    {
        // ── 1. Current observation ────────────────────────────────────────────
        using JsonDocument doc = await WebJson.GetJsonAsync(
            Constants.CurrentUrl() + latitude.ToString(Constants.CoordinateFormat(), CultureInfo.InvariantCulture) +
            Constants.CurrentUrlLongitude() + longitude.ToString(Constants.CoordinateFormat(), CultureInfo.InvariantCulture));

        // Only the first element of the series is read. A missing key or an empty series throws,
        // and that exception reaches the caller of GetWeatherAsync.
        JsonElement data = doc.RootElement
            .GetProperty(Constants.CurrentRootKey())
            .GetProperty(Constants.CurrentSeriesKey())[0]
            .GetProperty(Constants.CurrentDataKey());
        JsonElement details = data
            .GetProperty(Constants.CurrentInstantKey())
            .GetProperty(Constants.CurrentDetailsKey());

        double temperature   = GetDoubleOrNaN(details, Constants.CurrentTemperatureKey());
        double humidity      = GetDoubleOrNaN(details, Constants.CurrentHumidityKey());
        // Example: 20 m/s becomes 72 km/h, which scores 10 because it falls between 55 and 75.
        double windKmh       = GetDecimal(details, Constants.CurrentWindKey()) * 3.6;  // m/s → km/h
        double direction     = GetDoubleOrNaN(details, Constants.CurrentDirectionKey());
        string directionText = double.IsNaN(direction) ? Constants.NoDirection() : CompassPoint(direction);

        // ── 2. Next hour ──────────────────────────────────────────────────────
        double precip = 0;
        string symbol = Constants.EmptySymbol();
        // Without a next-hour block, precipitation stays 0 and the symbol keeps its fallback, so
        // only wind can add to the score.
        if (data.TryGetProperty(Constants.NextHourKey(), out JsonElement nextHour))
        {
            if (nextHour.TryGetProperty(Constants.CurrentDetailsKey(), out JsonElement nextDetails))
                precip = GetDecimal(nextDetails, Constants.NextHourPrecipitationKey());
            if (nextHour.TryGetProperty(Constants.NextHourSummaryKey(), out JsonElement nextSummary))
                symbol = GetString(nextSummary, Constants.SymbolKey(), Constants.EmptySymbol());
        }

        // Thunderstorm and rain are detected by a case-insensitive substring match on the symbol,
        // not by numeric codes.
        bool thunderstorm = symbol.Contains(Constants.ThunderSymbol(), StringComparison.OrdinalIgnoreCase);
        bool heavyRain    = symbol.Contains(Constants.RainSymbol(), StringComparison.OrdinalIgnoreCase) || precip >= 3;

        // ── 3. Risk score ─────────────────────────────────────────────────────
        int score = Math.Min(100,
            (thunderstorm ? 55 : 0) + (heavyRain ? 18 : 0) + (windKmh >= 75 ? 20 : windKmh >= 55 ? 10 : 0));

        // ── 4. Texts ──────────────────────────────────────────────────────────
        string place = FormatLocation(city);
        string summary = units != UnitSystem.Metric
            ? Constants.SummaryImperialStart() + place + Constants.SummaryTemperature() +
              FormatTemperature(temperature) + Constants.SummaryHumidity() + FormatPercent(humidity) +
              Constants.SummaryWindImperial() + directionText + Constants.Separator() + UnitStore.FormatDistance(windKmh)
            : Constants.SummaryStart() + place + Constants.SummaryTemperature() +
              FormatTemperature(temperature) + Constants.SummaryHumidity() + FormatPercent(humidity) +
              Constants.SummaryWind() + directionText + Constants.Separator() + UnitStore.FormatDistance(windKmh);

        // The sustained wind is passed as both gust and wind, and instability is passed as 0, so a
        // moderate detail text shows an instability of 0. A source note is appended to the detail.
        string detail = BuildDetail(score, thunderstorm, heavyRain, windKmh, windKmh, precip, 0, units) +
                        (units == UnitSystem.Metric ? Constants.CurrentSourceNote() : Constants.CurrentSourceNoteImperial());

        // Both outcomes share the same subtitle and differ only in state, accent and title.
        return score >= 30
            ? new WeatherAlert(
                Constants.AlertActive(), Constants.AlertActiveAccent(),
                units == UnitSystem.Metric ? Constants.CurrentWarningTitle() : Constants.CurrentWarningTitleImperial(),
                units == UnitSystem.Metric ? Constants.CurrentSubtitle() : Constants.CurrentSubtitleImperial(),
                detail, summary, place)
            : new WeatherAlert(
                Constants.AlertClear(), Constants.AlertClearAccent(),
                units == UnitSystem.Metric ? Constants.CurrentClearTitle() : Constants.CurrentClearTitleImperial(),
                units == UnitSystem.Metric ? Constants.CurrentSubtitle() : Constants.CurrentSubtitleImperial(),
                detail, summary, place);
    }

    // =========================================================================
    // Helpers
    // =========================================================================

    private static string BuildDetail(
        int score, bool thunderstorm, bool heavyRain,
        double gustKmh, double windKmh, double precip, double instability, UnitSystem units)
    {
        // The detail text always quotes the higher of gust and sustained wind.
        double peakWind = Math.Max(gustKmh, windKmh);

        // The severe text is chosen for a thunderstorm or for a score of 55 or more without one.
        // In the forecast path, for example, 18 + 12 + 20 + 12 = 62 reaches it through rain, wind
        // and instability alone.
        if (thunderstorm || score >= 55)
        {
            if (units != UnitSystem.Metric)
                return Constants.SevereDetailImperial() + UnitStore.FormatDistance(peakWind) +
                       Constants.SevereDetailRainImperial() + precip.ToString(Constants.RainFormat()) +
                       Constants.DetailEnd();
            return Constants.SevereDetail() + UnitStore.FormatDistance(peakWind) +
                   Constants.SevereDetailRain() + precip.ToString(Constants.RainFormat()) +
                   Constants.DetailEnd();
        }

        // Moderate texts vary only by the heavy-rain flag and include the instability figure as a
        // whole number.
        if (score >= 30)
        {
            if (units != UnitSystem.Metric)
                return (heavyRain ? Constants.ModerateRainDetailImperial() : Constants.ModerateDetailImperial()) +
                       Constants.ModerateWindImperial() + UnitStore.FormatDistance(peakWind) +
                       Constants.ModerateInstability() + instability.ToString(Constants.WholeNumberFormat());
            return (heavyRain ? Constants.ModerateRainDetail() : Constants.ModerateDetail()) +
                   Constants.ModerateWind() + UnitStore.FormatDistance(peakWind) +
                   Constants.ModerateInstability() + instability.ToString(Constants.WholeNumberFormat());
        }

        // Below 30, only the peak wind is reported.
        if (units != UnitSystem.Metric)
            return Constants.CalmDetailImperial() + UnitStore.FormatDistance(peakWind);
        return Constants.CalmDetail() + UnitStore.FormatDistance(peakWind);
    }

    private static string FormatTemperature(double temperature) =>
        UnitStore.FormatTemperature(temperature);

    /// <summary>
    /// NaN, from a missing or unparseable humidity, shows a placeholder instead of a number.
    /// </summary>
    private static string FormatPercent(double value) =>
        double.IsNaN(value)
            ? Constants.NoPercent()
            : value.ToString(Constants.WholeNumberFormat()) + Constants.PercentSuffix();

    /// <summary>Maps a wind direction in degrees to one of eight compass points.</summary>
    private static string CompassPoint(double degrees) =>
        new[]
        {
            Constants.North(), Constants.NorthEast(), Constants.East(), Constants.SouthEast(),
            Constants.South(), Constants.SouthWest(), Constants.West(), Constants.NorthWest()
        }[(int)Math.Floor((degrees + 22.5) / 45) % 8];

    /// <summary>
    /// Returns the fallback when the key is missing, the value is JSON null, or its text is empty
    /// or whitespace.
    /// </summary>
    private static string GetString(JsonElement el, string key, string fallback = "") =>
        el.TryGetProperty(key, out var value) && value.ValueKind != JsonValueKind.Null &&
        !string.IsNullOrWhiteSpace(value.ToString()) ? value.ToString() : fallback;

    private static int ParseInt(JsonElement value)
    {
        // A JSON number that fits in Int32 is returned directly. Other values are parsed from
        // their text as an invariant integer, so a number written as 95.0 fails both checks and
        // becomes 0.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)) return number;
        return int.TryParse(value.ToString(), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out var result)
            ? result
            : 0;
    }

    /// <summary>
    /// A missing key yields 0, the same as an unparseable value.
    /// </summary>
    private static int GetInt(JsonElement el, string key) =>
        el.TryGetProperty(key, out var value) ? ParseInt(value) : 0;

    private static double ParseDoubleLoose(JsonElement value)
    {
        // JSON numbers are read directly. Strings are parsed after Constants.DecimalComma() is
        // replaced with Constants.DecimalPoint(), and anything unparseable counts as 0.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number))
            return number;
        return double.TryParse(value.ToString().Replace(Constants.DecimalComma(), Constants.DecimalPoint()),
                               NumberStyles.Float,
                               CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;
    }

    /// <summary>
    /// A missing key and an unreadable value both give 0, so callers cannot tell them apart from a
    /// real zero.
    /// </summary>
    private static double GetDecimal(JsonElement el, string key) =>
        el.TryGetProperty(key, out var value) ? ParseDoubleLoose(value) : 0;

    /// <summary>
    /// Unlike GetDecimal, this always parses the element's text, even for numbers. A missing, null
    /// or unparseable value gives NaN.
    /// </summary>
    private static double GetDoubleOrNaN(JsonElement el, string key) =>
        el.TryGetProperty(key, out var value) &&
        double.TryParse(value.ToString().Replace(Constants.DecimalComma(), Constants.DecimalPoint()),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var parsed)
        ? parsed
        : double.NaN;

    /// <summary>
    /// Returns the max value of an hourly array within the first <paramref name="hours"/> elements.
    /// Returns 0 when the array is missing or empty.
    /// </summary>
    private static double Max(JsonElement el, string key, int hours)
    {
        if (!el.TryGetProperty(key, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return 0;
        // DefaultIfEmpty(0) turns an empty array into 0 instead of letting Max throw. Non-numeric
        // entries count as 0, so they can raise an all-negative series to 0.
        return arr.EnumerateArray().Take(hours).Select(ParseDoubleLoose).DefaultIfEmpty(0).Max();
    }

    /// <summary>Returns true when any hourly weather code within the first hours matches the predicate.</summary>
    private static bool AnyContains(JsonElement el, Func<int, bool> predicate, int hours)
    {
        // The array is always the weather-code array, whatever predicate is passed. Entries that
        // are not integers become 0 before the predicate sees them.
        if (!el.TryGetProperty(Constants.WeatherCodeKey(), out var arr) || arr.ValueKind != JsonValueKind.Array)
            return false;
        return arr.EnumerateArray().Take(hours)
                   .Select(ParseInt)
                   .Any(predicate);
    }

    private static string FormatLocation(string city)
    {
        // Null, empty or whitespace names get the empty-location text.
        if (string.IsNullOrWhiteSpace(city)) return Constants.EmptyLocation();
        var words = city.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Names with more than two words are cut to the first two, joined by
        // Constants.Separator(). For example, "New York City" keeps "New" and "York". Shorter
        // names are returned unchanged, including any repeated spaces.
        return words.Length > 2 ? string.Join(Constants.Separator(), words.Take(2)) : city;
    }
}
