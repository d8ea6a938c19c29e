/*
 * Immutable data shapes: records for space-weather and weather-alert status and for a geographic
 * point whose source defaults to "auto", plus a spot class that clamps its score and derives a
 * dedup key, display frequency and priority label.
 */
namespace App.Awards;

internal sealed record SpaceWeatherStatus(
    string Summary,
    string Color,
    string SfiState,
    string SnState,
    string AState,
    string KState,
    string XrayState);

internal sealed record WeatherAlert(
    string Level,
    string Color,
    string Summary,
    string Horizon,
    string Details,
    string WeatherLine,
    string Place);

internal sealed record GeoPoint(
    double Latitude,
    double Longitude,
    string City,
    string Source = "auto");

internal sealed class DxSpot
{
    public DxSpot(string callsign, string entity, string band, double frequencyKhz, string mode, DateTime utc, string source, string spotter, string spotterRegion, string comment, int score, string reason)
    {
        Callsign = callsign;
        Entity = entity;
        Band = band;
        FrequencyKhz = frequencyKhz;
        Mode = mode;
        Utc = utc;
        Source = source;
        Spotter = spotter;
        SpotterRegion = spotterRegion;
        Comment = comment;
        // Out-of-range scores are clamped, so 130 becomes 100 and -5 becomes 0, keeping
        // PriorityLabel within its bands.
        Score = Math.Clamp(score, 0, 100);
        Reason = reason;
    }

    public string Callsign { get; }
    public string Entity { get; }
    public string Band { get; }
    public double FrequencyKhz { get; }
    public string Mode { get; }
    public DateTime Utc { get; }
    public string Source { get; }
    public string Spotter { get; }
    public string SpotterRegion { get; }
    public string Comment { get; }
    public int Score { get; }
    public string Reason { get; }
    /// <summary>
    /// Spots of the same entity and band share a key whatever their case, frequency, mode or
    /// spotter.
    /// </summary>
    public string DedupKey => $"{Entity}|{Band}".ToUpperInvariant();
    /// <summary>
    /// Below 1000 kHz shows "--"; 14025 kHz gives "14.025 MHz" with the current culture's decimal
    /// separator.
    /// </summary>
    public string FrequencyText => FrequencyKhz >= 1000 ? $"{FrequencyKhz / 1000.0:0.000} MHz" : "--";

    /// <summary>
    /// Arms are tried top-down, so 90 yields "Excellent"; 51 or less falls to "Skip / monitor".
    /// </summary>
    public string PriorityLabel => Score switch
    {
        >= 92 => "Must work",
        >= 82 => "Excellent",
        >= 68 => "Worth it",
        >= 52 => "Maybe",
        _ => "Skip / monitor"
    };
}
