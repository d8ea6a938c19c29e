/*
 * Computes propagation scores and builds the localized text for the window's band-conditions
 * display: a 0–100 score, level labels and codes, a band-report tile, ranked forecast and HF
 * condition rows, a band summary, an overall status and a multiline report. Each localized string
 * comes from StringTable, and most call sites pick one of two lookups by whether `language` equals
 * its type's default. Numbers read from UI text or solar data go through ParseInvariantDouble,
 * which returns NaN for empty or unparseable input, and the scoring and formatting helpers treat
 * NaN as a missing value. BuildBandReport chains ComputeForecast, BuildBandEntries and
 * JoinTopNotes, while BuildReportText builds its text from the first row of GetSummaryRows.
 */
using App.Strings;
using Avalonia.Controls;
using DxSpots;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    /// <summary>
    /// Starts at 8, adds the value parsed from kIndexBlock times 13 (rounded), and adds a step
    /// bonus from matchLabelTwo: 25 at 50 or more, 16 at 30 or more, 9 at 20 or more, else 0. The
    /// result is clamped to 0–100. Example: 4.5 gives 58.5, which Math.Round takes to the even
    /// value 58, so the score is 66; with 35 from the second label it becomes 82. A NaN value skips
    /// its term entirely.
    /// </summary>
    private int ComputeScore()
    {
        // A null Text falls back to the shared fallback lookup string, so both values always pass
        // through the same parser and a non-numeric result becomes NaN.
        var mufValue = ParseInvariantDouble(kIndexBlock.Text ?? StringTable.LookupString123());
        var foesValue = ParseInvariantDouble(matchLabelTwo.Text ?? StringTable.LookupString123());

        var score = 8;

        if (!double.IsNaN(mufValue))
        {
            score += (int)Math.Round(mufValue * 13.0);
        }

        if (!double.IsNaN(foesValue))
        {
            score += foesValue >= 50 ? 25 : foesValue >= 30 ? 16 : foesValue >= 20 ? 9 : 0;
        }

        // The clamp also catches negative parsed values, which can pull the score below zero.
        return Math.Clamp(score, 0, 100);
    }
    /// <summary>
    /// Uses three bands: below 40, 40–69, and 70 or more. GetKpDetailText and GetLevelCode use the
    /// same cut points, so the label, detail text and level code stay aligned for a given score.
    /// </summary>
    private string GetKpLabel(int score)
    {
        string label;
        if (score < 70)
        {
            if (score < 40)
            {
                label = (language == default) ? StringTable.LookupString501() : StringTable.LookupString500();
            }
            else
            {
                label = (language == default) ? StringTable.LookupString503() : StringTable.LookupString502();
            }
        }
        else
        {
            label = (language == default) ? StringTable.LookupString505() : StringTable.LookupString504();
        }
        return label;
    }
    private string GetKpDetailText(int score)
    {
        string text;
        if (score < 70)
        {
            if (score < 40)
            {
                text = (language == default) ? StringTable.LookupString507() : StringTable.LookupString506();
            }
            else
            {
                text = (language == default) ? StringTable.LookupString509() : StringTable.LookupString508();
            }
        }
        else
        {
            text = (language == default) ? StringTable.LookupString511() : StringTable.LookupString510();
        }
        return text;
    }
    /// <summary>
    /// The checks are independent rather than else-if, so a frequency collects every note whose
    /// threshold it reaches, in ascending threshold order. Example: 21.5 collects five notes (7.2
    /// through 21.1), and TakeLast(4) keeps those from 10.1 to 21.1. Below 7.2 or NaN, no
    /// comparison holds and the fallback text is returned.
    /// </summary>
    private string JoinTopNotes(double frequencyMhz)
    {
        List<string> notes = new List<string>();

        if (frequencyMhz >= 7.2)
        {
            notes.Add(StringTable.LookupString42());
        }
        if (frequencyMhz >= 10.1)
        {
            notes.Add(StringTable.LookupString43());
        }
        if (frequencyMhz >= 14.1)
        {
            notes.Add(StringTable.LookupString44());
        }
        if (frequencyMhz >= 18.1)
        {
            notes.Add(StringTable.LookupString45());
        }
        if (frequencyMhz >= 21.1)
        {
            notes.Add(StringTable.LookupString46());
        }
        if (frequencyMhz >= 24.9)
        {
            notes.Add(StringTable.LookupString47());
        }
        // The 27.0 threshold adds LookupString49 before 28.0 adds LookupString48, so the list
        // order follows the thresholds, not the lookup numbers.
        if (frequencyMhz >= 27.0)
        {
            notes.Add(StringTable.LookupString49());
        }
        if (frequencyMhz >= 28.0)
        {
            notes.Add(StringTable.LookupString48());
        }
        if (frequencyMhz >= 50.0)
        {
            notes.Add(StringTable.LookupString50());
        }

        if (notes.Count > 0)
        {
            return string.Join(StringTable.LookupString150(), notes.TakeLast(4));
        }
        // The test here is `!=`, so the first lookup is the one used for a non-default language.
        return (language != default) ? StringTable.LookupString512() : StringTable.LookupString513();
    }
    /// <summary>
    /// Appends LookupString514 unless the value already ends with it, ignoring case, so calling it
    /// twice never doubles the suffix.
    /// </summary>
    private static string EnsureSuffix(string value)
    {
        if (!value.EndsWith(StringTable.LookupString514(), StringComparison.OrdinalIgnoreCase))
        {
            return value + StringTable.LookupString514();
        }
        return value;
    }
    /// <summary>
    /// Only Open and Marginal have their own text; every other BandState value takes the default
    /// branch.
    /// </summary>
    private string GetStateText(BandState state)
    {
        string text;
        switch (state)
        {
            case BandState.Open:
                text = ((language == default) ? StringTable.LookupString516() : StringTable.LookupString515());
                break;
            case BandState.Marginal:
                text = ((language == default) ? StringTable.LookupString518() : StringTable.LookupString517());
                break;
            default:
                text = ((language == default) ? StringTable.LookupString520() : StringTable.LookupString519());
                break;
        }
        return text;
    }
    /// <summary>
    /// Returns the same three codes as GetLevelCode: LookupString140 for Open, LookupString77 for
    /// Marginal, and LookupString152 for everything else. This lets state codes and score-level
    /// codes be compared directly.
    /// </summary>
    private static string GetStateCode(BandState state)
    {
        string code;
        switch (state)
        {
            case BandState.Open:
                code = StringTable.LookupString140();
                break;
            case BandState.Marginal:
                code = StringTable.LookupString77();
                break;
            default:
                code = StringTable.LookupString152();
                break;
        }
        return code;
    }
    private static string GetLevelCode(int score)
    {
        if (score < 70)
        {
            if (score < 40)
            {
                return StringTable.LookupString152();
            }
            return StringTable.LookupString77();
        }
        return StringTable.LookupString140();
    }
    /// <summary>
    /// NaN becomes the fallback string; any other value is formatted with the LookupString127
    /// format and followed by LookupString521.
    /// </summary>
    private static string FormatOptionalValue(double value)
    {
        if (!double.IsNaN(value))
        {
            return value.ToString(StringTable.LookupString127()) + StringTable.LookupString521();
        }
        return StringTable.LookupString123();
    }
    /// <summary>
    /// With a null solar or location, returns a tile filled with the fallback string and no rows,
    /// without computing a forecast.
    /// </summary>
    private TileModel BuildBandReport(SolarData solar, GeoLocation location)
    {
        if (solar == null || location == null)
        {
            return new TileModel(StringTable.LookupString123(), StringTable.LookupString123(), Array.Empty<AdvisoryRow>());
        }

        var forecast = ComputeForecast(solar, location, DateTime.UtcNow);
        var homeRegion = RegionOfPoint(location);
        var entries = BuildBandEntries(solar, location, forecast.FrequencyMhz, homeRegion).ToArray();
        // Prefers the row for the home region; if there is none, it takes the first row, which is
        // the highest-ranked after BuildBandEntries sorts them.
        var entry = entries.FirstOrDefault(q => q.Code == homeRegion) ?? entries.FirstOrDefault();

        string forecastText = FormatOptionalValue(forecast.FrequencyMhz);
        // Extra text is added only when a row exists and is not the home region's, which happens
        // only when the home region has no row. The other region's code and MUF then follow the
        // forecast value. With no rows, the tile shows the forecast value alone.
        string tileText = (entry != null && entry.Code != homeRegion) ? string.Concat(forecastText, StringTable.LookupString522(), entry.Code, StringTable.LookupString150(), FormatOptionalValue(entry.MufMhz)) : forecastText;

        // Notes are based on the chosen row's MUF when a row exists, otherwise on the forecast
        // frequency.
        return new TileModel(tileText, JoinTopNotes(entry?.MufMhz ?? forecast.FrequencyMhz), entries);
    }
    /// <summary>
    /// Fills an EntryContext with the home code, the MUF as Offset, this window and the current UTC
    /// time, then builds one row per region pair and sorts rows by priority, then MUF, both
    /// descending.
    /// </summary>
    private IReadOnlyList<AdvisoryRow> BuildBandEntries(SolarData solar, GeoLocation location, double mufMhz, string homeRegion)
    {
        var context = new EntryContext();
        context.HomeCode = homeRegion;
        context.Offset = mufMhz;
        context.Owner = this;
        context.Time = DateTime.UtcNow;

        // A null selected spot gives a null level; no guard matches it, so the boost is 0.0, as it
        // is for any unlisted level.
        double geoBoost = BuildSelectedSpot()?.Level switch
        {
            var level when level == StringTable.LookupString523() => 5.0,
            var level when level == StringTable.LookupString524() => 3.5,
            var level when level == StringTable.LookupString525() => 1.4,
            _ => 0.0,
        };
        context.Penalty = geoBoost;

        // The six region codes appear in the same order as in BuildHfConditions. The first pair
        // resolves to LookupString241 under either language.
        return (from q in new (string, string)[6]
                {
                    (StringTable.LookupString207(), (language == default) ? StringTable.LookupString241() : StringTable.LookupString241()),
                    (StringTable.LookupString205(), (language == default) ? StringTable.LookupString409() : StringTable.LookupString242()),
                    (StringTable.LookupString206(), (language == default) ? StringTable.LookupString410() : StringTable.LookupString244()),
                    (StringTable.LookupString208(), (language == default) ? StringTable.LookupString247() : StringTable.LookupString246()),
                    (StringTable.LookupString209(), (language == default) ? StringTable.LookupString249() : StringTable.LookupString248()),
                    (StringTable.LookupString210(), (language == default) ? StringTable.LookupString411() : StringTable.LookupString250())
                }
                select context.BuildForecastRow(q) into g
                orderby DelegateCache.Instance.GetPrioritySort(g) descending, DelegateCache.Instance.GetMufMhz(g) descending
                select g).ToArray();
    }
    /// <summary>
    /// Follows the same pattern as BuildBandEntries, but uses a ConditionContext carrying the base
    /// score, band, home code, time and the K value parsed from solar. Each of the six seeded
    /// HfCondition values is passed through AdjustScore, then sorted by raw score, descending.
    /// </summary>
    private IReadOnlyList<HfCondition> BuildHfConditions(string band, int baseScore, SolarData solar, WeatherAlert geo, string homeRegion)
    {
        var context = new ConditionContext();
        context.BaseScore = baseScore;
        context.PrimaryCode = homeRegion;
        context.Band = band;
        context.Time = DateTime.UtcNow;
        context.KIndex = ParseInvariantDouble(solar?.K ?? StringTable.LookupString123());

        // Uses the same three alert levels as the geo boost in BuildBandEntries, but with integer
        // weights 25, 20 and 8. A null alert or an unlisted level gives 0.
        int penalty = geo?.Level switch
        {
            var g when g == StringTable.LookupString523() => 25,
            var g when g == StringTable.LookupString524() => 20,
            var g when g == StringTable.LookupString525() => 8,
            _ => 0
        };
        context.Penalty = penalty;

        // Each seed carries four fixed coefficients and a trailing 0; the adjusted result comes
        // only from AdjustScore with this context.
        return (from q in new HfCondition[6]
                {
                    new HfCondition(StringTable.LookupString207(), StringTable.LookupString241(), 0.45, 0.28, 0.15, 0.18, 0),
                    new HfCondition(StringTable.LookupString205(), (language == default) ? StringTable.LookupString409() : StringTable.LookupString242(), 0.12, 0.24, 0.22, 0.22, 0),
                    new HfCondition(StringTable.LookupString206(), (language == default) ? StringTable.LookupString410() : StringTable.LookupString244(), 0.28, 0.55, 0.14, 0.28, 0),
                    new HfCondition(StringTable.LookupString208(), (language == default) ? StringTable.LookupString247() : StringTable.LookupString246(), 0.48, 0.48, 0.16, 0.25, 0),
                    new HfCondition(StringTable.LookupString209(), (language == default) ? StringTable.LookupString249() : StringTable.LookupString248(), 0.62, 0.28, 0.24, 0.26, 0),
                    new HfCondition(StringTable.LookupString210(), (language == default) ? StringTable.LookupString411() : StringTable.LookupString250(), 0.76, 0.66, 0.14, 0.16, 0)
                }
                select context.AdjustScore(q) into o
                orderby DelegateCache.Instance.GetRawScore(o) descending
                select o).ToArray();
    }
    /// <summary>
    /// Keeps the conditions that filter.IsNotExcluded accepts with the home region as ExcludedCode,
    /// then takes the top three by display score. An empty result gives a no-data sentence that
    /// names only the band.
    /// </summary>
    private string BuildBandSummary(string band, IReadOnlyList<HfCondition> conditions, string homeRegion)
    {
        var filter = new ExcludeScoreCodeFilter();
        filter.ExcludedCode = homeRegion;
        var top = conditions.Where(filter.IsNotExcluded).OrderByDescending(DelegateCache.Instance.GetDisplayScore).Take(3).ToArray();

        if (top.Length == 0)
        {
            return (language != default) ? StringTable.LookupString526() + FormatBandLabel(band) + StringTable.LookupString527() : StringTable.LookupString528() + FormatBandLabel(band) + StringTable.LookupString529();
        }

        // Each of the up to three entries is formatted by FormatRank and joined with
        // LookupString421.
        var ranking = string.Join(StringTable.LookupString421(), top.Select(DelegateCache.Instance.FormatRank));
        return (language != default) ? StringTable.LookupString530() + LocalizeRegionDirect(filter.ExcludedCode) + StringTable.LookupString531() + FormatBandLabel(band) + StringTable.LookupString532() + ranking + StringTable.LookupString533() : StringTable.LookupString534() + LocalizeRegionDirect(filter.ExcludedCode) + StringTable.LookupString535() + FormatBandLabel(band) + StringTable.LookupString536() + ranking + StringTable.LookupString537();
    }
    /// <summary>
    /// The checks run in a fixed order and the first match wins. An alert at level LookupString524
    /// or LookupString523 overrides everything, even missing solar data. After that come null solar
    /// data, then any active target band, low band or alternate band, each checked across all of
    /// solar.Bands.
    /// </summary>
    private string GetOverallStatus(SolarData solar, WeatherAlert alert)
    {
        if (alert != null && (alert.Level == StringTable.LookupString524() || alert.Level == StringTable.LookupString523()))
        {
            return (language != default) ? StringTable.LookupString538() : StringTable.LookupString539();
        }

        if (solar == null)
        {
            return (language != default) ? StringTable.LookupString540() : StringTable.LookupString541();
        }

        if (solar.Bands.Any(DelegateCache.Instance.IsActiveTargetBand))
        {
            return (language != default) ? StringTable.LookupString542() : StringTable.LookupString543();
        }

        if (solar.Bands.Any(DelegateCache.Instance.IsActiveLowBand))
        {
            return (language != default) ? StringTable.LookupString544() : StringTable.LookupString545();
        }

        if (solar.Bands.Any(DelegateCache.Instance.IsActiveAltBand))
        {
            return (language != default) ? StringTable.LookupString546() : StringTable.LookupString547();
        }

        return (language != default) ? StringTable.LookupString548() : StringTable.LookupString549();
    }
    /// <summary>
    /// A score of 45 or more returns first, whatever the band state; for example, a Marginal band
    /// scoring 50 gets the high-score text. Below that, Open splits on secondary and Marginal
    /// splits on primary, and any other state gets the last text.
    /// </summary>
    private string GetBandStatusText(BandCondition band, bool primary, bool secondary, int score)
    {
        if (score >= 45)
        {
            return (language != default) ? StringTable.LookupString550() : StringTable.LookupString551();
        }

        if (band.State == BandState.Open && secondary)
        {
            return (language != default) ? StringTable.LookupString552() : StringTable.LookupString553();
        }

        if (band.State == BandState.Open)
        {
            return (language != default) ? StringTable.LookupString554() : StringTable.LookupString555();
        }

        if (band.State == BandState.Marginal)
        {
            if (!primary)
            {
                return (language != default) ? StringTable.LookupString556() : StringTable.LookupString557();
            }
            return (language != default) ? StringTable.LookupString558() : StringTable.LookupString559();
        }

        return (language != default) ? StringTable.LookupString560() : StringTable.LookupString561();
    }
    /// <summary>
    /// The low-band set holds five band strings. Secondary is tested before primary, so a low band
    /// with both flags set ranks 18.
    /// </summary>
    private static int GetBandRank(string band, bool primary, bool secondary)
    {
        bool isLowBand = band == StringTable.LookupString252() || band == StringTable.LookupString253() || band == StringTable.LookupString254() || band == StringTable.LookupString255() || band == StringTable.LookupString256();

        if (secondary && isLowBand)
        {
            return 18;
        }

        if (primary && isLowBand)
        {
            return 16;
        }

        if (!primary && (band == StringTable.LookupString352() || band == StringTable.LookupString360() || band == StringTable.LookupString358() || band == StringTable.LookupString359() || band == StringTable.LookupString367() || band == StringTable.LookupString50() || band == StringTable.LookupString49()))
        {
            return 14;
        }

        // This branch is reached for these three bands only when primary is also true, because a
        // non-primary band in this set already returned 14 above.
        if (secondary && (band == StringTable.LookupString352() || band == StringTable.LookupString358() || band == StringTable.LookupString359()))
        {
            return 10;
        }

        return 0;
    }
    /// <summary>
    /// Only the first four low bands depend on the primary or secondary flags; the rest have fixed
    /// offsets, and unknown bands get 0.
    /// </summary>
    private static int GetBandCodeOffset(string band, bool primary, bool secondary)
    {
        return band switch
        {
            var b when b == StringTable.LookupString252() => (primary || secondary) ? 4 : -10,
            var b when b == StringTable.LookupString253() => (primary || secondary) ? 8 : -8,
            var b when b == StringTable.LookupString254() => (primary || secondary) ? 6 : -6,
            var b when b == StringTable.LookupString255() => (primary || secondary) ? 12 : 2,
            var b when b == StringTable.LookupString256() => 10,
            var b when b == StringTable.LookupString352() => 14,
            var b when b == StringTable.LookupString358() => 12,
            var b when b == StringTable.LookupString359() => 10,
            var b when b == StringTable.LookupString367() => 8,
            var b when b == StringTable.LookupString49() => 4,
            var b when b == StringTable.LookupString360() => 9,
            var b when b == StringTable.LookupString50() => 2,
            _ => 0
        };
    }
    /// <summary>
    /// Gives the same twelve bands, in the same order as GetBandCodeOffset, the numbers 1–12.
    /// Unknown bands get 99, which is larger than any listed number.
    /// </summary>
    private static int GetBandNumber(string band)
    {
        return band switch
        {
            var b when b == StringTable.LookupString252() => 1,
            var b when b == StringTable.LookupString253() => 2,
            var b when b == StringTable.LookupString254() => 3,
            var b when b == StringTable.LookupString255() => 4,
            var b when b == StringTable.LookupString256() => 5,
            var b when b == StringTable.LookupString352() => 6,
            var b when b == StringTable.LookupString358() => 7,
            var b when b == StringTable.LookupString359() => 8,
            var b when b == StringTable.LookupString367() => 9,
            var b when b == StringTable.LookupString49() => 10,
            var b when b == StringTable.LookupString360() => 11,
            var b when b == StringTable.LookupString50() => 12,
            _ => 99
        };
    }
    /// <summary>
    /// Works like EnsureSuffix, but NormalizeSuffix runs first, so the suffix check applies to the
    /// normalized text.
    /// </summary>
    private static string FormatBandLabel(string band)
    {
        var normalized = NormalizeSuffix(band);
        if (!normalized.EndsWith(StringTable.LookupString514(), StringComparison.OrdinalIgnoreCase))
        {
            return normalized + StringTable.LookupString514();
        }
        return normalized;
    }
    private static double ParseInvariantDouble(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return double.NaN;
        }

        // Only characters accepted by IsNumericChar are kept, and any comma left is turned into a
        // dot before an invariant-culture parse. So "12,5" parses as 12.5 if its comma survives,
        // and a kept thousands comma is read as a decimal point.
        var cleaned = new string(text.Where(DelegateCache.Instance.IsNumericChar).ToArray()).Replace(',', '.');
        if (!double.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            return double.NaN;
        }
        return value;
    }
    /// <summary>
    /// Returns the headline, score, rating, verdict and full report text, all built from the first
    /// summary row.
    /// </summary>
    private (string, int, string, string, string) BuildReportText(SolarData solar, WeatherAlert alert)
    {
        var now = DateTime.UtcNow;
        // With no summary rows, FirstOrDefault gives the default tuple, whose score of 0 leads to
        // the early return below.
        var best = GetSummaryRows(solar, alert, now).ToArray().FirstOrDefault();

        if (best.Item1 == StringTable.LookupString123() || best.Item2 <= 0)
        {
            var waitNote = (language == default) ? StringTable.LookupString563() : StringTable.LookupString562();
            // The early return gives score 0, the fallback rating, the same low label as
            // GetKpLabel below 40, and the waiting note in place of the report.
            return ((language == default) ? StringTable.LookupString565() : StringTable.LookupString564(), 0, StringTable.LookupString123(), (language == default) ? StringTable.LookupString501() : StringTable.LookupString500(), waitNote);
        }

        var score = best.Item2;
        string headline;
        // The headline cuts at 72 and 48, quality and rating at 70 and 45, and verdict at 75 and
        // 50. Example: 72 gives the top headline, quality and rating but only the middle verdict,
        // while 60 gives the middle value of all four.
        if (score >= 72)
        {
            headline = ((language == default) ? StringTable.LookupString571() : StringTable.LookupString570()) + best.Item1 + StringTable.LookupString514();
        }
        else if (score >= 48)
        {
            headline = ((language == default) ? StringTable.LookupString569() : StringTable.LookupString568()) + best.Item1 + StringTable.LookupString514();
        }
        else
        {
            headline = ((language == default) ? StringTable.LookupString567() : StringTable.LookupString566()) + best.Item1 + StringTable.LookupString514();
        }

        var band = best.Item1;
        string mode;
        if (band == StringTable.LookupString360() || band == StringTable.LookupString367() || band == StringTable.LookupString359())
        {
            mode = StringTable.LookupString572();
        }
        else if (band == StringTable.LookupString352() || band == StringTable.LookupString358())
        {
            mode = StringTable.LookupString573();
        }
        else if (band == StringTable.LookupString252() || band == StringTable.LookupString253() || band == StringTable.LookupString254() || band == StringTable.LookupString255() || band == StringTable.LookupString256())
        {
            mode = StringTable.LookupString575();
        }
        else
        {
            mode = StringTable.LookupString574();
        }

        var quality = score >= 70 ? StringTable.LookupString578() : score >= 45 ? StringTable.LookupString577() : StringTable.LookupString576();

        // A severe alert replaces the headline and mode and sets quality to its lowest value, but
        // rating and verdict stay based on the score.
        if (alert != null && (alert.Level == StringTable.LookupString524() || alert.Level == StringTable.LookupString523()))
        {
            headline = (language == default) ? StringTable.LookupString580() : StringTable.LookupString579();
            mode = (language == default) ? StringTable.LookupString582() : StringTable.LookupString581();
            quality = StringTable.LookupString576();
        }

        var rating = score >= 70 ? StringTable.LookupString585() : score >= 45 ? StringTable.LookupString584() : StringTable.LookupString583();
        var verdict = score >= 75
            ? ((language == default) ? StringTable.LookupString587() : StringTable.LookupString586())
            : score >= 50
                ? ((language == default) ? StringTable.LookupString518() : StringTable.LookupString160())
                : ((language == default) ? StringTable.LookupString501() : StringTable.LookupString500());

        // The report is built as a header, identity, UTC time formatted with LookupString379, then
        // headline, band/quality/mode, score/rating/verdict, a solar line, and a closing line.
        // Missing solar or alert fields show the fallback string.
        var sb = new StringBuilder();
        sb.AppendLine(StringTable.LookupString588());
        sb.AppendLine(StringTable.LookupString589() + IdentityStore.LoadIdentityOrDefault());
        sb.AppendLine(StringTable.LookupString590() + now.ToString(StringTable.LookupString379()));
        sb.AppendLine();
        sb.AppendLine(((language == default) ? StringTable.LookupString591() : StringTable.LookupString591()) + StringTable.LookupString592() + headline);
        sb.AppendLine(((language == default) ? StringTable.LookupString594() : StringTable.LookupString593()) + StringTable.LookupString592() + best.Item1 + StringTable.LookupString595() + quality + StringTable.LookupString112() + ((language == default) ? StringTable.LookupString597() : StringTable.LookupString596()) + StringTable.LookupString592() + mode);
        sb.AppendLine(((language == default) ? StringTable.LookupString599() : StringTable.LookupString598()) + StringTable.LookupString592() + score + StringTable.LookupString600() + ((language == default) ? StringTable.LookupString602() : StringTable.LookupString601()) + StringTable.LookupString592() + rating + StringTable.LookupString112() + ((language == default) ? StringTable.LookupString604() : StringTable.LookupString603()) + StringTable.LookupString592() + verdict);
        sb.AppendLine();
        sb.AppendLine(((language == default) ? StringTable.LookupString606() : StringTable.LookupString605()) + StringTable.LookupString592() + best.Item4 + StringTable.LookupString607() + (solar?.HfSummary ?? StringTable.LookupString123()) + StringTable.LookupString608() + (solar?.Sfi ?? StringTable.LookupString123()) + StringTable.LookupString609() + (solar?.K ?? StringTable.LookupString123()) + StringTable.LookupString421() + ((language == default) ? StringTable.LookupString611() : StringTable.LookupString610()) + StringTable.LookupString150() + (alert?.Level ?? StringTable.LookupString123()) + StringTable.LookupString168());
        sb.AppendLine();
        sb.AppendLine((language == default) ? StringTable.LookupString613() : StringTable.LookupString612());

        return (headline, score, rating, verdict, sb.ToString());
    }
}
