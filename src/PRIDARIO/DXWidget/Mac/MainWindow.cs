/*
 * Builds the display text and scores for DX spots and propagation paths in the main window.
 * Coordinates are sorted into region codes by latitude/longitude boxes, and those codes are
 * localized, used to score band paths, and used to filter or rank spots against a home region.
 * Worked status comes from looking up a spot's entity in the profile's Worked dictionary, then its
 * aliases, then its call prefix; the resulting status codes are then ranked, localized or
 * described. Propagation reports rotate targets on a 180-second UTC clock and feed the headline
 * and plain-text report builders. Most text depends on whether the language field is German.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using App.Strings;
using Avalonia.Controls;
using DxSpots;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    /// <summary>
    /// With no spotter, the label is a prefix, the home region, a language-dependent connector and
    /// the spotter's region. Otherwise one of two prefixes is chosen, depending on whether the
    /// spotter's region matches the home region, and it wraps the spotter call and region.
    /// </summary>
    private string BuildSpotterLabel(Spot spot, string homeRegion)
    {
        string text = LocalizeRegion(spot.SpotterRegion);
        // A blank home region falls back to the same dfl text that LocalizeRegion gives for a
        // blank region.
        string text2 = (string.IsNullOrWhiteSpace(homeRegion) ? StringTable.dfl() : LocalizeRegion(homeRegion));
        if (string.IsNullOrWhiteSpace(spot.Spotter))
        {
            string result = StringTable.djq() + text2 + ((language != DisplayLanguage.German) ? (StringTable.djr() + text) : (StringTable.djs() + text));
            return result;
        }
        // The match ignores case, and a blank home region is never treated as a match, so such
        // spots always get the other-region prefix.
        bool sameRegion = !string.IsNullOrWhiteSpace(homeRegion) && spot.SpotterRegion.Equals(homeRegion, StringComparison.OrdinalIgnoreCase);
        if (language != DisplayLanguage.German)
        {
            string result = ((!sameRegion) ? $"{StringTable.djx()}{spot.Spotter}{StringTable.dju()}{text}{StringTable.djv()}" : $"{StringTable.djy()}{spot.Spotter}{StringTable.dju()}{text}{StringTable.djv()}");
            return result;
        }
        string result2 = ((!sameRegion) ? $"{StringTable.djt()}{spot.Spotter}{StringTable.dju()}{text}{StringTable.djv()}" : $"{StringTable.djw()}{spot.Spotter}{StringTable.dju()}{text}{StringTable.djv()}");
        return result2;
    }

    /// <summary>
    /// The chained conditions test six region codes in order. The dir code yields djz in both
    /// languages, while the other five each have a German and a non-German name. A null or blank
    /// region yields dfl, and any other value is returned unchanged.
    /// </summary>
    private string LocalizeRegion(string region)
    {
        string text = ((!(region == StringTable.dir())) ? ((!(region == StringTable.dip())) ? ((!(region == StringTable.diq())) ? ((!(region == StringTable.dis())) ? ((!(region == StringTable.dit())) ? ((!(region == StringTable.diu())) ? (string.IsNullOrWhiteSpace(region) ? StringTable.dfl() : region) : ((language == DisplayLanguage.German) ? StringTable.dkj() : StringTable.dki())) : ((language == DisplayLanguage.German) ? StringTable.dkh() : StringTable.dkg())) : ((language == DisplayLanguage.German) ? StringTable.dkf() : StringTable.dke())) : ((language == DisplayLanguage.German) ? StringTable.dkd() : StringTable.dkc())) : ((language == DisplayLanguage.German) ? StringTable.dkb() : StringTable.dka())) : StringTable.djz());
        return text;
    }

    /// <summary>
    /// Gives the same result as LocalizeRegion.
    /// </summary>
    private string LocalizeRegionDirect(string region)
    {
        return LocalizeRegion(region);
    }

    /// <summary>
    /// The boxes are tested in order and the first match wins, so overlapping areas go to the
    /// earlier box. For example, lat 36, lon 10 lies in both the first box and the second box (lat
    /// -35..38, lon -20..55) and returns dir. The second diu box only catches points no earlier box
    /// took, such as lat -30, lon 100. A point at lat -5, lon 100 misses the first diu box (lon
    /// from 110) and falls into the dit box instead.
    /// </summary>
    private static string RegionOfPoint(GeoLocation location)
    {
        double latitude = location.Latitude;
        double longitude = location.Longitude;
        if (latitude >= 35.0 && latitude <= 72.0 && longitude >= -25.0 && longitude <= 45.0)
        {
            return StringTable.dir();
        }
        if (latitude >= -35.0 && latitude <= 38.0 && longitude >= -20.0 && longitude <= 55.0)
        {
            return StringTable.dis();
        }
        if (latitude >= 5.0 && latitude <= 72.0 && longitude >= -170.0 && longitude <= -50.0)
        {
            return StringTable.dip();
        }
        if (latitude >= -60.0 && latitude <= 15.0 && longitude >= -90.0 && longitude <= -30.0)
        {
            return StringTable.diq();
        }
        if (latitude >= -50.0 && latitude <= 10.0 && longitude >= 110.0 && longitude <= 180.0)
        {
            return StringTable.diu();
        }
        if (latitude >= -10.0 && latitude <= 80.0 && longitude >= 45.0 && longitude <= 180.0)
        {
            return StringTable.dit();
        }
        if (latitude >= -50.0 && latitude <= 5.0 && longitude >= 95.0 && longitude <= 180.0)
        {
            return StringTable.diu();
        }
        // Points outside every box are placed by longitude alone, e.g. lat -70, lon 0 gives dir
        // and lon 120 gives dit.
        return (longitude < -30.0) ? StringTable.dip() : ((longitude <= 90.0) ? StringTable.dir() : StringTable.dit());
    }

    /// <summary>
    /// Returns a score bonus for a path between two region codes at a UTC hour on a band;
    /// unrecognised pairs score 0. The two regions are joined with the dkp separator, and each
    /// branch accepts either of two joined keys. Windows written with || wrap past midnight. In the
    /// first branch, hour 22 gives 18, hour 12 gives -8 and hour 8 gives 6.
    /// </summary>
    private static int ScoreBandPath(string fromRegion, string toRegion, int hour, string band)
    {
        string normalizedBand = NormalizeSuffix(band);
        // Low-band status is checked against five band codes after normalization. It matters only
        // for same-region paths and for one branch below.
        bool lowBand = normalizedBand == StringTable.dkk() || normalizedBand == StringTable.dkl() || normalizedBand == StringTable.dkm() || normalizedBand == StringTable.dkn() || normalizedBand == StringTable.dko();
        if (fromRegion == toRegion)
        {
            // Within one region, low bands get 4 and all other bands get -8.
            if (!lowBand)
            {
                return -8;
            }
            return 4;
        }
        string text = fromRegion + StringTable.dkp() + toRegion;
        if (text == StringTable.dkq() || text == StringTable.dkr())
        {
            return (hour >= 20 || hour < 5) ? 18 : ((hour >= 11 && hour < 17) ? -8 : 6);
        }
        if (text == StringTable.dks() || text == StringTable.dkt())
        {
            return (hour >= 19 || hour < 4) ? 16 : 4;
        }
        if (text == StringTable.dku() || text == StringTable.dkv())
        {
            return (hour >= 6 && hour < 22) ? 14 : 6;
        }
        if (text == StringTable.dkw() || text == StringTable.dkx())
        {
            // Outside the 4 to 14 o'clock window, this pair gives 8 on low bands and -4 on others.
            return (hour >= 4 && hour < 15) ? 16 : (lowBand ? 8 : -4);
        }
        if (text == StringTable.dky() || text == StringTable.dkz())
        {
            return (hour >= 5 && hour < 13) ? 15 : -2;
        }
        if (text == StringTable.dla() || text == StringTable.dlb())
        {
            return (hour >= 21 || hour < 8) ? 14 : 4;
        }
        if (text == StringTable.dlc() || text == StringTable.dld())
        {
            return (hour >= 0 && hour < 14) ? 16 : -2;
        }
        if (text == StringTable.dle() || text == StringTable.dlf())
        {
            return (hour >= 2 && hour < 15) ? 16 : 0;
        }
        if (text == StringTable.dlg() || text == StringTable.dlh())
        {
            return (hour >= 18 || hour < 6) ? 14 : 4;
        }
        if (text == StringTable.dli() || text == StringTable.dlj())
        {
            return (hour >= 18 || hour < 5) ? 14 : 6;
        }
        if (text == StringTable.dlk() || text == StringTable.dll())
        {
            return (hour >= 2 && hour < 13) ? 12 : -2;
        }
        if (text == StringTable.dlm() || text == StringTable.dln())
        {
            return (hour >= 4 && hour < 14) ? 12 : -4;
        }
        if (text == StringTable.dlo() || text == StringTable.dlp())
        {
            return (hour >= 5 && hour < 18) ? 14 : 4;
        }
        if (text == StringTable.dlq() || text == StringTable.dlr())
        {
            return (hour >= 5 && hour < 14) ? 12 : -2;
        }
        if (text == StringTable.dls() || text == StringTable.dlt())
        {
            return (hour >= 3 && hour < 15) ? 16 : 4;
        }
        return 0;
    }

    /// <summary>
    /// A blank region filter lets every spot through. A spot from another region passes only when
    /// its Score is at least 92, the same threshold ScoreSpotForRegion uses.
    /// </summary>
    private static bool MatchesRegionFilter(Spot spot, string region)
    {
        if (!string.IsNullOrWhiteSpace(region) && !spot.SpotterRegion.Equals(region, StringComparison.OrdinalIgnoreCase))
        {
            return spot.Score >= 92;
        }
        return true;
    }

    private static int ScoreSpotForRegion(Spot spot, string region)
    {
        if (string.IsNullOrWhiteSpace(region))
        {
            return spot.Score;
        }
        // Score 80 in the same region gives 120; score 95 from another region gives 103; score 80
        // from another region gives 55.
        int bonus = (spot.SpotterRegion.Equals(region, StringComparison.OrdinalIgnoreCase) ? 40 : ((spot.Score >= 92) ? 8 : (-25)));
        return spot.Score + bonus;
    }

    /// <summary>
    /// A null pinned spot, or one already in the list by IsSameSpot, leaves the input list
    /// unchanged, and an existing match is not moved. Otherwise a new array is returned with the
    /// pinned spot first.
    /// </summary>
    private static IReadOnlyList<Spot> PrependPinnedSpot(IReadOnlyList<Spot> spots, Spot pinnedSpot)
    {
        if (pinnedSpot == null)
        {
            return spots;
        }
        if (!spots.Any(item => IsSameSpot(item, pinnedSpot)))
        {
            IReadOnlyList<Spot> result = new Spot[1] { pinnedSpot }.Concat(spots).ToArray();
            return result;
        }
        return spots;
    }

    private static bool IsSameSpot(Spot first, Spot second)
    {
        // Callsign, band and mode must match ignoring case, and the frequencies must be within 0.1
        // kHz, so 14025.00 and 14025.05 match but 14025.00 and 14025.30 do not.
        if (first.Callsign.Equals(second.Callsign, StringComparison.OrdinalIgnoreCase) && first.Band.Equals(second.Band, StringComparison.OrdinalIgnoreCase) && first.Mode.Equals(second.Mode, StringComparison.OrdinalIgnoreCase))
        {
            return Math.Abs(first.FrequencyKhz - second.FrequencyKhz) <= 0.1;
        }
        return false;
    }

    private string WorkedStatusFor(DxSpots.BandInfo profile, Spot spot)
    {
        // The callsign, reduced to a prefix, is passed so FindWorkedRecord can fall back to sample
        // calls when the entity lookup fails.
        return WorkedStatusText(profile, spot.Entity, spot.Band, spot.Mode, SpotFeed.NormalizePrefix(spot.Callsign));
    }

    private static int RankOfStatus(string status)
    {
        // These are the codes WorkedStatusText returns. Entity not in the log ranks 4, band not
        // worked 3 and mode not worked 2. Both empty-log codes rank 1, and any other text,
        // including the already-worked message, ranks 0.
        int rank = ((status == StringTable.dlu()) ? 4 : ((status == StringTable.dlv()) ? 3 : ((status == StringTable.dlw()) ? 2 : ((status == StringTable.dlx() || status == StringTable.dly()) ? 1 : 0))));
        return rank;
    }

    private string LocalizeStatus(string status)
    {
        // Each status code maps to a German or non-German text, and dfl passes through unchanged.
        // Both empty-log codes give dlx in German or dmf otherwise. Any other status gets the
        // dmh/dmg fallback.
        string text = ((status == StringTable.dlu()) ? ((language == DisplayLanguage.German) ? StringTable.dma() : StringTable.dlz()) : ((status == StringTable.dlv()) ? ((language == DisplayLanguage.German) ? StringTable.dmc() : StringTable.dmb()) : ((status == StringTable.dlw()) ? ((language == DisplayLanguage.German) ? StringTable.dme() : StringTable.dmd()) : ((status == StringTable.dfl()) ? StringTable.dfl() : ((!(status == StringTable.dlx()) && !(status == StringTable.dly())) ? ((language == DisplayLanguage.German) ? StringTable.dmh() : StringTable.dmg()) : ((language == DisplayLanguage.German) ? StringTable.dlx() : StringTable.dmf()))))));
        return text;
    }

    private static string StatusDescription(string status)
    {
        // Uses the same code order as LocalizeStatus but gives one description per code whatever
        // the language.
        string text = ((status == StringTable.dlu()) ? StringTable.dmi() : ((status == StringTable.dlv()) ? StringTable.dmj() : ((status == StringTable.dlw()) ? StringTable.dmk() : ((status == StringTable.dfl()) ? StringTable.dml() : ((!(status == StringTable.dlx()) && !(status == StringTable.dly())) ? StringTable.dmn() : StringTable.dmm())))));
        return text;
    }

    private string QsoSummary(DxSpots.BandInfo profile)
    {
        // A zero or negative QsoCount gives a fixed message instead of the counts.
        if (profile.QsoCount <= 0)
        {
            string result = ((language != DisplayLanguage.German) ? StringTable.dmo() : StringTable.dmp());
            return result;
        }
        string result2;
        if (language != DisplayLanguage.German)
        {
            result2 = $"{StringTable.dmq()}{profile.QsoCount}{StringTable.dmr()}{profile.DxccCount}{StringTable.dms()}";
        }
        else
        {
            result2 = $"{StringTable.dmt()}{profile.QsoCount}{StringTable.dmr()}{profile.DxccCount}{StringTable.dmu()}";
        }
        return result2;
    }

    private string WorkedStatusText(DxSpots.BandInfo profile, string entity, string band, string mode, string prefix = "")
    {
        // An empty log returns dly in the non-German case and dlx in German, which is why ranking
        // and localizing treat both codes alike.
        if (profile.QsoCount <= 0 || profile.Worked.Count == 0)
        {
            string result = ((language != DisplayLanguage.German) ? StringTable.dly() : StringTable.dlx());
            return result;
        }
        // The remaining checks run from coarsest to finest: entity, then band, then mode, each
        // compared ignoring case. Only the fully worked case returns localized text rather than a
        // status code.
        FilterSet? record = FindWorkedRecord(profile, entity, prefix);
        if (record == null)
        {
            return StringTable.dlu();
        }
        if (!record.Bands.Contains(band, StringComparer.OrdinalIgnoreCase))
        {
            return StringTable.dlv();
        }
        if (!record.Modes.Contains(mode, StringComparer.OrdinalIgnoreCase))
        {
            return StringTable.dlw();
        }
        string result2 = ((language != DisplayLanguage.German) ? StringTable.dmv() : StringTable.dmw());
        return result2;
    }

    /// <summary>
    /// Tries the exact entity key first. Four entities then try a fixed list of alternative keys,
    /// taking the first non-null entry. For dmx that list leaves out the entity itself, which has
    /// already been tried.
    /// </summary>
    private static FilterSet? FindWorkedRecord(DxSpots.BandInfo profile, string entity, string prefix = "")
    {
        if (profile.Worked.TryGetValue(entity, out var value))
        {
            return value;
        }
        string[] keys = ((entity == StringTable.dmx()) ? new string[] { StringTable.dna(), StringTable.dnb() } : ((entity == StringTable.dmy()) ? new string[] { StringTable.dmy(), StringTable.dnc(), StringTable.dnd() } : ((entity == StringTable.dmz()) ? new string[] { StringTable.dmz(), StringTable.dne(), StringTable.djd(), StringTable.dnf() } : ((entity == StringTable.dis()) ? new string[] { StringTable.dis(), StringTable.dng() } : new string[] { entity }))));
        FilterSet? found = keys.Select(key => profile.Worked.GetValueOrDefault(key)).FirstOrDefault(item => item != null);
        // The prefix fallback runs only when no key matched and a non-blank prefix was given; the
        // default empty prefix skips it.
        if (found != null || string.IsNullOrWhiteSpace(prefix))
        {
            return found;
        }
        // The prefix is uppercased and has dnh replaced by dcb. It is then compared, ignoring
        // case, with each record's SampleCall and SampleCalls, and the first match in dictionary
        // order is returned.
        string needle = prefix.ToUpperInvariant().Replace(StringTable.dnh(), StringTable.dcb(), StringComparison.Ordinal);
        return profile.Worked.Values.FirstOrDefault(item => item != null && (string.Equals(item.SampleCall, needle, StringComparison.OrdinalIgnoreCase) || (item.SampleCalls?.Any(call => string.Equals(call, needle, StringComparison.OrdinalIgnoreCase)) ?? false)));
    }

    private IReadOnlyList<BandCard> GetTopSpots()
    {
        // Keeps at most nine rows.
        return CollectLabelledBlocks().Select(BuildBandRow).Take(9).ToArray();
    }

    private IReadOnlyList<BandPathReport> BuildPropagationPaths(DateTime utcNow, SolarData? solar, GeoLocation home, IReadOnlyCollection<string>? enabledBands = null)
    {
        // Seconds since UTC midnight modulo 180 give 18 ten-second steps. At 12:03:25 that is
        // 43405 % 180 = 25, so step 2, second 5 and a countdown of 5.
        int secondsInCycle = (utcNow.Hour * 3600 + utcNow.Minute * 60 + utcNow.Second) % 180;
        int step = secondsInCycle / 10;
        int secondInStep = secondsInCycle % 10;
        List<BandPathReport> list = new List<BandPathReport>();
        for (int i = 0; i < LabelPairs.Length; i++)
        {
            var band = LabelPairs[i];
            if (enabledBands != null && enabledBands.Count > 0 && !enabledBands.Contains(band.Band, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }
            // Each band index shifts the target back by one row. With step 2, band 0 uses
            // BandRows[2] and band 1 uses BandRows[1], so all bands move forward together every
            // ten seconds.
            BandTriple target = BandRows[(step - i + BandRows.Length) % BandRows.Length];
            var (latitude, longitude) = FromMaidenheadGrid(target.Grid);
            double bearing = CalculateBearing(home.Latitude, home.Longitude, latitude, longitude);
            double distance = CalculateDistance(home.Latitude, home.Longitude, latitude, longitude);
            BandState? state = solar?.Bands.FirstOrDefault(candidate => string.Equals(candidate.Band, band.Band, StringComparison.OrdinalIgnoreCase))?.State;
            // Missing solar data, or a band absent from it, counts as Fair.
            string stateCode = GetStateCode(state.GetValueOrDefault(BandState.Fair));
            // Counts down from 10 to 1 and names the call from GridSquareAt. That is the row this
            // band index will show in the next step.
            string ageText = ((language != DisplayLanguage.German) ? $"{10 - secondInStep}{StringTable.dni()}{GridSquareAt(step, i).Call}" : $"{10 - secondInStep}{StringTable.dnj()}{GridSquareAt(step, i).Call}");
            // The rounded bearing is taken modulo 360, so 359.6 becomes 0. The long path is the
            // opposite direction, e.g. 90 gives 270.
            int shortPath = (int)Math.Round(bearing) % 360;
            int longPath = (shortPath + 180) % 360;
            list.Add(new BandPathReport(FormatBandLabel(band.Band), band.Frequency, target.Call, target.Entity, shortPath, longPath, (int)Math.Round(distance), ageText, stateCode));
        }
        return list;
    }

    /// <summary>
    /// Returns a single headline giving the chosen report's band, short-path bearing and call. It
    /// returns text only.
    /// </summary>
    private string ComposeGridImage(IReadOnlyList<BandPathReport> reports)
    {
        // A report in the highlight colour is preferred, otherwise the first report is used. An empty
        // list gives a fixed message instead.
        BandPathReport? best = reports.FirstOrDefault(DelegateCache.Instance.IsColorHighlight) ?? reports.FirstOrDefault();
        if (best == null)
        {
            string result = ((language != DisplayLanguage.German) ? StringTable.dnk() : StringTable.dnl());
            return result;
        }
        string result2;
        if (language != DisplayLanguage.German)
        {
            result2 = $"{StringTable.dnm()}{best.Band}{StringTable.dnn()}{best.ShortPath.ToString(StringTable.dno())}{StringTable.dnp()}{best.Call}{StringTable.dnq()}";
        }
        else
        {
            result2 = $"{StringTable.dnr()}{best.Band}{StringTable.dns()}{best.ShortPath.ToString(StringTable.dno())}{StringTable.dnp()}{best.Call}{StringTable.dnt()}";
        }
        return result2;
    }

    private string BuildPathReport(IReadOnlyList<BandPathReport> reports, GeoLocation home)
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.AppendLine((language == DisplayLanguage.German) ? StringTable.dnv() : StringTable.dnu());
        // The timestamp is read from the clock at call time, not from the time passed to
        // BuildPropagationPaths. The home locator is computed from the home coordinates.
        stringBuilder.AppendLine($"{StringTable.dnw()}{DateTime.UtcNow.ToString(StringTable.dex())}{StringTable.dnx()}{home.City}{StringTable.dgm()}{ToMaidenheadGrid(home.Latitude, home.Longitude)}");
        foreach (BandPathReport item in reports)
        {
            // Each report becomes one line with its band, frequency, call, entity, both bearings
            // and distance.
            stringBuilder.AppendLine($"{item.Band}{StringTable.dgm()}{item.Frequency}{StringTable.dny()}{item.Call}{StringTable.dgm()}{item.Entity}{StringTable.dnz()}{item.ShortPath.ToString(StringTable.dno())}{StringTable.doa()}{item.LongPath.ToString(StringTable.dno())}{StringTable.dob()}{item.DistanceKm.ToString(StringTable.doc())}{StringTable.dod()}");
        }
        stringBuilder.AppendLine((language == DisplayLanguage.German) ? StringTable.dof() : StringTable.doe());
        return stringBuilder.ToString();
    }

    private static BandTriple GridSquareAt(int step, int index)
    {
        // Uses the same rotation as the current target but one step ahead. For example, step 2 and
        // index 0 give BandRows[3].
        return BandRows[(step + 1 - index + BandRows.Length) % BandRows.Length];
    }
}
