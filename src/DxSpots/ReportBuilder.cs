/*
 * Fetches solar flux, sunspot, A-index, K-index and X-ray flux readings and turns them into a
 * SolarData report. LoadReport reads each value from JSON endpoints through ReadFirstValue and
 * ReadXrayFlux. If that throws, or at least three of the four numeric values come back as the
 * StringTable.dfl() placeholder, it falls back to LoadXmlReport, and after that to
 * SolarData.CreateDefault. BuildReport joins two derivations: BuildConditions rates each value
 * into text states plus one overall severity, and BuildIndicators combines the numbers with the
 * local hour into twelve BandCondition entries. The dfl() placeholder marks a missing value all
 * the way through, and the Rate* methods return it for unparsable input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using App.Strings;

namespace DxSpots;

/// <summary>
/// Stateless helper class; each call works only on its arguments and the values fetched during that
/// call.
/// </summary>
internal static class ReportBuilder
{
    /// <summary>
    /// Wraps the parsed XML document so ReadXmlValue can take it by ref for each lookup.
    /// </summary>
    private record struct XmlHolder(XDocument Document);
    /// <summary>
    /// Values computed once per BuildIndicators call and passed by ref to the level helpers, which
    /// only read them. AnyHigh implies IsElevated, because its K and A thresholds (5, 30) are above
    /// the elevated ones (4, 20).
    /// </summary>
    private record struct ReportFlags(bool AnyHigh, bool HasFlare, bool IsElevated, bool IsNight, bool IsTransition, double SolarFlux, double Sunspots);

    /// <summary>
    /// The four numeric reads and the X-ray read run one after another, not in parallel. Any
    /// exception from them, or from BuildReport, is logged and redirected to the XML path.
    /// </summary>
    public static async Task<SolarData> LoadReport(DisplayLanguage mode)
    {
        try
        {
            // Each call passes a list of endpoints to try in order, then a list of property names
            // to try on each row. The last argument is the rounding precision.
            string solarFlux = await ReadFirstValue([StringTable.guu(), StringTable.guv()], [StringTable.guw(), StringTable.gux(), StringTable.guy(), StringTable.guz(), StringTable.gva(), StringTable.gvb()], 0);
            // The K index is the only value kept to one decimal place; the others are rounded to
            // whole numbers.
            string kIndex = await ReadFirstValue([StringTable.gtx(), StringTable.gvc()], [StringTable.gvd(), StringTable.gve(), StringTable.gvf(), StringTable.gvg()], 1);
            string aIndex = await ReadFirstValue([StringTable.gtx(), StringTable.gvc()], [StringTable.gvh(), StringTable.gvi(), StringTable.ejr(), StringTable.gvj()], 0);
            string sunspots = await ReadFirstValue([StringTable.gvk(), StringTable.gvl()], [StringTable.gvm(), StringTable.gvn(), StringTable.gvo(), StringTable.gvp(), StringTable.gvq(), StringTable.gvr(), StringTable.gvs()], 0);
            string xray = await ReadXrayFlux();
            // The X-ray value is not counted here. Three or more placeholders among the four
            // numbers count as a failed load, and throwing sends control to the catch block below
            // so the XML feed is tried.
            if (Enumerable.Count(new string[4] { solarFlux, sunspots, aIndex, kIndex }, (string value) => value == StringTable.dfl()) >= 3)
            {
                throw new InvalidDataException(StringTable.gvt());
            }
            return BuildReport(solarFlux, sunspots, aIndex, kIndex, xray, StringTable.gvu(), mode);
        }
        catch (Exception ex)
        {
            ErrorLog.LogError(ex);
            return await LoadXmlReport(mode);
        }
    }

    /// <summary>
    /// Second source, used after the JSON path fails. Unlike that path, the XML values are used
    /// exactly as found, without rounding. Any failure yields SolarData.CreateDefault(mode) rather
    /// than an exception.
    /// </summary>
    private static async Task<SolarData> LoadXmlReport(DisplayLanguage mode)
    {
        try
        {
            string xmlContent = await ApiHost.Http.GetStringAsync(StringTable.gvv());
            // XDocument.Parse throws on malformed content, which lands in the catch block and
            // produces the default report.
            XDocument document = XDocument.Parse(xmlContent);

            XmlHolder holder = default(XmlHolder);
            holder.Document = document;
            // Each lookup tries several element names in order and takes the first non-blank
            // match. A value with no match becomes the dfl() placeholder, which BuildConditions
            // later counts as missing.
            string solarFlux = ReadXmlValue(new string[2] { StringTable.gvw(), StringTable.gvx() }, ref holder);
            string sunspots = ReadXmlValue(new string[3]
            {
                StringTable.gvq(),
                StringTable.gvr(),
                StringTable.gvn()
            }, ref holder);
            string aIndex = ReadXmlValue(new string[2]
            {
                StringTable.gvy(),
                StringTable.gvj()
            }, ref holder);
            string kIndex = ReadXmlValue(new string[2]
            {
                StringTable.gvz(),
                StringTable.gvg()
            }, ref holder);
            string xray = ReadXmlValue(new string[2]
            {
                StringTable.gwa(),
                StringTable.gwb()
            }, ref holder);
            string source = StringTable.gwc();
            return BuildReport(solarFlux, sunspots, aIndex, kIndex, xray, source, mode);
        }
        catch (Exception ex)
        {
            ErrorLog.LogError(ex);
            return SolarData.CreateDefault(mode);
        }
    }

    /// <summary>
    /// The timestamp is the local time of building, formatted with the invariant culture. The
    /// condition score is computed from solar flux and sunspots only.
    /// </summary>
    private static SolarData BuildReport(string solarFlux, string sunspots, string aIndex, string kIndex, string xray, string source, DisplayLanguage mode)
    {
        Conditions conditions = BuildConditions(solarFlux, sunspots, aIndex, kIndex, xray, mode);
        IReadOnlyList<BandCondition> indices = BuildIndicators(solarFlux, sunspots, aIndex, kIndex, xray, mode);
        return new SolarData(solarFlux, sunspots, aIndex, kIndex, xray, conditions.Summary, conditions.Color, conditions.SfiState, conditions.SnState, conditions.AState, conditions.KState, conditions.XrayState, source, DateTime.Now.ToString(StringTable.LookupString379(), CultureInfo.InvariantCulture), SolarData.ComputeConditionScore(solarFlux, sunspots), indices);
    }

    /// <summary>
    /// For each URI, every row is scanned from last to first, and on each row the keys are tried in
    /// the given order. So the last row in the feed that has any usable key wins. A failing URI is
    /// logged and the next one is tried. If no URI gives usable text, the placeholder is returned.
    /// </summary>
    private static async Task<string> ReadFirstValue(string[] uris, string[] keys, int decimals = 0)
    {
        foreach (string uri in uris)
        {
            try
            {
                using JsonDocument doc = await ApiHost.GetJsonAsync(uri);
                // Reverse() buffers every row before yielding any, so EnumerateRows runs to
                // completion here; rows built from header-style arrays must survive that (see the
                // Clone there).
                foreach (JsonElement item in EnumerateRows(doc.RootElement).Reverse())
                {
                    foreach (string member in keys)
                    {
                        if (TryGetText(item, member, out var text))
                        {
                            // Text that does not parse as a number is returned unchanged by
                            // RoundValue, not replaced by the placeholder.
                            return RoundValue(text, decimals);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.LogError(ex);
            }
        }
        return StringTable.dfl();
    }

    /// <summary>
    /// Works like ReadFirstValue with one fixed key, but also requires the text to parse as a
    /// double before FormatXray turns it into a prefixed string. Rows whose value does not parse
    /// are skipped, so an earlier row can still supply the result.
    /// </summary>
    private static async Task<string> ReadXrayFlux()
    {
        string[] array = [StringTable.gwf(), StringTable.gwg()];
        foreach (string uri in array)
        {
            try
            {
                using JsonDocument doc = await ApiHost.GetJsonAsync(uri);
                foreach (JsonElement item in EnumerateRows(doc.RootElement).Reverse())
                {
                    if (TryGetText(item, StringTable.guw(), out var text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    {
                        return FormatXray(value);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.LogError(ex);
            }
        }
        return StringTable.dfl();
    }

    /// <summary>
    /// Normalises three JSON shapes into a sequence of objects. A lone object is yielded as is. An
    /// array whose first element is itself an array is treated as a header row followed by data
    /// rows. Any other array yields only its object elements. Scalars and other roots yield
    /// nothing.
    /// </summary>
    private static IEnumerable<JsonElement> EnumerateRows(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Array)
        {
            if (root.ValueKind == JsonValueKind.Object)
            {
                yield return root;
            }
            yield break;
        }
        if (root.GetArrayLength() > 0 && root[0].ValueKind == JsonValueKind.Array)
        {
            // The header row supplies the property names for every later row, so each data row can
            // be read by name like an ordinary object.
            string[] names = Enumerable.ToArray(Enumerable.Select(root[0].EnumerateArray(), (JsonElement element) => element.ToString()));
            using IEnumerator<JsonElement> enumerator = Enumerable.Skip(root.EnumerateArray(), 1).GetEnumerator();
            while (enumerator.MoveNext())
            {
                JsonElement current = enumerator.Current;
                JsonElement[] cells = Enumerable.ToArray(current.EnumerateArray());
                using JsonDocument jsonDocument = JsonDocument.Parse(StringTable.gwd() + string.Join(StringTable.dhd(), Enumerable.Select(cells, (JsonElement cell, int index) => StringTable.dgj() + names[Math.Min(index, names.Length - 1)] + StringTable.gut() + JsonSerializer.Serialize(cell.ToString()))) + StringTable.gwe());
                // Clone detaches the element from jsonDocument, which is disposed at the end of
                // this iteration. Without it, callers that buffer rows (Reverse) would read from a
                // disposed document.
                yield return jsonDocument.RootElement.Clone();
            }
            yield break;
        }
        foreach (JsonElement item in root.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Object)
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Succeeds only when the property exists and its text is not blank and is not one of the three
    /// StringTable values checked below. On failure, text is left as found or as the initial dcb()
    /// value, and callers ignore it.
    /// </summary>
    private static bool TryGetText(JsonElement element, string name, out string text)
    {
        text = StringTable.dcb();
        if (!TryFindProperty(element, name, out var value))
        {
            return false;
        }
        text = value.ToString();
        if (!string.IsNullOrWhiteSpace(text) && text != StringTable.fcc() && text != StringTable.fcd())
        {
            return text != StringTable.fce();
        }
        return false;
    }

    /// <summary>
    /// Tries an exact-name match first, then a case-insensitive scan. The element must be a JSON
    /// object, which EnumerateRows ensures for every row it yields.
    /// </summary>
    private static bool TryFindProperty(JsonElement element, string name, out JsonElement value)
    {
        if (element.TryGetProperty(name, out value))
        {
            return true;
        }
        foreach (JsonProperty item in element.EnumerateObject())
        {
            if (item.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = item.Value;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The Replace runs before parsing so that text using the dhd() string can be read with the
    /// invariant culture. Math.Round uses the default to-even midpoint rule, so "2.5" with 0
    /// decimals gives "2", and "4.67" with 1 decimal gives "4.7".
    /// </summary>
    private static string RoundValue(string text, int decimals)
    {
        if (!double.TryParse(text.Replace(StringTable.dhd(), StringTable.dhe()), NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
        {
            return text;
        }
        if (decimals == 0)
        {
            return Math.Round(result).ToString(CultureInfo.InvariantCulture);
        }
        return Math.Round(result, decimals).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Picks the largest power-of-ten band the flux reaches, prefixes that band's string, and
    /// prints the flux divided by the band's base using the dfp() format. For example, 3.2E-05
    /// falls in the 1E-05 band and is shown as the dhc() prefix followed by 3.2 in that format.
    /// Zero or negative flux gives the placeholder.
    /// </summary>
    private static string FormatXray(double flux)
    {
        if (flux >= 0.0001)
        {
            return $"{StringTable.dhb()}{(flux / 0.0001).ToString(StringTable.dfp())}";
        }
        if (flux >= 1E-05)
        {
            return $"{StringTable.dhc()}{(flux / 1E-05).ToString(StringTable.dfp())}";
        }
        if (flux >= 1E-06)
        {
            return $"{StringTable.fcf()}{(flux / 1E-06).ToString(StringTable.dfp())}";
        }
        if (flux >= 1E-07)
        {
            return $"{StringTable.fcg()}{(flux / 1E-07).ToString(StringTable.dfp())}";
        }
        // Everything below 1E-07 but above zero shares the lowest band, scaled by 1E-08.
        if (flux > 0.0)
        {
            return $"{StringTable.ejr()}{(flux / 1E-08).ToString(StringTable.dfp())}";
        }
        return StringTable.dfl();
    }

    private static Conditions BuildConditions(string solarFlux, string sunspots, string aIndex, string kIndex, string xray, DisplayLanguage mode)
    {
        // Only the four numeric values count toward "mostly missing"; the X-ray value does not.
        bool[] missing = [solarFlux == StringTable.dfl(), sunspots == StringTable.dfl(), aIndex == StringTable.dfl(), kIndex == StringTable.dfl()];
        if (Enumerable.Count(Enumerable.Where(missing, (bool isMissing) => isMissing)) >= 3)
        {
            // With three or more missing values, every state is the placeholder and a fixed
            // summary and colour are used, so no severity is computed.
            return new Conditions((mode == default) ? StringTable.fci() : StringTable.fch(), StringTable.fcj(), StringTable.dfl(), StringTable.dfl(), StringTable.dfl(), StringTable.dfl(), StringTable.dfl());
        }
        // Severity only rises: each Rate* call raises it to 1 (fair or unsettled) or 2 (low or
        // stormy), and unparsable values leave it alone. For example, flux 115 is at least 100
        // (fair, 1), sunspots 80 are good, A 12 is quiet, and K 4.3 is at least 4 (unsettled, 1),
        // so the summary and colour use the severity-1 branch.
        int severity = 0;
        string lowText = ((mode == default) ? StringTable.LookupString501() : StringTable.LookupString500());
        string fairText = ((mode == default) ? StringTable.dgv() : StringTable.dgw());
        string goodText = ((mode == default) ? StringTable.dgq() : StringTable.dgr());
        string quietText = ((mode == default) ? StringTable.dgs() : StringTable.dgt());
        string unsettledText = ((mode == default) ? StringTable.dgy() : StringTable.dgz());
        string stormyAText = ((mode == default) ? StringTable.fcl() : StringTable.fck());
        string stormyKText = ((mode == default) ? StringTable.fcn() : StringTable.fcm());
        string fluxState = RateScale(solarFlux, 100.0, 130.0, lowText, fairText, goodText, ref severity);
        string sunspotState = RateScale(sunspots, 30.0, 70.0, lowText, fairText, goodText, ref severity);
        string aState = RateDisturbance(aIndex, 20.0, 30.0, quietText, unsettledText, stormyAText, ref severity);
        string kState = RateDisturbance(kIndex, 4.0, 5.0, quietText, unsettledText, stormyKText, ref severity);
        string xrayState = RateXray(xray, ref severity);
        string summary = ((severity >= 2) ? ((mode == default) ? StringTable.fcr() : StringTable.fcq()) : ((severity != 1) ? ((mode == default) ? StringTable.eok() : StringTable.eoj()) : ((mode == default) ? StringTable.fcp() : StringTable.fco())));
        // The colour follows the same three severity tiers as the summary: 2 or more, exactly 1,
        // or 0.
        string color = ((severity >= 2) ? StringTable.fct() : ((severity != 1) ? StringTable.eol() : StringTable.fcs()));
        return new Conditions(summary, color, fluxState, sunspotState, aState, kState, xrayState);
    }

    /// <summary>
    /// Hours come from the local clock. Night is before 06:00 or from 20:00, the transition hours
    /// are 06–07 and 18–19, and anything else is day. Phase text and flags are computed once and
    /// shared by all twelve entries.
    /// </summary>
    private static IReadOnlyList<BandCondition> BuildIndicators(string solarFlux, string sunspots, string aIndex, string kIndex, string xray, DisplayLanguage mode)
    {
        ReportFlags flags = default(ReportFlags);
        flags.SolarFlux = ParseNumber(solarFlux);
        flags.Sunspots = ParseNumber(sunspots);
        double aValue = ParseNumber(aIndex);
        double kValue = ParseNumber(kIndex);
        flags.AnyHigh = (kValue >= 5.0 && !double.IsNaN(kValue)) || (aValue >= 30.0 && !double.IsNaN(aValue));
        flags.IsElevated = (kValue >= 4.0 && !double.IsNaN(kValue)) || (aValue >= 20.0 && !double.IsNaN(aValue));
        // A flare is flagged from the same two prefixes that RateXray treats as severity 1 and 2.
        flags.HasFlare = xray.StartsWith(StringTable.dhc(), StringComparison.OrdinalIgnoreCase) || xray.StartsWith(StringTable.dhb(), StringComparison.OrdinalIgnoreCase);
        DateTime now = DateTime.Now;
        int hour = now.Hour;
        flags.IsNight = hour < 6 || hour >= 20;
        flags.IsTransition = (hour >= 18 && hour < 20) || (hour >= 6 && hour < 8);
        string phase = (flags.IsNight ? StringTable.fcw() : (flags.IsTransition ? StringTable.fcv() : StringTable.fcu()));
        return new BandCondition[12]
        {
            new BandCondition(StringTable.dkk(), NightLevel(ref flags), Describe(StringTable.dcf(), phase, mode)),
            new BandCondition(StringTable.dkl(), NightLevel(ref flags), Describe(StringTable.dcg(), phase, mode)),
            new BandCondition(StringTable.dkm(), (flags.IsNight || flags.IsTransition) ? Adjust(BandState.Good, ref flags) : Adjust(BandState.Fair, ref flags), Describe(StringTable.dch(), phase, mode)),
            new BandCondition(StringTable.dkn(), DarkLevel(ref flags), Describe(StringTable.dci(), phase, mode)),
            new BandCondition(StringTable.dko(), DarkLevel(ref flags), Describe(StringTable.dcj(), phase, mode)),
            new BandCondition(StringTable.dog(), FluxLevel(85.0, 70.0, ref flags), Describe(StringTable.dck(), phase, mode)),
            new BandCondition(StringTable.dom(), FluxLevel(95.0, 80.0, ref flags), Describe(StringTable.dcl(), phase, mode)),
            new BandCondition(StringTable.don(), DaytimeLevel(105.0, 90.0, 50.0, ref flags), Describe(StringTable.dcm(), phase, mode)),
            new BandCondition(StringTable.dov(), DaytimeLevel(120.0, 100.0, 65.0, ref flags), Describe(StringTable.dcn(), phase, mode)),
            new BandCondition(StringTable.doo(), DaytimeLevel(130.0, 105.0, 75.0, ref flags), Describe(StringTable.dco(), phase, mode)),
            new BandCondition(StringTable.dcp(), DaytimeLevel(130.0, 105.0, 75.0, ref flags), Describe(StringTable.dcp(), phase, mode)),
            new BandCondition(StringTable.dcq(), DaytimeLevel(160.0, 130.0, 100.0, ref flags), Describe(StringTable.dcq(), phase, mode))
        };
    }

    /// <summary>
    /// Builds the description from the label and the phase text, with separators chosen by the
    /// display language; the default language ends with dhe().
    /// </summary>
    private static string Describe(string label, string phase, DisplayLanguage mode)
    {
        if (mode != default)
        {
            return label + StringTable.fcx() + phase + StringTable.fcy();
        }
        return label + StringTable.fcz() + phase + StringTable.dhe();
    }

    /// <summary>
    /// Returns NaN for unparsable or placeholder text; the level helpers test for NaN to tell
    /// missing data from low readings.
    /// </summary>
    private static double ParseNumber(string text)
    {
        if (!double.TryParse(text.Replace(StringTable.dhd(), StringTable.dhe()), NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
        {
            return double.NaN;
        }
        return result;
    }

    /// <summary>
    /// Higher values are better: at or above goodThreshold is good, from fairThreshold up is fair
    /// with severity at least 1, and below that is low with severity 2. With thresholds 100 and
    /// 130, a value of 99 gives lowText and raises severity to 2.
    /// </summary>
    private static string RateScale(string text, double fairThreshold, double goodThreshold, string lowText, string fairText, string goodText, ref int severity)
    {
        if (!double.TryParse(text.Replace(StringTable.dhd(), StringTable.dhe()), NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
        {
            return StringTable.dfl();
        }
        if (result >= goodThreshold)
        {
            return goodText;
        }
        if (result >= fairThreshold)
        {
            severity = Math.Max(severity, 1);
            return fairText;
        }
        severity = Math.Max(severity, 2);
        return lowText;
    }

    /// <summary>
    /// Higher values are worse, the mirror of RateScale. With thresholds 4 and 5, a K of 4 is
    /// unsettled (severity 1), 5 is stormy (severity 2), and 3.9 is quiet with no change.
    /// </summary>
    private static string RateDisturbance(string text, double unsettledThreshold, double stormThreshold, string quietText, string unsettledText, string stormText, ref int severity)
    {
        if (!double.TryParse(text.Replace(StringTable.dhd(), StringTable.dhe()), NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
        {
            return StringTable.dfl();
        }
        if (result >= stormThreshold)
        {
            severity = Math.Max(severity, 2);
            return stormText;
        }
        if (result >= unsettledThreshold)
        {
            severity = Math.Max(severity, 1);
            return unsettledText;
        }
        return quietText;
    }

    /// <summary>
    /// Reads only the prefix FormatXray produced: the dhb() band sets severity 2, the dhc() band
    /// sets 1, and any other prefix gives dgu() text with no change.
    /// </summary>
    private static string RateXray(string xray, ref int severity)
    {
        if (string.IsNullOrWhiteSpace(xray) || xray == StringTable.dfl())
        {
            return StringTable.dfl();
        }
        if (xray.StartsWith(StringTable.dhb(), StringComparison.OrdinalIgnoreCase))
        {
            severity = Math.Max(severity, 2);
            return StringTable.fda();
        }
        if (xray.StartsWith(StringTable.dhc(), StringComparison.OrdinalIgnoreCase))
        {
            severity = Math.Max(severity, 1);
            return StringTable.dha();
        }
        return StringTable.dgu();
    }

    private static string ReadXmlValue(string[] names, ref XmlHolder holder)
    {
        foreach (string localName in names)
        {
            // Descendants(string) converts the name to an XName with no namespace, so only
            // elements outside any namespace match. The first match is trimmed, and a null element
            // or value gives null text.
            string text = Enumerable.FirstOrDefault(holder.Document.Descendants(localName))?.Value?.Trim();
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
        }
        return StringTable.dfl();
    }

    /// <summary>
    /// Poor never changes. A high disturbance or a flare drops Good to Fair and any other level to
    /// Poor. Elevated conditions alone drop only Good to Fair.
    /// </summary>
    private static BandState Adjust(BandState level, ref ReportFlags flags)
    {
        if (level == BandState.Poor)
        {
            return BandState.Poor;
        }
        if (flags.AnyHigh || flags.HasFlare)
        {
            if (level == BandState.Good)
            {
                return BandState.Fair;
            }
            return BandState.Poor;
        }
        if (flags.IsElevated && level == BandState.Good)
        {
            return BandState.Fair;
        }
        return level;
    }

    /// <summary>
    /// Best at night, fair in the transition hours, and poor in daytime, before Adjust is applied.
    /// </summary>
    private static BandState NightLevel(ref ReportFlags flags)
    {
        return Adjust(flags.IsNight ? BandState.Good : (flags.IsTransition ? BandState.Fair : BandState.Poor), ref flags);
    }

    /// <summary>
    /// Good at night or in the transition hours, otherwise fair, before Adjust is applied.
    /// </summary>
    private static BandState DarkLevel(ref ReportFlags flags)
    {
        return Adjust(flags.IsNight || flags.IsTransition ? BandState.Good : BandState.Fair, ref flags);
    }

    /// <summary>
    /// At night the band is Fair regardless of flux. With no flux value the result skips Adjust:
    /// Poor if elevated, otherwise Fair. Below fairThreshold the band is Poor without adjustment.
    /// </summary>
    private static BandState FluxLevel(double goodThreshold, double fairThreshold, ref ReportFlags flags)
    {
        if (flags.IsNight)
        {
            return Adjust(BandState.Fair, ref flags);
        }
        if (double.IsNaN(flags.SolarFlux))
        {
            return flags.IsElevated ? BandState.Poor : BandState.Fair;
        }
        if (flags.SolarFlux >= goodThreshold)
        {
            return Adjust(BandState.Good, ref flags);
        }
        if (flags.SolarFlux >= fairThreshold)
        {
            return Adjust(BandState.Fair, ref flags);
        }
        return BandState.Poor;
    }

    /// <summary>
    /// Always Poor at night. Daytime Good needs flux at or above goodThreshold or sunspots at or
    /// above sunspotThreshold; Fair needs flux at or above fairThreshold or sunspots at or above
    /// 0.65 of sunspotThreshold. For example, with (120, 100, 65) at 14:00, flux 110 and sunspots
    /// 50 give Fair. K 4.3 leaves it Fair, while K 5 makes Adjust return Poor.
    /// </summary>
    private static BandState DaytimeLevel(double goodThreshold, double fairThreshold, double sunspotThreshold, ref ReportFlags flags)
    {
        if (flags.IsNight)
        {
            return BandState.Poor;
        }
        // Only when both inputs are missing does the elevated flag alone decide; one missing input
        // just drops out of the tests below.
        if (double.IsNaN(flags.SolarFlux) && double.IsNaN(flags.Sunspots))
        {
            return flags.IsElevated ? BandState.Poor : BandState.Fair;
        }
        bool good = (!double.IsNaN(flags.SolarFlux) && flags.SolarFlux >= goodThreshold) || (!double.IsNaN(flags.Sunspots) && flags.Sunspots >= sunspotThreshold);
        bool fair = (!double.IsNaN(flags.SolarFlux) && flags.SolarFlux >= fairThreshold) || (!double.IsNaN(flags.Sunspots) && flags.Sunspots >= sunspotThreshold * 0.65);
        if (good)
        {
            return Adjust(BandState.Good, ref flags);
        }
        if (fair)
        {
            return Adjust(BandState.Fair, ref flags);
        }
        return BandState.Poor;
    }
}
