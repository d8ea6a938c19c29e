using App.Strings;
using DxSpots;

namespace DXWidget.Mac.Tests;

/// <summary>
/// The spot feed against the cluster stand-in. Calls are kept only when they start with one of the
/// feed's entity prefixes, which are placeholders here (StringTable.LookupString1144 and so on).
/// </summary>
public class SpotFeedTests
{
    public SpotFeedTests() => StandIns.Start();

    [Fact]
    public async Task SpotsAreParsedScoredDeduplicatedAndCached()
    {
        string first = StringTable.LookupString1163(), second = StringTable.LookupString1167(), rbn = StringTable.LookupString1170();
        StandIns.SendSpots(
            $"DX de DL1ABC:    14025.0  {first}  CW 599         0901Z",
            $"DX de G4XYZ:     14027.0  {first}  CW 579         0915Z",
            $"DX de K1ABC:      7012.5  {second}  CW 579         2599Z",
            $"DX de VE3ABC-#:  18080.0  {rbn}  CW 24 dB        0910Z",
            "DX de JA1ABC:    28495.0  JA1XYZ  SSB 59          0908Z",
            "not a spot line");

        var spots = await SpotFeed.FetchSpotsAsync(force: true);

        // One spot per entity and band, the newer of two equal scores; unknown calls are dropped.
        var kept = spots.Where(spot => spot.Callsign.StartsWith(first, StringComparison.OrdinalIgnoreCase)).ToList();
        var spot = Assert.Single(kept);
        Assert.Equal(new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, 9, 15, 0, DateTimeKind.Utc), spot.Utc);
        Assert.Equal("20m", spot.Band);
        Assert.Equal(14027.0, spot.FrequencyKhz);
        Assert.DoesNotContain(spots, item => item.Callsign == "JA1XYZ");
        // A time the line cannot hold does not drop the line: it is taken as now.
        Assert.InRange(DateTime.UtcNow - spots.Single(item => item.Callsign.Equals(second, StringComparison.OrdinalIgnoreCase)).Utc, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        // A reverse-beacon spotter (CALL-#) parses too.
        Assert.Contains(spots, item => item.Callsign.Equals(rbn, StringComparison.OrdinalIgnoreCase) && item.Spotter == "VE3ABC");
        Assert.True(spots.Count <= 30);
        Assert.Equal(spots.OrderByDescending(item => item.Score).ThenByDescending(item => item.Utc), spots);

        // Within fifteen seconds a fetch answers from the cache, without asking the cluster.
        StandIns.SendSpots($"DX de DL2ABC:    21020.0  {StringTable.LookupString1173()}  CW 599   0930Z");
        Assert.Same(spots, await SpotFeed.FetchSpotsAsync());
        Assert.Contains(await SpotFeed.FetchSpotsAsync(force: true), item => item.Callsign.Equals(StringTable.LookupString1173(), StringComparison.OrdinalIgnoreCase));
    }
}
