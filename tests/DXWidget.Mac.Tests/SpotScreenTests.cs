using System.Diagnostics;
using System.Reflection;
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
/// The spot screens and the worked log, through the window as the program builds it, with spots
/// from the cluster stand-in.
/// </summary>
public class SpotScreenTests
{
    /// <summary>
    /// The one call that every LiveSpotAsync line carries, so a test can pick its spot out of the
    /// whole feed.
    /// </summary>
    private static readonly string Call = StringTable.LookupString1174();

    public SpotScreenTests()
    {
        // xUnit builds a new instance for each test, so every saved file is deleted before each
        // test and none is carried from one test to the next.
        TestSetup.ClearSavedFiles();
        StandIns.Start();
    }

    private static async Task<DxSpot> LiveSpotAsync()
    {
        // The line is relayed before the fetch, and force skips the feed's fifteen-second cache,
        // which would otherwise hand back an earlier list.
        StandIns.SendSpots($"DX de DL1ABC:    14025.0  {Call}  CW 599   1201Z");
        var spots = await SpotFeed.FetchSpotsAsync(force: true);
        // Single fails the test if the call was dropped from the feed or appears more than once.
        return spots.Single(spot => spot.Callsign.Equals(Call, StringComparison.OrdinalIgnoreCase));
    }

    [AvaloniaFact]
    public async Task SpotReportRanksTheLiveSpotsAndNamesTheNearest()
    {
        await LiveSpotAsync();
        // A report with distinct bands, as one fetched from the solar stand-in has.
        ConditionsCache.SaveSolarConditions(PropagationReport.CreateDefault(DisplayLanguage.English) with
        {
            Bands = [new BandStatus(StringTable.dkk(), BandState.Good, ""), new BandStatus(StringTable.dog(), BandState.Fair, "")],
        });
        var window = new MainWindow();
        window.Show();

        Screen.Run(window, "ShowSpotReportAsync");
        var dialog = Screen.WaitForDialog(window);

        Assert.Equal(StringTable.gio(), dialog.Title);
        // At least one text block must show a call from the cached spots, tying the report to the
        // fetch above.
        Assert.Contains(Screen.Find<TextBlock>(dialog), text => SpotFeed.GetCachedSpots().Any(live => live.Callsign == text.Text));
        // The nearest-spot text names one of the live spots, the one ranked first.
        var nearest = Screen.Find<TextBox>(dialog).Single().Text!;
        // The text box holds a sentence, so the check is that some cached call appears inside it,
        // not that it equals one.
        Assert.Contains(SpotFeed.GetCachedSpots(), live => nearest.Contains(live.Callsign));
        dialog.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task SpotReportOpensBeforeAnySolarReport()
    {
        // With no report fetched yet, the report is read back from the chips, some of them blank.
        await LiveSpotAsync();
        var window = new MainWindow();
        window.Show();

        Screen.Run(window, "ShowSpotReportAsync");
        // Here the dialog is found by its title.
        var dialog = Screen.WaitForWindow(window, StringTable.gio());
        Assert.Contains(Screen.Find<TextBlock>(dialog), text => SpotFeed.GetCachedSpots().Any(live => live.Callsign == text.Text));
        dialog.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task FilterScreenSavesTheLevelAndRefreshFetchesAnew()
    {
        await LiveSpotAsync();
        var window = new MainWindow();
        window.Show();
        Screen.Run(window, "ShowBandFilterDialogAsync");
        var dialog = Screen.WaitForDialog(window);
        Assert.Equal(StringTable.LookupString2070(), dialog.Title);

        // The level list offers 0, 2, 5, 10 and 20; the stored level follows the choice.
        Screen.Find<ComboBox>(dialog).Single().SelectedIndex = 3;
        // Index 3 of the list 0, 2, 5, 10, 20 is 10, and the level is stored as soon as the
        // selection changes, before the dialog closes.
        Assert.Equal(10, ConfigFileStore.LoadLevel());

        // Refresh fetches the feed again and names the best spot.
        StandIns.SendSpots($"DX de DL3ABC:    21025.0  {StringTable.LookupString1144()}  CW 599   1203Z");
        Screen.Click(dialog, StringTable.LookupString2084());
        var watch = Stopwatch.StartNew();
        // Refresh opens a message while the filter dialog is still open, so the loop pumps the UI
        // dispatcher until the window owns two windows, giving up after ten seconds; the last one
        // is then taken as the message.
        while (window.OwnedWindows.Count < 2 && watch.Elapsed < TimeSpan.FromSeconds(10))
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        var message = window.OwnedWindows.Last();
        Assert.Equal(StringTable.LookupString2346(), message.Title);
        // The message must name the newly relayed call, which the list cached by LiveSpotAsync
        // does not hold.
        Assert.Contains(Screen.Find<TextBlock>(message), text => text.Text?.Contains(StringTable.LookupString1144(), StringComparison.OrdinalIgnoreCase) == true);
        message.Close();
        dialog.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task BandFilterKeepsItsTicksAndListsTheSpotsThatPass()
    {
        var other = StringTable.LookupString1177();
        StandIns.SendSpots($"DX de DL1ABC:    14025.0  {Call}  {StringTable.LookupString472()} 599   1201Z",
            $"DX de G4ABC:    7025.0  {other}  {StringTable.LookupString472()} 599   1202Z");
        await SpotFeed.FetchSpotsAsync(force: true);
        var window = new MainWindow();
        window.Show();
        string[] ticked = [StringTable.LookupString352() + StringTable.LookupString514(), StringTable.LookupString472()];

        Window OpenFilter()
        {
            Screen.Run(window, "ShowBandFilterDialogAsync");
            return Screen.WaitForWindow(window, StringTable.LookupString2070());
        }

        // Every box starts ticked; leaving one band and one mode ticked saves just those.
        var dialog = OpenFilter();
        // Check boxes whose Width is 190 are left out here and again after reopening, so both
        // checks cover the same boxes.
        var boxes = Screen.Find<CheckBox>(dialog).Where(box => box.Width != 190).ToArray();
        Assert.All(boxes, box => Assert.True(box.IsChecked));
        foreach (var box in boxes)
        {
            // Only boxes whose Content equals one of the two ticked strings stay ticked, and the
            // next opening reads back what closing saved.
            box.IsChecked = ticked.Contains(box.Content);
        }
        dialog.Close();

        dialog = OpenFilter();
        Assert.Equal(ticked, Screen.Find<CheckBox>(dialog).Where(box => box.IsChecked == true && box.Width != 190).Select(box => box.Content));
        var texts = Screen.Find<TextBlock>(dialog).Select(text => text.Text?.ToUpperInvariant()).ToArray();
        Assert.Contains(Call.ToUpperInvariant(), texts);
        // The spot at 14025 kHz is listed and the one at 7025 kHz is not, so the list follows the
        // saved ticks.
        Assert.DoesNotContain(other.ToUpperInvariant(), texts);
        dialog.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task FilterTableListsTheLiveSpotsOrOnlyThePinnedOne()
    {
        StandIns.SendSpots($"DX de G4ABC:    21030.0  {StringTable.LookupString1177()}  CW 599   1204Z");
        var spot = await LiveSpotAsync();
        var window = new MainWindow();

        async Task<string[]> CallsListed()
        {
            // An empty band and mode selection lets every spot through the band and mode filters.
            var load = (Task)Screen.Run(window, "LoadSpotsAsync", Array.Empty<string>(), Array.Empty<string>(), "")!;
            await load;
            // The cards are read by reflection: the task's Result holds them, and column 1 of each
            // card's Cells is taken as the call.
            var cards = (IEnumerable<object>)load.GetType().GetProperty("Result")!.GetValue(load)!;
            return cards.Select(card => ((IReadOnlyList<string>)card.GetType().GetProperty("Cells")!.GetValue(card)!)[1]).ToArray();
        }

        var all = await CallsListed();
        Assert.Contains(spot.Callsign, all);
        // A count above one shows that the spot relayed first is listed as well.
        Assert.True(all.Length > 1);

        // Storing the spot in the private field secondaryThemePanel pins it, and the next load
        // then lists that call alone.
        typeof(MainWindow).GetField("secondaryThemePanel", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(window, spot);
        Assert.Equal([spot.Callsign], await CallsListed());
    }

    [AvaloniaFact]
    public async Task MinuteAnnouncementStopsAtTheLicenceCheck()
    {
        await LiveSpotAsync();
        ConfigFileStore.SaveFlag(true);
        var window = new MainWindow();
        window.Show();

        // The timer handler is called directly with a null sender, and the sleep and RunJobs give
        // its asynchronous work time to reach the UI thread before the checks.
        Screen.Run(window, "OnMinuteTickAsync", null!, EventArgs.Empty);
        Thread.Sleep(1500);
        Dispatcher.UIThread.RunJobs();

        // The flag is on but no licence is active, so nothing is announced or counted.
        Assert.False(LicenseManager.HasActiveLicense());
        Assert.Empty(window.OwnedWindows);
        // The call is still below its daily limit, so it was never counted.
        Assert.True(DailyCallLimiter.IsBelowDailyLimit(Call));
        window.Close();
        ConfigFileStore.SaveFlag(false);
    }

    [AvaloniaFact]
    public void BlockedCallListScreenListsRemovesAndClears()
    {
        CallList.AddCall("DL1ABC");
        CallList.AddCall("F5XYZ");
        var window = new MainWindow();
        window.Show();

        Screen.Run(window, "ShowListDialogAsync");
        var dialog = Screen.WaitForDialog(window);
        var list = Screen.Find<ListBox>(dialog).Single();
        Assert.Contains("DL1ABC", list.ItemsSource!.Cast<string>());

        list.SelectedItem = "DL1ABC";
        // With DL1ABC selected, this button removes it from both the shown list and CallList.
        Screen.Click(dialog, StringTable.LookupString2382());
        Assert.DoesNotContain("DL1ABC", list.ItemsSource!.Cast<string>());
        Assert.False(CallList.IsListed("DL1ABC"));

        // This button takes out the rest, F5XYZ included.
        Screen.Click(dialog, StringTable.LookupString2384());
        Assert.False(CallList.IsListed("F5XYZ"));
        dialog.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task WorkedStatusOfASpotComesFromTheSavedLog()
    {
        var spot = await LiveSpotAsync();
        var window = new MainWindow();
        // The constructor deleted the saved log, so this first status is the one for an entity
        // that was never worked.
        Assert.Equal(StringTable.dly(), Screen.Run(window, "WorkedStatusFor", LogFile.LoadLog(), spot));

        // Builds an ADIF field from a name, the value's length and the value: for a name N and the
        // value 40m it gives "<N:3>40m ".
        string Tag(string name, string value) => $"<{name}:{value.Length}>{value} ";
        // The saved log holds a single record for the spot's entity and mode, on 40m and under a
        // different call.
        LogFile.SaveLog(LogFile.ParseAdif(
            Tag(Constants.ern(), "DL9XYZ") + Tag(Constants.ffx(), spot.Entity) + Tag(Constants.fki(), "40m") + Tag(Constants.fdh(), spot.Mode) + Constants.fkg()));

        // After a restart, the entity is worked on another band only.
        var again = new MainWindow();
        // LoadLog reads the log back from the saved file, and the fresh window stands in for a
        // restart.
        Assert.Equal(StringTable.dlv(), Screen.Run(again, "WorkedStatusFor", LogFile.LoadLog(), spot));
    }
}
