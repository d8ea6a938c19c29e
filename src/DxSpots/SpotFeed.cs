/*
 * Queries several spot servers over raw TCP, parses each text line into a scored Spot and caches
 * the merged result. FetchSpotsAsync starts one QuerySiteAsync task per configured site, and each
 * task sends a greeting line and reads lines for a few seconds. ParseLine matches each line,
 * resolves the spotted call against the prefix table, derives band, source and mode, and sums
 * their scores. A line with no matching prefix or no listed band yields no spot. The merged list
 * is deduplicated, ranked, cut to 30 and stored under Gate, and GetCachedSpots reads it without
 * touching the network.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Themes.Fluent;
using App.Strings;

namespace DxSpots;

/// <summary>
/// Holds every piece of state as static fields, so all callers in the process share one cache and
/// one prefix table.
/// </summary>
internal static class SpotFeed

{
    /// <summary>
    /// Matches lines that start with "DX de" in any case. The spotter call may carry a trailing
    /// "-n" or "#" suffix, which is dropped. The frequency is 3 to 6 digits with an optional
    /// decimal part. The comment is matched lazily, so it stops at the whitespace before the first
    /// four digits followed by Z.
    /// </summary>
    private static readonly Regex LineRegex = new(@"^DX de\s+(?<spotter>[A-Z0-9/]+)(?:-\d*#?)?[:\s]+(?<freq>\d{3,6}(?:\.\d+)?)\s+(?<dx>[A-Z0-9/]+)\s+(?<comment>.*?)\s+(?<time>\d{4})Z", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Each entry gives the host, the port, a site label and a read window in seconds. The label is
    /// passed on with each spot and searched by SourceFrom for "RBN" and "CW".
    /// </summary>
    private static readonly IReadOnlyList<(string Host, int Port, string Site, int Seconds)> Sites = [
        ("PRIDARIO RALDATEC", 7300, "raldatec-pridario", 2),
        ("Netikon E2", 7300, "ALLIANCE_E2-EXPERIMENT", 2),
        ("Netikon M3", 7001, "ALLIANCE_M3", 1),
        ("Netikon M3", 7000, "ALLIANCE_M1", 1)
    ];

    /// <summary>
    /// The prefix table. Each entry maps a call prefix to an entity, a base score between 58 and
    /// 100 and a reason text. Several prefixes share one entity and reason. Order here does not
    /// matter, because lookups go through Ordered.
    /// </summary>
    private static readonly IReadOnlyList<PrefixEntry> Entities = [
        new(StringTable.LookupString1144(),StringTable.LookupString1145(),100,StringTable.LookupString1146()),new(StringTable.LookupString1147(),StringTable.LookupString1148(),98,StringTable.LookupString1149()),
        new(StringTable.LookupString1150(),StringTable.LookupString1148(),98,StringTable.LookupString1149()),new(StringTable.LookupString1151(),StringTable.LookupString1152(),96,StringTable.LookupString1153()),
        new(StringTable.LookupString1154(),StringTable.LookupString1155(),94,StringTable.LookupString1156()),new(StringTable.LookupString1157(),StringTable.LookupString1158(),92,StringTable.LookupString1159()),
        new(StringTable.LookupString1160(),StringTable.LookupString1161(),91,StringTable.LookupString1162()),new(StringTable.LookupString1163(),StringTable.LookupString1164(),90,StringTable.LookupString1165()),
        new(StringTable.LookupString376(),StringTable.LookupString377(),89,StringTable.LookupString1166()),new(StringTable.LookupString1167(),StringTable.LookupString1168(),88,StringTable.LookupString1169()),
        new(StringTable.LookupString1170(),StringTable.LookupString1171(),89,StringTable.LookupString1172()),new(StringTable.LookupString1173(),StringTable.LookupString1171(),89,StringTable.LookupString1172()),
        new(StringTable.LookupString1174(),StringTable.LookupString1175(),88,StringTable.LookupString1176()),new(StringTable.LookupString1177(),StringTable.LookupString1178(),87,StringTable.LookupString1179()),
        new(StringTable.LookupString1180(),StringTable.LookupString1181(),86,StringTable.LookupString1182()),new(StringTable.LookupString1183(),StringTable.LookupString1184(),86,StringTable.LookupString1185()),
        new(StringTable.LookupString1186(),StringTable.LookupString1187(),85,StringTable.LookupString1188()),new(StringTable.LookupString1189(),StringTable.LookupString1190(),85,StringTable.LookupString1191()),
        new(StringTable.LookupString1192(),StringTable.LookupString1193(),85,StringTable.LookupString1191()),new(StringTable.LookupString1194(),StringTable.LookupString1195(),84,StringTable.LookupString1196()),
        new(StringTable.LookupString1197(),StringTable.LookupString1198(),83,StringTable.LookupString1199()),new(StringTable.LookupString1200(),StringTable.LookupString1198(),83,StringTable.LookupString1199()),
        new(StringTable.LookupString1201(),StringTable.LookupString1202(),83,StringTable.LookupString1203()),new(StringTable.LookupString1204(),StringTable.LookupString1205(),82,StringTable.LookupString1206()),
        new(StringTable.LookupString1207(),StringTable.LookupString1205(),82,StringTable.LookupString1206()),new(StringTable.LookupString1208(),StringTable.LookupString1209(),82,StringTable.LookupString1210()),
        new(StringTable.LookupString1211(),StringTable.LookupString1212(),82,StringTable.LookupString1213()),new(StringTable.LookupString1214(),StringTable.LookupString1215(),82,StringTable.LookupString1216()),
        new(StringTable.LookupString1217(),StringTable.LookupString1218(),82,StringTable.LookupString1219()),new(StringTable.LookupString1220(),StringTable.LookupString1218(),82,StringTable.LookupString1219()),
        new(StringTable.LookupString1221(),StringTable.LookupString1222(),82,StringTable.LookupString1223()),new(StringTable.LookupString1224(),StringTable.LookupString1225(),82,StringTable.LookupString1226()),
        new(StringTable.LookupString1227(),StringTable.LookupString1228(),82,StringTable.LookupString1229()),new(StringTable.LookupString1230(),StringTable.LookupString385(),82,StringTable.LookupString1231()),
        new(StringTable.LookupString1232(),StringTable.LookupString385(),82,StringTable.LookupString1231()),new(StringTable.LookupString1233(),StringTable.LookupString1234(),82,StringTable.LookupString1235()),
        new(StringTable.LookupString1236(),StringTable.LookupString1237(),82,StringTable.LookupString1238()),new(StringTable.LookupString1239(),StringTable.LookupString1237(),82,StringTable.LookupString1238()),
        new(StringTable.LookupString1240(),StringTable.LookupString1241(),82,StringTable.LookupString1242()),new(StringTable.LookupString1243(),StringTable.LookupString1244(),82,StringTable.LookupString1245()),
        new(StringTable.LookupString1246(),StringTable.LookupString1247(),82,StringTable.LookupString1248()),new(StringTable.LookupString1249(),StringTable.LookupString1247(),82,StringTable.LookupString1248()),
        new(StringTable.LookupString1250(),StringTable.LookupString1251(),82,StringTable.LookupString1252()),new(StringTable.LookupString1253(),StringTable.LookupString1254(),82,StringTable.LookupString1255()),
        new(StringTable.LookupString1256(),StringTable.LookupString1257(),82,StringTable.LookupString1258()),new(StringTable.LookupString1259(),StringTable.LookupString1260(),82,StringTable.LookupString1261()),
        new(StringTable.LookupString1262(),StringTable.LookupString1260(),82,StringTable.LookupString1261()),new(StringTable.LookupString1263(),StringTable.LookupString1264(),88,StringTable.LookupString1265()),
        new(StringTable.LookupString398(),StringTable.LookupString1266(),76,StringTable.LookupString1267()),new(StringTable.LookupString1268(),StringTable.LookupString1269(),82,StringTable.LookupString1265()),
        new(StringTable.LookupString1270(),StringTable.LookupString1271(),82,StringTable.LookupString1265()),new(StringTable.LookupString1272(),StringTable.LookupString1273(),84,StringTable.LookupString1265()),
        new(StringTable.LookupString1274(),StringTable.LookupString1275(),72,StringTable.LookupString1276()),new(StringTable.LookupString1277(),StringTable.LookupString1278(),80,StringTable.LookupString1265()),
        new(StringTable.LookupString1279(),StringTable.LookupString1280(),84,StringTable.LookupString1265()),new(StringTable.LookupString1281(),StringTable.LookupString1282(),76,StringTable.LookupString1265()),
        new(StringTable.LookupString51(),StringTable.LookupString1283(),74,StringTable.LookupString1265()),new(StringTable.LookupString1284(),StringTable.LookupString1285(),82,StringTable.LookupString1265()),
        new(StringTable.LookupString1286(),StringTable.LookupString1287(),78,StringTable.LookupString1265()),new(StringTable.LookupString1288(),StringTable.LookupString1289(),68,StringTable.LookupString1276()),
        new(StringTable.LookupString1290(),StringTable.LookupString1291(),68,StringTable.LookupString1276()),new(StringTable.LookupString1292(),StringTable.LookupString1293(),66,StringTable.LookupString1276()),
        new(StringTable.LookupString1294(),StringTable.LookupString1295(),74,StringTable.LookupString1265()),new(StringTable.LookupString1296(),StringTable.LookupString1297(),70,StringTable.LookupString1276()),
        new(StringTable.LookupString1298(),StringTable.LookupString1299(),84,StringTable.LookupString1265()),new(StringTable.LookupString1300(),StringTable.LookupString1301(),72,StringTable.LookupString1265()),
        new(StringTable.LookupString1302(),StringTable.LookupString1303(),82,StringTable.LookupString1265()),new(StringTable.LookupString1304(),StringTable.LookupString1305(),74,StringTable.LookupString1265()),
        new(StringTable.LookupString1306(),StringTable.LookupString1307(),86,StringTable.LookupString1265()),new(StringTable.LookupString1308(),StringTable.LookupString1309(),70,StringTable.LookupString1276()),
        new(StringTable.LookupString1310(),StringTable.LookupString1311(),66,StringTable.LookupString1276()),new(StringTable.LookupString1312(),StringTable.LookupString1313(),58,StringTable.LookupString1276()),
        new(StringTable.LookupString1314(),StringTable.LookupString1315(),84,StringTable.LookupString1265()),new(StringTable.LookupString1316(),StringTable.LookupString1317(),76,StringTable.LookupString1265()),
        new(StringTable.LookupString1318(),StringTable.LookupString1319(),64,StringTable.LookupString1276()),new(StringTable.LookupString1320(),StringTable.LookupString1321(),58,StringTable.LookupString1276()),
        new(StringTable.LookupString1322(),StringTable.LookupString1323(),78,StringTable.LookupString1265()),new(StringTable.LookupString1324(),StringTable.LookupString1325(),66,StringTable.LookupString1276()),
        new(StringTable.LookupString1326(),StringTable.LookupString1327(),78,StringTable.LookupString1265()),new(StringTable.LookupString1328(),StringTable.LookupString1329(),84,StringTable.LookupString1265())
    ];

    /// <summary>
    /// Longest prefix first, so a more specific prefix wins over a shorter one that it also starts
    /// with. Among prefixes of equal length, the higher score is tried first. FindEntry relies on this
    /// order because it takes the first match.
    /// </summary>
    private static readonly IReadOnlyList<PrefixEntry> Ordered = Entities.OrderByDescending(x => x.Prefix.Length).ThenByDescending(x => x.Score).ToArray();

    /// <summary>
    /// Guards s_cache and s_cacheUtc together, so a reader never sees a new list paired with an old
    /// timestamp.
    /// </summary>
    private static readonly object Gate=new();
    /// <summary>
    /// The age within which FetchSpotsAsync returns the cached list instead of querying again,
    /// unless force is set.
    /// </summary>
    private static readonly TimeSpan CacheLifetime=TimeSpan.FromSeconds(15);
    /// <summary>
    /// Starts empty, so GetCachedSpots returns nothing and FetchSpotsAsync queries until the first
    /// fetch produces at least one spot.
    /// </summary>
    private static IReadOnlyList<Spot> s_cache=Array.Empty<Spot>();
    /// <summary>
    /// Set together with s_cache after each completed fetch.
    /// </summary>
    private static DateTimeOffset s_cacheUtc=DateTimeOffset.MinValue;

    /// <summary>
    /// Returns the last fetched list, but only while it is nonempty and at most five minutes old.
    /// This is a longer window than the 15 seconds FetchSpotsAsync allows before it queries again.
    /// It never starts a query.
    /// </summary>
    public static IReadOnlyList<Spot> GetCachedSpots()
    {
        lock (Gate) return s_cache.Count>0 && DateTimeOffset.UtcNow - s_cacheUtc <= TimeSpan.FromMinutes(5) ? s_cache : Array.Empty<Spot>();
    }

    /// <summary>
    /// Only the cache check and the cache store happen under the lock. The network queries run
    /// outside it, so two calls that arrive while the cache is stale each query every site.
    /// </summary>
    public static async Task<IReadOnlyList<Spot>> FetchSpotsAsync(bool force=false)

    {
        // A cached list that is empty never counts as fresh, so a fetch that found nothing is
        // retried on the next call.
        lock (Gate) if(!force && s_cache.Count>0 && DateTimeOffset.UtcNow-s_cacheUtc <= CacheLifetime) return s_cache;
        // All sites are queried at once, so the total wait is about the slowest site's connect
        // time plus its read window, not the sum of all sites.
        var tasks = Sites.Select(QuerySiteAsync).ToArray();
        // QuerySiteAsync turns each failure into an empty list, so WhenAll completes even when
        // some sites fail, and the flattened array holds whatever the others returned.
        var spots = (await Task.WhenAll(tasks)).SelectMany(x => x).ToArray();
        // Deduplicate globally while retaining the strongest item.
        spots = spots.GroupBy(x => x.DedupKey, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(x => x.Score).ThenByDescending(x => x.Utc).First())
            .OrderByDescending(x => x.Score).ThenByDescending(x => x.Utc).Take(30).ToArray();
        // The new list replaces the cache even when it is empty. GetCachedSpots then returns
        // nothing until a later fetch finds spots.
        lock (Gate) {s_cache=spots;s_cacheUtc=DateTimeOffset.UtcNow;}
        return spots;
    }

    /// <summary>
    /// Wraps QueryAsync so that a failing site, whether from a refused connection, the connect
    /// timeout or a read error, costs only its own spots.
    /// </summary>
    private static async Task<IReadOnlyList<Spot>> QuerySiteAsync((string Host, int Port, string Site, int Seconds) site)

    {
        try
        {
            // DX_CLUSTER_HOST, when set, names the host that serves every site on its own port.
            return await QueryAsync(Environment.GetEnvironmentVariable("DX_CLUSTER_HOST") ?? site.Host, site.Port, site.Site, site.Seconds);
        }
        catch (Exception ex)
        {
            // The error is logged and not rethrown, so one site's failure never faults the WhenAll
            // in FetchSpotsAsync.
            ErrorLog.LogError(ex);
            return Array.Empty<Spot>();
        }
    }

    /// <summary>
    /// Gets its result by connecting, sending one line, and parsing incoming lines until the time
    /// window ends, 80 spots are collected or the server closes the connection. Lines that do not
    /// parse do not count toward the 80.
    /// </summary>
    private static async Task<IReadOnlyList<Spot>> QueryAsync(string host, int port, string site, int seconds)

    {
        using var tcp=new TcpClient();
        // WaitAsync limits the connect to 3 seconds and throws a TimeoutException when it runs
        // out, which QuerySiteAsync catches.
        await tcp.ConnectAsync(host, port).WaitAsync(TimeSpan.FromSeconds(3));
        using var stream=tcp.GetStream();
        // At least 2000 ms. For the listed windows of 1 and 2 seconds, both give 2000.
        stream.ReadTimeout=Math.Max(2000, seconds*1000);
        stream.WriteTimeout=2000;
        // Send failures are logged inside SendLineAsync and not thrown, so reading still starts
        // after a failed send.
        await SendLineAsync(stream);
        // This token sets the read window, and it starts after the connect and the send.
        using var cts=new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        // leaveOpen is true, so disposing the reader leaves the stream to its own using
        // declaration.
        using var reader=new StreamReader(stream, Encoding.ASCII, false, 4096, true);
        var list=new List<Spot>();
        // A line that arrives after the window has ended is still parsed if its read was already
        // complete.
        while(!cts.IsCancellationRequested && list.Count<80)
        {
            string? line;
            // Cancellation ends the loop without an error, and the spots collected so far are
            // returned.
            try { line=await reader.ReadLineAsync(cts.Token); } catch(OperationCanceledException){break;}
            // A null line means the server closed the connection.
            if(line is null) break;
            var spot=ParseLine(line, site);
            if(spot is not null) list.Add(spot);
        }
        return list;
    }

    /// <summary>
    /// Writes a fixed ASCII line ending in CR LF and flushes it, so the server receives it before
    /// any read starts.
    /// </summary>
    private static async Task SendLineAsync(NetworkStream stream)

    {
        try { byte[] data=Encoding.ASCII.GetBytes("PRIDARIO\r\n"); await stream.WriteAsync(data); await stream.FlushAsync(); }
        catch (Exception ex) {ErrorLog.LogError(ex);}
    }

    /// <summary>
    /// Returns null when the line does not match the pattern, when the spotted call has no table
    /// prefix, when the frequency does not parse, or when it falls in no listed band.
    /// </summary>
    private static Spot? ParseLine(string line, string site)

    {
        var m=LineRegex.Match(line);
        if(!m.Success) return null;
        var freq=m.Groups["freq"].Value.Replace(',', '.');
        // The cleaned call is used both for the prefix lookup and as the spot's call.
        var call=CleanCall(m.Groups["dx"].Value);

        var entity=FindEntry(call);
        if(entity is null) return null;
        if(!double.TryParse(freq, NumberStyles.Float, CultureInfo.InvariantCulture, out var frequencyMhz)) return null;
        // BandFrom returns this same string for any frequency outside its ranges, so such spots
        // are dropped here.
        var band=BandFrom(frequencyMhz); if(band==StringTable.LookupString123()) return null; var mode=ModeFrom(m.Groups["comment"].Value);
        // The mode string is the trimmed and capped comment, so markers in the comment can decide
        // the source.
        var source=SourceFrom(frequencyMhz, mode, site);
        // Example: an entity scored 90, heard on 20m (4), with source "RBN" (3) and no mode marker
        // (0), scores 97.
        var score=entity.Score+BandScore(band)+SourceScore(source)+ModeScore(mode);
        // Values under 1000 are taken as MHz and scaled, so "14.074" gives 14074. A value such as
        // "14074" is already in kHz and kept as it is.
        var freqKhz=frequencyMhz<1000 ? frequencyMhz*1000 : frequencyMhz;
        const string interpolationSeparator=" · ";
        // Joins the entity's reason, the band and the source with " · " as separator.
        var reason=FormattableString.Invariant($"{entity.Reason}{interpolationSeparator}{band}{interpolationSeparator}{source}");
        var spotter=CleanCall(m.Groups["spotter"].Value);
        // The time comes from the whole raw line, and the zone comes from the spotter's call, not
        // from the spotted call.
        return new Spot(call, entity.Entity, band, freqKhz, source, TimeFrom(line), site, spotter, CqZoneFor(spotter), mode, score, reason);
    }

    /// <summary>
    /// Checks the groups in order, so the first group with a matching prefix wins. A call that
    /// matches none falls through to the last return.
    /// </summary>
    private static string CqZoneFor(string call)

    {
        var c=call.Trim().ToUpperInvariant();
        // The same string that BandFrom uses for an unknown band is returned for an empty call.
        if(string.IsNullOrWhiteSpace(c)) return StringTable.LookupString123();
        if(HasPrefix(c, StringTable.LookupString324(), StringTable.LookupString215(), StringTable.LookupString219(), StringTable.LookupString325(), StringTable.LookupString1082(), StringTable.LookupString1083(), StringTable.LookupString1084(), StringTable.LookupString1085())) return StringTable.LookupString205();
        if(HasPrefix(c, StringTable.LookupString322(), StringTable.LookupString323(), StringTable.LookupString1086(), StringTable.LookupString1087(), StringTable.LookupString1088(), StringTable.LookupString1089(), StringTable.LookupString1090(), StringTable.LookupString1091(), StringTable.LookupString1092())) return StringTable.LookupString206();
        if(HasPrefix(c, StringTable.LookupString326(), StringTable.LookupString1093(), StringTable.LookupString1094(), StringTable.LookupString1095(), StringTable.LookupString1096(), StringTable.LookupString1097(), StringTable.LookupString1098(), StringTable.LookupString1099(), StringTable.LookupString1100())) return StringTable.LookupString208();
        if(HasPrefix(c, StringTable.LookupString320(), StringTable.LookupString1101(), StringTable.LookupString1102(), StringTable.LookupString1103(), StringTable.LookupString1104(), StringTable.LookupString1105(), StringTable.LookupString1106(), StringTable.LookupString1107(), StringTable.LookupString1108(), StringTable.LookupString1109(), StringTable.LookupString1110(), StringTable.LookupString1111(), StringTable.LookupString1112(), StringTable.LookupString1113(), StringTable.LookupString1114())) return StringTable.LookupString209();
        if(HasPrefix(c, StringTable.LookupString1115(), StringTable.LookupString321(), StringTable.LookupString1116(), StringTable.LookupString1117(), StringTable.LookupString1118(), StringTable.LookupString1119(), StringTable.LookupString1120(), StringTable.LookupString1121())) return StringTable.LookupString210();
        return StringTable.LookupString207();
    }

    /// <summary>
    /// The comparison is case-sensitive, so callers uppercase the call before passing it.
    /// </summary>
    private static bool HasPrefix(string call, params string[] prefixes)=>prefixes.Any(p => call.StartsWith(p, StringComparison.Ordinal));

    /// <summary>
    /// Returns the prefix as stored in the table. When nothing matches, the input is returned
    /// unchanged, without trimming or uppercasing.
    /// </summary>
    public static string NormalizePrefix(string candidate) => FindEntry(candidate) is {} r ? r.Prefix : candidate;

    /// <summary>
    /// Returns the first entry in Ordered whose prefix starts the trimmed, uppercased candidate.
    /// Because Ordered is sorted longest prefix first, this is the longest match.
    /// </summary>
    private static PrefixEntry? FindEntry(string candidate)

    {
        var c=candidate.Trim().ToUpperInvariant();
        return Ordered.FirstOrDefault(x => c.StartsWith(x.Prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reduces a call written with slashes to its longest segment and drops every character that is
    /// not a letter or digit. For "A/BCDE/F" the result is "BCDE".
    /// </summary>
    private static string CleanCall(string call)

    {
        var c=call.Trim().ToUpperInvariant();
        // OrderByDescending is stable, so among segments of equal length the first one wins. When
        // every segment is empty, such as for "/", the original string is kept.
        if(c.Contains('/', StringComparison.Ordinal)) c=c.Split('/', StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).OrderByDescending(p => p.Length).FirstOrDefault()??c;
        // The '/' kept by this filter is only present when no split took place above.
        return new string(c.Where(ch => char.IsLetterOrDigit(ch) || ch=='/').ToArray());
    }

    /// <summary>
    /// Applies a replacement pattern from the string table to the trimmed comment and caps the
    /// result at 80 characters.
    /// </summary>
    private static string ModeFrom(string comment)

    {
        comment=Regex.Replace(comment.Trim(), StringTable.LookupString1122(), StringTable.LookupString150());
        return comment.Length<=80 ? comment : comment.Substring(0, 80);
    }

    private static string BandFrom(double frequency)

    {
        // The same scaling as in ParseLine, so 7.074 and 7074 both map to 40m.
        var khz=frequency<1000?frequency*1000:frequency;
        // Every range includes both ends. For example, 5357 kHz is in 5330–5410 and gives 60m.
        if(khz>=1800 && khz<=2000) return "160m";
        if(khz>=3500 && khz<=4000) return "80m";
        if(khz>=5330 && khz<=5410) return "60m";
        if(khz>=7000 && khz<=7300) return "40m";
        if(khz>=10100 && khz<=10150) return "30m";
        if(khz>=14000 && khz<=14350) return "20m";
        if(khz>=18068 && khz<=18168) return "17m";
        if(khz>=21000 && khz<=21450) return "15m";
        if(khz>=24890 && khz<=24990) return "12m";
        if(khz>=28000 && khz<=29700) return "10m";
        if(khz>=50000 && khz<=54000) return "6m";
        // This string marks an unknown band. ParseLine drops such spots.
        return StringTable.LookupString123();
    }

    /// <summary>
    /// Decides the source in a fixed order: "RBN" in the site label or comment, then the table
    /// markers found in the comment, then closeness to the listed frequencies, and last the site
    /// label.
    /// </summary>
    private static string SourceFrom(double frequencyMhz, string mode, string site)

    {
        var n=mode.ToUpperInvariant();
        // This is the only check that looks at the site label for "RBN". It also matches the
        // comment.
        if(site.Contains("RBN", StringComparison.OrdinalIgnoreCase) || n.Contains("RBN", StringComparison.Ordinal)) return "RBN";
        if(n.Contains(StringTable.LookupString1124(), StringComparison.Ordinal)) return StringTable.LookupString1124();
        if(n.Contains(StringTable.LookupString1125(), StringComparison.Ordinal)) return StringTable.LookupString1125();
        if(n.Contains(StringTable.LookupString921(), StringComparison.Ordinal)) return StringTable.LookupString921();
        if(n.Contains(StringTable.LookupString472(), StringComparison.Ordinal) || n.Contains(StringTable.LookupString1126(), StringComparison.Ordinal) || n.Contains(StringTable.LookupString1127(), StringComparison.Ordinal)) return StringTable.LookupString472();
        if(n.Contains(StringTable.LookupString471(), StringComparison.Ordinal)) return StringTable.LookupString471();
        var khz=frequencyMhz<1000?frequencyMhz*1000:frequencyMhz;
        // Each listed frequency is in kHz. For example, 14075.5 is 1.5 away from 14074 and
        // matches, while 14076.6 is 2.6 away and does not.
        var digital=Near(khz,1840) || Near(khz,3573) || Near(khz,5357) || Near(khz,7074) || Near(khz,10136) || Near(khz,14074) || Near(khz,18100) || Near(khz,21074) || Near(khz,24915) || Near(khz,28074) || Near(khz,50313);
        if(digital) return "RBN";
        // A site label without "CW" gets one source and a label with "CW" gets another. None of
        // the four configured labels contains "CW".
        if(!site.Contains("CW", StringComparison.OrdinalIgnoreCase)) return StringTable.LookupString574();
        return StringTable.LookupString471();
    }

    /// <summary>
    /// The 2.5 kHz tolerance includes its ends.
    /// </summary>
    private static bool Near(double actual,double expected)=>Math.Abs(actual-expected) <= 2.5;

    /// <summary>
    /// 160m, 80m, 60m and 6m get no band bonus.
    /// </summary>
    private static int BandScore(string band)=>band switch{"20m" or "17m" or "15m"=>4,"12m" or "10m"=>3,"40m" or "30m"=>2,_=>0};

    /// <summary>
    /// "RBN" and the string returned at the end of SourceFrom each add 3. The shared source that
    /// SourceFrom returns for its third marker group adds 2.
    /// </summary>
    private static int SourceScore(string source)=>source=="RBN" || source==StringTable.LookupString471() ? 3 : source==StringTable.LookupString472() ? 2 : 0;

    /// <summary>
    /// The first group is checked first, so a comment that matches both groups scores 6, not 10.
    /// With the top entity score of 100, the highest possible total is 100 + 4 + 3 + 6 = 113.
    /// </summary>
    private static int ModeScore(string mode)

    {
        var m=mode.ToUpperInvariant();
        if(m.Contains(StringTable.LookupString1128(), StringComparison.Ordinal) || m.Contains(StringTable.LookupString1129(), StringComparison.Ordinal)) return 6;
        if(m.Contains(StringTable.LookupString1130(), StringComparison.Ordinal) || m.Contains(StringTable.LookupString1131(), StringComparison.Ordinal) || m.Contains(StringTable.LookupString1132(), StringComparison.Ordinal)) return 4;
        return 0;
    }

    /// <summary>
    /// The line's hhmmZ time sets the time. Without one, or with digits outside 0–23 or 0–59, the
    /// current UTC time is used. The date is always today's UTC date, so a spot made just before
    /// midnight can appear to be in the future.
    /// </summary>
    private static DateTime TimeFrom(string raw)

    {
        // Searches the whole raw line and takes the leftmost four digits followed by Z, not only
        // the time group of LineRegex.
        var m=Regex.Match(raw, @"(?<h>\d{2})(?<mi>\d{2})Z", RegexOptions.IgnoreCase);
        if(!m.Success) return DateTime.UtcNow;
        var now=DateTime.UtcNow;
        // The group holds exactly two digits, so the parse cannot fail, and the value is at most
        // 99. The range check below catches values that are out of range.
        var h=int.Parse(m.Groups["h"].Value, CultureInfo.InvariantCulture);
        var mi=int.Parse(m.Groups["mi"].Value, CultureInfo.InvariantCulture);
        if(h>23 || mi>59) return now;
        return new DateTime(now.Year, now.Month, now.Day, h, mi, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// Score is the base that ParseLine adds the band, source and mode bonuses to, and Reason is
    /// the first part of the spot's reason text.
    /// </summary>
    private sealed record PrefixEntry(string Prefix,string Entity,int Score,string Reason);
}
