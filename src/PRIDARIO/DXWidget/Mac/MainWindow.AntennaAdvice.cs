/*
 * Builds the ranked cards and text summaries for the main window's band, spot and antenna advice.
 * Each list comes from a shared source (summary rows, labelled blocks or spots), is filtered
 * through DelegateCache predicates, capped at a fixed count, and replaced by a single placeholder
 * row when nothing remains. BuildResult scores one antenna setup on one band: GetBandFrequency
 * gives a frequency, height is converted to wavelengths, and GetGainFactor, the power bonus,
 * GetAdvice, GetSiteNote and GetModeName turn that into a 0–100 score plus texts. Each user-facing
 * string is picked by the current language, French or default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DxSpots;
using static App.Strings.StringTable;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow
{
    /// <summary>
    /// Expands up to seven filtered summary rows into band candidates through CandidateBuilder and
    /// its rules. Each rule pairs a label and band list with a localized note and a weight. Because
    /// LINQ is lazy, the final Take(8) stops BuildCandidates once eight candidates exist, so later
    /// bands may never be expanded.
    /// </summary>
    private IReadOnlyList<BandCard> GetUpcomingBands()
    {
        var builder = new CandidateBuilder { owner = this };
        var solar = BuildCurrentInfo();
        var coordinates = BuildSelectedSpot();
        var bands = GetSummaryRows(solar, coordinates, DateTime.UtcNow).Where(DelegateCache.Instance.GetBandText).ToArray();
        // A placeholder band with score 35 keeps the candidate list from being empty when every
        // summary row is filtered out.
        if (bands.Length == 0)
        {
            bands = new[] { (LookupString352(), 35, language == DisplayLanguage.French ? LookupString354() : LookupString353(), language == DisplayLanguage.French ? LookupString356() : LookupString355()) };
        }

        // Rules are assigned after the builder is created but before the query below runs, so
        // BuildCandidates always sees them.
        builder.rules = new (string, string[], string, int)[]
        {
            (LookupString357(), new[] { LookupString352(), LookupString358(), LookupString359(), LookupString360() }, language == DisplayLanguage.French ? LookupString362() : LookupString361(), 14),
            (LookupString363(), new[] { LookupString255(), LookupString256(), LookupString352(), LookupString359(), LookupString360() }, language == DisplayLanguage.French ? LookupString365() : LookupString364(), 10),
            (LookupString366(), new[] { LookupString352(), LookupString358(), LookupString359(), LookupString367(), LookupString360() }, language == DisplayLanguage.French ? LookupString369() : LookupString368(), 12),
            (LookupString370(), new[] { LookupString255(), LookupString256(), LookupString352(), LookupString358(), LookupString359() }, language == DisplayLanguage.French ? LookupString372() : LookupString371(), 8),
            (LookupString373(), new[] { LookupString252(), LookupString253(), LookupString254(), LookupString255() }, language == DisplayLanguage.French ? LookupString375() : LookupString374(), 6),
        };

        return bands.Take(7).SelectMany(builder.BuildCandidates).Take(8).ToArray();
    }

    /// <summary>
    /// Produces four fixed time-slot rows, each listing the same joined band text with a timestamp
    /// offset from now by 0, −7, −13 and −24 minutes. All timestamps use the same invariant-culture
    /// format.
    /// </summary>
    private IReadOnlyList<BandCard> BuildTimeSlots()
    {
        var states = CollectLabelledBlocks().Where(DelegateCache.Instance.GetItemScore).ToList();
        if (states.Count == 0)
        {
            // Guarantees at least one state, so bands below holds one to four entries.
            states.Add((LookupString352(), BandState.Open));
        }

        var bands = states.Select(DelegateCache.Instance.GetBandText).Take(4).ToArray();
        var bandList = bands.Length == 0 ? LookupString44() : string.Join(LookupString167(), bands);
        return new[]
        {
            CreateRow(LookupString140(), new[] { LookupString376(), LookupString377(), bandList, LookupString378(), DateTime.UtcNow.ToString(LookupString379(), CultureInfo.InvariantCulture), LookupString380(), LookupString381(), language == DisplayLanguage.French ? LookupString383() : LookupString382() }),
            CreateRow(LookupString77(), new[] { LookupString384(), LookupString385(), bandList, LookupString386(), DateTime.UtcNow.AddMinutes(-7).ToString(LookupString379(), CultureInfo.InvariantCulture), LookupString387(), LookupString388(), language == DisplayLanguage.French ? LookupString390() : LookupString389() }),
            CreateRow(LookupString140(), new[] { LookupString391(), LookupString392(), bandList, LookupString393(), DateTime.UtcNow.AddMinutes(-13).ToString(LookupString379(), CultureInfo.InvariantCulture), LookupString394(), LookupString395(), language == DisplayLanguage.French ? LookupString397() : LookupString396() }),
            CreateRow(LookupString152(), new[] { LookupString398(), LookupString399(), bandList, LookupString400(), DateTime.UtcNow.AddMinutes(-24).ToString(LookupString379(), CultureInfo.InvariantCulture), LookupString401(), LookupString402(), language == DisplayLanguage.French ? LookupString404() : LookupString403() }),
        };
    }

    /// <summary>
    /// Turns up to six filtered labelled blocks into secondary rows, or returns one placeholder row
    /// built from string-table fillers when none pass the filter.
    /// </summary>
    private IReadOnlyList<BandCard> GetFallbackBands()
    {
        var rows = CollectLabelledBlocks().Where(DelegateCache.Instance.GetScoreLabel).Select(BuildSecondaryRow).Take(6).ToList();
        if (rows.Count == 0)
        {
            rows.Add(CreateRow(LookupString140(), new[] { LookupString123(), LookupString123(), LookupString405(), LookupString405(), language == DisplayLanguage.French ? LookupString406() : LookupString100(), language == DisplayLanguage.French ? LookupString408() : LookupString407() }));
        }
        return rows;
    }

    /// <summary>
    /// Maps six antenna options, each with a label, a localized note and a signed offset, to hourly
    /// entries through one shared AntennaContext.
    /// </summary>
    private IReadOnlyList<BandCard> BuildAntennaOptions()
    {
        // ReadFrequency already clamps its value to 3–50 and falls back to 14, so the context
        // never gets an unparsed value.
        var context = new AntennaContext { Owner = this, Temperature = ReadFrequency() };
        var options = new (string label, string note, double offset)[]
        {
            (LookupString207(), LookupString241(), -1),
            (LookupString205(), language == DisplayLanguage.French ? LookupString409() : LookupString242(), 1.5),
            (LookupString206(), language == DisplayLanguage.French ? LookupString410() : LookupString244(), 2.2),
            (LookupString208(), language == DisplayLanguage.French ? LookupString247() : LookupString246(), 1),
            (LookupString209(), language == DisplayLanguage.French ? LookupString249() : LookupString248(), 0.8),
            (LookupString210(), language == DisplayLanguage.French ? LookupString411() : LookupString250(), -0.4),
        };
        // Hour must be set before the Select runs. ToArray forces evaluation at once, so every
        // entry uses the same hour.
        context.Hour = DateTime.UtcNow.Hour;
        return options.Select(context.BuildHourlyEntry).ToArray();
    }

    /// <summary>
    /// Ranks spots into display rows, using the forecast for the current band context as a lookup
    /// table.
    /// </summary>
    private IReadOnlyList<(string, string, string, string, string, string, int, string, string)> BuildSpotRows(SolarData solar, WeatherAlert storm, DxSpots.BandInfo band, IReadOnlyList<Spot> spots)
    {
        var context = new SpotContext { Owner = this, Propagation = band };
        // Rows of blank chips (band dfl) are dropped, as ParseBandTag expects of its readers.
        var forecast = GetSummaryRows(solar, storm, DateTime.UtcNow).Where(DelegateCache.Instance.HasScoreName).ToArray();
        // FirstOrDefault gives a default tuple when the forecast is empty, so BuildSpotRow must
        // cope with an all-default band.
        context.DefaultBand = forecast.FirstOrDefault();
        // Labels must be unique when case is ignored; ToDictionary throws ArgumentException on a
        // duplicate key.
        context.CountsByBand = forecast.ToDictionary(DelegateCache.Instance.GetScoreLabel, DelegateCache.Instance.GetScoreCount, StringComparer.OrdinalIgnoreCase);
        // A non-empty spot list whose entries are all filtered out returns an empty array, not the
        // placeholder row below.
        if (spots.Count > 0)
        {
            // Rows are ordered by two descending keys and the top six are kept.
            return spots.Where(DelegateCache.Instance.IsNotUnknownCallsign)
                .Select(context.BuildSpotRow)
                .OrderByDescending(DelegateCache.Instance.GetItemRegion)
                .ThenByDescending(DelegateCache.Instance.GetItemScore)
                .Take(6)
                .ToArray();
        }

        // The placeholder row uses the LookupString123 filler in its text fields and 0 in its int
        // slot. DescribeNearestSpot checks for that filler in Item2.
        return new[]
        {
            (DateTime.UtcNow.ToString(LookupString379(), CultureInfo.InvariantCulture), LookupString123(), language == DisplayLanguage.French ? LookupString413() : LookupString412(), LookupString123(), LookupString123(), LookupString123(), 0, LookupString123(), language == DisplayLanguage.French ? LookupString415() : LookupString414()),
        };
    }

    private string DescribeNearestSpot(IReadOnlyList<(string, string, string, string, string, string, int, string, string)> rows, DxSpots.BandInfo band)
    {
        // An empty row list and a placeholder row get separate localized messages.
        if (rows.Count == 0) return language == DisplayLanguage.French ? LookupString417() : LookupString416();
        // OrderByDescending is a stable sort, so among tied rows the earliest one wins.
        var top = rows.OrderByDescending(DelegateCache.Instance.GetBandText).First();
        if (top.Item2 == LookupString123()) return language == DisplayLanguage.French ? LookupString419() : LookupString418();
        if (language != DisplayLanguage.French)
        {
            // Both language branches build the same field order (Item2 to Item6, then Item1,
            // status and QSO summary) and differ only in their fixed strings.
            return LookupString420() + top.Item2 + LookupString150() + top.Item3 + LookupString421() + top.Item4 + LookupString421() + top.Item5 + LookupString150() + top.Item6 + LookupString421() + top.Item1 + LookupString422() + LocalizeStatus(top.Item8) + LookupString423() + QsoSummary(band);
        }
        return LookupString424() + top.Item2 + LookupString150() + top.Item3 + LookupString421() + top.Item4 + LookupString421() + top.Item5 + LookupString150() + top.Item6 + LookupString421() + top.Item1 + LookupString422() + LocalizeStatus(top.Item8) + LookupString425() + QsoSummary(band);
    }

    /// <summary>
    /// Scores up to six named summary rows against one antenna setup via
    /// RecommendationContext.BuildScoreRow.
    /// </summary>
    private IReadOnlyList<AntennaRecommendation> BuildRecommendations(SolarData solar, WeatherAlert storm, AntennaSetup setup)
    {
        var context = new RecommendationContext { Owner = this, Context = setup };
        return GetSummaryRows(solar, storm, DateTime.UtcNow).Where(DelegateCache.Instance.HasScoreName).Take(6).Select(context.BuildScoreRow).ToArray();
    }

    private AntennaCandidate BuildResult(AntennaSetup setup, string band, int baseScore)
    {
        // Unknown or unnormalizable band texts score as 14.
        var frequency = GetBandFrequency(band);
        // The 10.1 band and everything below it count as low band, which changes the gain factor,
        // advice, site note and mode name.
        var lowBand = frequency <= 10.1;
        var height = ParseLeadingInt(setup.Height, 10);
        var power = ParseLeadingInt(setup.Power, 100);
        // 300/frequency is the wavelength in metres for a frequency in MHz. Example: height 10 at
        // 14 gives 10 / 21.43 ≈ 0.47 wavelengths.
        var heightLambda = height / (300d / frequency);
        var gain = GetGainFactor(setup, lowBand, heightLambda);
        // The floor of 1 keeps the effective power positive even for tiny power after a 0.25 gain.
        var effectivePower = Math.Max(1, (int)Math.Round(power * gain));
        int powerBonus;
        // Example: power 5 gives −8, 20 gives −4, 100 gives 0, 400 gives +3 and 1500 gives +5.
        if (power <= 25) powerBonus = power <= 5 ? -8 : -4;
        else if (power >= 1000) powerBonus = 5;
        else if (power >= 400) powerBonus = 3;
        else powerBonus = 0;
        // Gain shifts the score by (gain − 1) × 24. Example: base 60, gain 1.35 adds round(8.4) =
        // 8, and power 5 subtracts 8, giving 60. Efficiency is gain as a whole percent.
        return new AntennaCandidate(Math.Clamp(baseScore + (int)Math.Round((gain - 1d) * 24d) + powerBonus, 0, 100), GetAdvice(setup, lowBand, band, heightLambda), GetSiteNote(setup, lowBand, band, heightLambda), GetModeName(setup.Mode, lowBand), heightLambda.ToString(LookupString426(), CultureInfo.InvariantCulture), (int)Math.Round(gain * 100d), effectivePower);
    }

    private static double GetBandFrequency(string text)
    {
        var band = NormalizeSuffix(text);
        if (band == null) return 14;
        if (band == LookupString252()) return 1.8;
        if (band == LookupString253()) return 3.5;
        if (band == LookupString254()) return 5.3;
        if (band == LookupString255()) return 7;
        if (band == LookupString256()) return 10.1;
        if (band == LookupString352()) return 14;
        if (band == LookupString358()) return 18.1;
        if (band == LookupString359()) return 21;
        if (band == LookupString367()) return 24.9;
        if (band == LookupString49()) return 27;
        if (band == LookupString360()) return 28;
        if (band == LookupString50()) return 50;
        return 14;
    }

    /// <summary>
    /// Starts from an antenna-type factor, adjusts it for height in wavelengths and for site, then
    /// clamps it.
    /// </summary>
    private static double GetGainFactor(AntennaSetup setup, bool lowBand, double heightLambda)
    {
        double factor;
        var antenna = setup.Antenna;
        if (antenna == LookupString427()) factor = 1.35;
        else if (antenna == LookupString428()) factor = lowBand ? 0.86 : 1.06;
        else if (antenna == LookupString429()) factor = 0.92;
        else if (antenna == LookupString430()) factor = 0.84;
        else if (antenna == LookupString431()) factor = 0.76;
        else if (antenna == LookupString432()) factor = lowBand ? 0.48 : 0.62;
        else factor = 1;

        // Example: factor 0.48, height 0.1λ → 0.26, and a −0.16 site gives 0.10, which the clamp
        // raises to 0.25.
        if (heightLambda < 0.12) factor -= 0.22;
        else if (heightLambda < 0.25) factor -= 0.1;
        else if (heightLambda >= 0.5) factor += 0.08;

        var site = setup.Site;
        if (site == LookupString433() || site == LookupString434()) factor -= 0.12;
        if (site == LookupString435() || site == LookupString436()) factor -= 0.16;
        if (site == LookupString437() || site == LookupString438()) factor += 0.08;
        return Math.Clamp(factor, 0.25, 1.55);
    }

    /// <summary>
    /// Order matters. Antenna-specific advice returns first, then height thresholds. Example: a low
    /// band at 3.5 with height 20 gives 20 / 85.7 ≈ 0.23λ, which hits the &lt; 0.25 branch before
    /// the height ≥ 20 check.
    /// </summary>
    private string GetAdvice(AntennaSetup setup, bool lowBand, string band, double heightLambda)
    {
        var height = ParseLeadingInt(setup.Height, 10);
        var antenna = setup.Antenna;
        if (antenna == LookupString427()) return heightLambda >= 0.7 ? LookupString441() : heightLambda >= 0.45 ? LookupString440() : LookupString439();
        if (antenna == LookupString428()) return lowBand ? LookupString443() : LookupString442();
        if (antenna == LookupString431()) return lowBand ? LookupString445() : LookupString444();
        if (antenna == LookupString432()) return lowBand ? LookupString447() : LookupString446();
        if (heightLambda < 0.15) return lowBand ? LookupString449() : LookupString448();
        if (heightLambda < 0.25) return lowBand ? LookupString451() : LookupString450();
        // Height 20 or more counts as high even below 0.5λ, but only after the two lower
        // thresholds have been passed.
        if (heightLambda >= 0.5 || height >= 20) return lowBand ? LookupString453() : LookupString452();
        if (lowBand) return LookupString454();
        // Only reached for non-low bands that matched no antenna rule.
        var upperBand = band == LookupString352() || band == LookupString358() || band == LookupString359();
        return upperBand ? LookupString456() : LookupString455();
    }

    private string GetSiteNote(AntennaSetup setup, bool lowBand, string band, double heightLambda)
    {
        // Antenna-specific notes take precedence over the low-height and site notes.
        if (setup.Antenna == LookupString427()) return language == DisplayLanguage.French ? LookupString458() : LookupString457();
        if (setup.Antenna == LookupString428()) return language == DisplayLanguage.French ? LookupString460() : LookupString459();
        // This note has no French variant; the same string is returned for both languages.
        if (lowBand && heightLambda < 0.2) return LookupString461();
        var site = setup.Site;
        if (site == LookupString433() || site == LookupString434() || site == LookupString435() || site == LookupString436())
        {
            return language == DisplayLanguage.French ? LookupString463() : LookupString462();
        }
        if (lowBand) return language == DisplayLanguage.French ? LookupString465() : LookupString464();
        var upperBand = band == LookupString352() || band == LookupString358() || band == LookupString359();
        if (upperBand) return language == DisplayLanguage.French ? LookupString469() : LookupString468();
        return language == DisplayLanguage.French ? LookupString467() : LookupString466();
    }

    /// <summary>
    /// The three listed modes map to fixed names; any other mode, including null, gets a name
    /// chosen by low or high band.
    /// </summary>
    private static string GetModeName(string mode, bool lowBand)
    {
        if (mode == LookupString470()) return LookupString473();
        if (mode == LookupString471()) return LookupString474();
        if (mode == LookupString472()) return LookupString475();
        return lowBand ? LookupString477() : LookupString476();
    }

    /// <summary>
    /// Returns the first regex match parsed as an int, or the fallback when nothing matches or the
    /// match does not fit an int. The text must not be null, since Regex.Match throws on null
    /// input.
    /// </summary>
    private static int ParseLeadingInt(string text, int fallback)
    { var match = Regex.Match(text, LookupString478()); return match.Success && int.TryParse(match.Value, out var value) ? value : fallback; }

    /// <summary>
    /// Describes results[0] only, so callers must pass results already ordered best first. The
    /// setup's five fields are joined with the same separator used in spot descriptions.
    /// </summary>
    private string DescribeRecommendation(IReadOnlyList<AntennaRecommendation> results, AntennaSetup setup)
    {
        if (results.Count == 0) return language == DisplayLanguage.French ? LookupString480() : LookupString479();
        var best = results[0];
        var setupText = setup.Antenna + LookupString421() + setup.Height + LookupString421() + setup.Power + LookupString421() + setup.Mode + LookupString421() + setup.Site;
        if (language != DisplayLanguage.French)
        {
            return LookupString481() + setupText + LookupString482() + best.Band + LookupString236() + best.Priority + LookupString483() + best.Score + LookupString484() + best.HeightLambda + LookupString485() + best.Efficiency + LookupString486() + best.EffectivePower + LookupString487() + best.Angle + LookupString488() + best.Reach + LookupString489() + best.Test + LookupString490();
        }
        return LookupString491() + setupText + LookupString492() + best.Band + LookupString236() + best.Priority + LookupString493() + best.Score + LookupString484() + best.HeightLambda + LookupString494() + best.Efficiency + LookupString495() + best.EffectivePower + LookupString496() + best.Angle + LookupString497() + best.Reach + LookupString498() + best.Test + LookupString499();
    }

    /// <summary>
    /// A null text is replaced from the string table, and one string is swapped for another before
    /// invariant-culture parsing. Unparsable input yields 14. Parsed values are clamped, so 1.8
    /// becomes 3 and 144 becomes 50.
    /// </summary>
    private double ReadFrequency()
    {
        if (!double.TryParse((FrequencyText.Text ?? LookupString35()).Replace(LookupString167(), LookupString168()), NumberStyles.Float, CultureInfo.InvariantCulture, out var frequency))
        {
            return 14;
        }
        return Math.Clamp(frequency, 3, 50);
    }
}
