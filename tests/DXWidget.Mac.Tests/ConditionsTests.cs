using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;
using App.Awards;
using App.Strings;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using DxSpots;
using PRIDARIO.DXWidget.Mac;

namespace DXWidget.Mac.Tests;

/// <summary>
/// The solar report, home location, weather and contests against the web stand-ins, and the rules
/// the propagation screens compute with.
/// </summary>
public class ConditionsTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this setup runs before every test.
    /// </summary>
    public ConditionsTests()
    {
        TestSetup.ClearSavedFiles();
        StandIns.Start();
        // Only Berlin lists the loopback addresses, so an address lookup from this machine answers
        // Berlin. Lausanne is reachable only through a name search.
        StandIns.WriteData("places.json", """
            [ { "name": "Lausanne", "country": "CH", "lat": 46.5197, "lon": 6.6323 },
              { "name": "Berlin", "country": "DE", "lat": 52.52, "lon": 13.405, "ip": ["127.0.0.1", "::1"] } ]
            """);
        StandIns.WriteData("weather.json", """
            [ { "lat": 46.5197, "lon": 6.6323,
                "current": { "code": 95, "temperature": 18.2, "humidity": 76, "wind": 22, "gust": 61, "precipitation": 4.2, "direction": 200 },
                "hourly": { "code": [95, 96], "gust": [64, 78], "precipitation": [4.2, 6.1], "instability": [900, 1350] } },
              { "lat": 52.52, "lon": 13.405,
                "current": { "code": 1, "temperature": 4.5, "humidity": 60, "wind": 8, "gust": 12, "precipitation": 0, "direction": 250 },
                "hourly": { "code": [1, 2], "gust": [12, 14], "precipitation": [0, 0], "instability": [0, 0] } } ]
            """);
    }

    /// <summary>
    /// The null-forgiving lookup means a missing control shows up as a NullReferenceException at
    /// first use, not as an assertion failure.
    /// </summary>
    private static T Named<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    [AvaloniaFact]
    public void SolarReportIsShownCachedAndKeptWhileTheServiceIsDown()
    {
        // Both times are past, so both rows are kept, ordered oldest first. The summary takes the
        // newest values, sfi 133 and sunspots 91, so the older 120 and 80 must never appear.
        StandIns.WriteData("solar.json", """
            [ { "time": "2026-01-01T00:00:00Z", "sfi": 120, "sunspots": 80, "a": 20, "k": 5, "xray": 2.0e-6 },
              { "time": "2026-01-02T00:00:00Z", "sfi": 133, "sunspots": 91, "a": 8, "k": 2, "xray": 1.0e-6 } ]
            """);
        var window = new MainWindow();
        window.Show();

        // The reload timer's handler fetches the report.
        Screen.Run(window, "OnReloadTickAsync", null, EventArgs.Empty);
        // The fetch runs asynchronously, so the test waits for the text before asserting.
        Screen.WaitUntil(() => Named<TextBlock>(window, "dateText").Text == "133");
        Assert.Equal("133", Named<TextBlock>(window, "dateText").Text);
        Assert.Equal("91", Named<TextBlock>(window, "countdownText").Text);
        Assert.Equal(StringTable.dkk(), Named<TextBlock>(window, "scoreLabelOne").Text);
        Assert.Equal("133", ConditionsCache.LoadSolarConditions().Sfi);

        // With the service down the report shown stays, and the next start shows the cached one.
        File.Delete(Path.Combine(StandIns.DataFolder, "solar.json"));
        Screen.Run(window, "OnReloadTickAsync", null, EventArgs.Empty);
        // The pause and the queued UI jobs give the failed fetch time to finish, so the next check
        // sees any change it would make to the screen.
        Thread.Sleep(2000);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("133", Named<TextBlock>(window, "dateText").Text);
        window.Close();
        // This window is never shown and the service is still down, so its "133" can only come
        // from the cache.
        var again = new MainWindow();
        Assert.Equal("133", Named<TextBlock>(again, "dateText").Text);
    }

    [AvaloniaFact]
    public void HomeLocationIsGeocodedSavedShownAndClearedByBlankInput()
    {
        var window = new MainWindow();
        window.Show();

        // Runs the location prompt with the given text, confirms it, and waits until the whole
        // change has completed.
        void Answer(string text)
        {
            // The hub's location button opens the location prompt.
            var change = (Task)Screen.Run(window, "ChangeLocationAsync")!;
            Screen.WaitUntil(() => window.OwnedWindows.Count > 0);
            var prompt = window.OwnedWindows[0];
            Screen.Find<TextBox>(prompt).Single().Text = text;
            Screen.Click(prompt, StringTable.LookupString686());
            Screen.WaitUntil(() => change.IsCompleted);
        }

        // The place search matches when the query contains a place's name, ignoring case, so
        // "lausanne" finds Lausanne and not Berlin.
        Answer("lausanne");
        Assert.Contains("Lausanne", Named<TextBlock>(window, "hourLabelTwo").Text);
        Assert.Contains("Lausanne", LocationResolver.GetCachedCity());
        var saved = LocationResolver.ResolveLocationAsync().GetAwaiter().GetResult();
        Assert.Equal((46.5197, 6.6323), (saved.Latitude, saved.Longitude));

        // Blank input clears the saved home location instead of searching.
        Answer("  ");
        Assert.DoesNotContain("Lausanne", LocationResolver.GetCachedCity());
        window.Close();
    }

    [Fact]
    public async Task WeatherAlertFollowsTheHomeLocationAndUnits()
    {
        LocationResolver.SaveLocation(new GeoPoint(46.52, 6.63, "Lausanne"));
        var storm = await WeatherClient.GetWeatherAsync(UnitSystem.Metric);
        Assert.Equal(Constants.AlertActive(), storm.Level);
        Assert.Equal(Constants.SevereSubtitle(), storm.Horizon);
        Assert.Contains("Lausanne", storm.Place);

        var imperial = await WeatherClient.GetWeatherAsync(UnitSystem.Imperial);
        Assert.Equal(Constants.SevereSubtitleImperial(), imperial.Horizon);
        Assert.StartsWith(Constants.SummaryImperialStart(), imperial.WeatherLine);

        // Berlin's clear codes give the clear level.
        LocationResolver.SaveLocation(new GeoPoint(52.5, 13.4, "Berlin"));
        Assert.Equal(Constants.AlertClear(), (await WeatherClient.GetWeatherAsync(UnitSystem.Metric)).Level);
    }

    [AvaloniaFact]
    public void CurrentWeatherIsShownWhenTheForecastFails()
    {
        // Without hourly arrays the forecast fails while the current observation still answers.
        StandIns.WriteData("weather.json", """
            [ { "lat": 46.5197, "lon": 6.6323, "current": { "code": 1, "temperature": 18.2, "humidity": 76, "wind": 36, "direction": 200 } } ]
            """);
        // The forecast fails because this entry has no hourly data. The current observation turns
        // 36 km/h into 10.0 m/s. With no hourly code it falls back to the current code 1, which
        // gets no rain or thunder symbol.
        LocationResolver.SaveLocation(new GeoPoint(46.52, 6.63, "Lausanne"));
        var window = new MainWindow();
        window.Show();
        var shown = Named<TextBlock>(window, "hourLabelFour");
        Screen.WaitUntil(() => shown.Text?.Contains(Constants.CurrentSourceNote()) == true);
        Assert.Contains(Constants.CurrentClearTitle(), shown.Text);
        window.Close();
    }

    [Fact]
    public void WeatherCacheIsDroppedAfterTwoHours()
    {
        var alert = new WeatherAlert("level", "#123456", "summary", "horizon", "details", "line", "place");
        ConditionsCache.SaveWeatherSummary(alert);
        Assert.Equal(alert, ConditionsCache.LoadWeatherSummary());
        // Single fails the test unless exactly one cache file matches.
        var cache = Directory.GetFiles(Path.GetDirectoryName(AppLog.LogFilePath)!, Constants.fcn()).Single();
        var saved = JsonNode.Parse(File.ReadAllText(cache))!;
        // 7300 s is 2 h 1 min 40 s, just past the two-hour limit of 7200 s.
        saved[Constants.fcd()] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 7300;
        File.WriteAllText(cache, saved.ToJsonString());
        Assert.Null(ConditionsCache.LoadWeatherSummary());
    }

    [AvaloniaFact]
    public void ContestScreenListsTheComingContestsAndOpensTheirRules()
    {
        // Past Sprint ended in 2020 and Coming Sprint starts in 2030, so only the coming one is
        // listed.
        StandIns.WriteData("contests.json", """
            { "source": "calendar", "sourceUrl": "http://localhost/calendar",
              "contests": [ { "name": "Past Sprint", "start": "2020-01-01T00:00:00Z", "end": "2020-01-02T00:00:00Z", "mode": "CW", "bands": "40m" },
                            { "name": "Coming Sprint", "start": "2030-01-01T00:00:00Z", "end": "2030-01-02T00:00:00Z", "mode": "CW", "bands": "40m", "url": "http://localhost/rules" } ] }
            """);
        var window = new MainWindow();
        window.Show();
        Screen.Run(window, "ShowContestsAsync");
        Screen.WaitUntil(() => window.OwnedWindows.Count > 0);
        var texts = Screen.Find<TextBlock>(window.OwnedWindows[0]).Select(text => text.Text ?? "").ToList();
        Assert.Contains(texts, text => text.Contains("Coming Sprint"));
        Assert.DoesNotContain(texts, text => text.Contains("Past Sprint"));

        // The rules button opens the selected contest's rules page.
        var rules = Screen.Find<Button>(window.OwnedWindows[0]).Single(button => (string?)button.Content == StringTable.LookupString2267());
        // The click is only recorded, not opened, and it must yield exactly the contest's url.
        Assert.Equal(["http://localhost/rules"], TestSetup.PagesOpenedDuring(() => rules.RaiseEvent(new RoutedEventArgs(Button.ClickEvent))));
        window.OwnedWindows[0].Close();
        window.Close();
    }

    [Fact]
    public void GridBearingAndDistanceMaths()
    {
        // J and N give 0° E, 40° N. 5 and 8 add 10° and 8°. t adds 19 × 5′ and d adds 3 × 2.5′.
        // The centre of that subsquare is 11.625°, 48.146°.
        var (latitude, longitude) = ((double, double))Screen.Run(typeof(MainWindow), "FromMaidenheadGrid", "JN58td")!;
        Assert.Equal(48.146, latitude, 2);
        Assert.Equal(11.625, longitude, 2);
        // 193.405° east of −180 gives J, 6 and q (16 × 5′). 142.52° north of −90 gives O, 2 and m
        // (12 × 2.5′).
        Assert.Equal("JO62qm", Screen.Run(typeof(MainWindow), "ToMaidenheadGrid", 52.52, 13.405));
        // A locator that is not one falls back to the centre of what it holds, never throws.
        Assert.Equal((-35.0, -90.0), ((double, double))Screen.Run(typeof(MainWindow), "FromMaidenheadGrid", "efz")!);
        // An empty locator gives the origin.
        Assert.Equal((0.0, 0.0), ((double, double))Screen.Run(typeof(MainWindow), "FromMaidenheadGrid", "")!);
        // Berlin to New York: about 6385 km, initial bearing about 296 degrees.
        Assert.InRange((double)Screen.Run(typeof(MainWindow), "CalculateDistance", 52.52, 13.405, 40.7128, -74.006)!, 6375, 6395);
        // Precision 0 rounds to whole degrees, so anything from 295.5 to 296.5 passes.
        Assert.Equal(296.0, (double)Screen.Run(typeof(MainWindow), "CalculateBearing", 52.52, 13.405, 40.7128, -74.006)!, 0);
    }

    [AvaloniaFact]
    public void BandScoresFollowStateAndGeomagneticIndices()
    {
        var window = new MainWindow();
        // Builds the default English report with the given K index, A at 5, and one band per
        // state. It then scores the bands at a fixed noon so the time of day stays the same.
        IEnumerable<(string, int, string, string)> Rows(string k) =>
            ((IEnumerable<(string, int, string, string)>)Screen.Run(window, "GetSummaryRows",
                PropagationReport.CreateDefault(DisplayLanguage.English) with
                {
                    K = k,
                    A = "5",
                    Bands = [new BandStatus("good", BandState.Good, ""), new BandStatus("fair", BandState.Fair, ""), new BandStatus("poor", BandState.Poor, "")],
                },
                null, new DateTime(2026, 6, 1, 12, 0, 0))!).ToList();

        // With K at 1 the scores must follow the band states in order.
        var quiet = Rows("1").ToDictionary(row => row.Item1, row => row.Item2);
        Assert.True(quiet["good"] > quiet["fair"] && quiet["fair"] > quiet["poor"]);
        // A K index of 5 takes 28 points off every band, down to zero at most.
        var storm = Rows("5").ToDictionary(row => row.Item1, row => row.Item2);
        // Math.Max keeps the expected value at zero when the good band scores below 28.
        Assert.Equal(Math.Max(0, quiet["good"] - 28), storm["good"]);
    }
}
