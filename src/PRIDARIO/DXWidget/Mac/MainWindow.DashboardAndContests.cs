/*
 * Builds three modal dialogs on the main window. Each one gets a dialog window from
 * CreateDialogWindow, fills a Canvas with controls placed at absolute coordinates, and awaits
 * ShowDialog with this window as owner. The dashboard gathers location, solar info, a selected
 * spot and a band report before any layout. The contests dialog loads contest data and wires list
 * selection to a state object. The status overview reads license, log, config and identity stores
 * into a header row above a scrollable grid of fixed detail cards. Each dialog keeps its own state
 * in a small helper object whose methods serve as the button handlers.
 */
#nullable enable

using System;
using System.Linq;
using System.Threading.Tasks;
using App.Strings;
using Avalonia.Controls;
using Avalonia.Media;
using DxSpots;
namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    /// <summary>
    /// The location is awaited first, so nothing is built until FetchLocationAsync completes. The
    /// solar info, spot and band report are then computed synchronously, and the band report is
    /// built from both the info and the location.
    /// </summary>
    private async Task ShowDashboardAsync()
    {
        var dialogData = new DialogData();
        // dialogData carries the owner and, once assigned below, the window. Its LoadAsync and
        // CloseWindow methods become the button handlers, so they act on this same object.
        dialogData.owner = this;

        GeoLocation location = await FetchLocationAsync();
        SolarData info = BuildCurrentInfo();
        WeatherAlert spot = BuildSelectedSpot();
        TileModel tile = BuildBandReport(info, location);

        dialogData.window = CreateDialogWindow(StringTable.LookupString2243(), 680d, 520d, null);

        var canvas = new Canvas();
        canvas.Background = Brush.Parse(StringTable.LookupString188());
        dialogData.window.Content = canvas;

        AddLabel(canvas, StringTable.LookupString2244(), 18d, 16d, 360d, 28d, StringTable.LookupString2245(), 21d, FontWeight.Bold);
        // The subtitle joins a looked-up prefix, the city, a separator and the Maidenhead grid
        // computed from the latitude and longitude.
        AddLabel(canvas, StringTable.LookupString2064() + location.City + StringTable.LookupString2246() + ToMaidenheadGrid(location.Latitude, location.Longitude), 20d, 52d, 620d, 22d, StringTable.LookupString119(), 11d, FontWeight.Normal);

        // Only the text before the first '/' of TileText is shown, trimmed, so "A / B" becomes
        // "A". If there is no '/', Split returns the whole string and it is shown unchanged.
        AddInfoCard(canvas, 20d, 86d, 150d, language == DisplayLanguage.English ? StringTable.LookupString2248() : StringTable.LookupString2247(), tile.TileText.Split('/')[0].Trim());
        AddInfoCard(canvas, 184d, 86d, 204d, language == DisplayLanguage.English ? StringTable.LookupString2250() : StringTable.LookupString2249(), tile.BandAdvice);
        // Each of the three values falls back in turn: first info's field, then the current text
        // of a main-window control, then a looked-up default. When info is null, the main-window
        // controls supply all three.
        AddInfoCard(canvas, 402d, 86d, 238d, StringTable.LookupString2251(),
            $"{info?.HfSummary ?? matchLabelEight.Text ?? StringTable.LookupString123()}{StringTable.LookupString2252()}{info?.Sfi ?? dateText.Text ?? StringTable.LookupString123()}{StringTable.LookupString2253()}{info?.K ?? kIndexBlock.Text ?? StringTable.LookupString123()}");

        // The five column widths sum to 632 (130+74+170+90+168). Starting at x 20, the table ends
        // at 652 inside the 680-wide window. Rows come from tile.Rows, mapped through a cached
        // delegate.
        AddTable(canvas, 20d, 164d,
            new[]
            {
                new AxisLabel(StringTable.LookupString2254(), 130d),
                new AxisLabel(StringTable.LookupString912(), 74d),
                new AxisLabel(language == DisplayLanguage.English ? StringTable.LookupString721() : StringTable.LookupString720(), 170d),
                new AxisLabel(language == DisplayLanguage.English ? StringTable.LookupString1788() : StringTable.LookupString1787(), 90d),
                new AxisLabel(language == DisplayLanguage.English ? StringTable.LookupString606() : StringTable.LookupString605(), 168d)
            },
            tile.Rows.Select(DelegateCache.Instance.BuildReportRow).ToArray(),
            32d,
            6);

        // The text box runs from y 408 to 482 (408+74), within the 520-high window. Its text is
        // built from both the solar info and the selected spot.
        AddTextBox(canvas, FormatClipboardText(info, spot), 20d, 408d, 420d, 74d);

        // The two buttons sit at the same top (452) and leave a 24-unit gap (456+80=536, next at
        // 560), right of the text box (20+420=440).
        AddActionButton(canvas, 456d, 452d, 80d, language == DisplayLanguage.English ? StringTable.LookupString1981() : StringTable.LookupString1980(), dialogData.LoadAsync);
        AddActionButton(canvas, 560d, 452d, 96d, StringTable.LookupString686(), dialogData.CloseWindow);

        // The method completes only when the dialog is closed.
        await dialogData.window.ShowDialog(this);
    }

    /// <summary>
    /// Controls are created and stored on contestState before any data loads, because ShowDetails
    /// and the selection handler read ReportList and FilterText from it. Contest data is awaited
    /// before the dialog is shown.
    /// </summary>
    private async Task ShowContestsAsync()
    {
        var contestState = new ContestState();
        contestState.HostWindow = CreateDialogWindow(language == DisplayLanguage.English ? StringTable.LookupString2256() : StringTable.LookupString2255(), 680d, 500d, null);

        // Unlike the dashboard, this canvas is given a size equal to the window's 680 by 500.
        var canvas = new Canvas
        {
            Width = 680d,
            Height = 500d,
            Background = Brush.Parse(StringTable.LookupString170())
        };
        contestState.HostWindow.Content = canvas;

        AddLabel(canvas, language == DisplayLanguage.English ? StringTable.LookupString2258() : StringTable.LookupString2257(), 18d, 16d, 340d, 28d, StringTable.LookupString140(), 20d, FontWeight.Bold);
        // The label is kept in a variable because its text is replaced with a description of the
        // snapshot once the contests have loaded.
        TextBlock summaryText = AddLabel(canvas, language == DisplayLanguage.English ? StringTable.LookupString2260() : StringTable.LookupString2259(), 20d, 52d, 630d, 34d, StringTable.LookupString119(), 10d, FontWeight.Bold);

        contestState.ReportList = new ListBox
        {
            Width = 640d,
            Height = 260d,
            Background = Brush.Parse(StringTable.LookupString181()),
            Foreground = Brush.Parse(StringTable.LookupString182()),
            BorderBrush = Brush.Parse(StringTable.LookupString2261()),
            FontSize = 11d
        };
        Canvas.SetLeft(contestState.ReportList, 20d);
        Canvas.SetTop(contestState.ReportList, 92d);
        canvas.Children.Add(contestState.ReportList);

        // This read-only, wrapping box holds the detail text. Its starting text is replaced either
        // by ShowDetails or by the empty-list message.
        contestState.FilterText = new TextBox
        {
            Width = 640d,
            Height = 66d,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Background = Brush.Parse(StringTable.LookupString181()),
            Foreground = Brush.Parse(StringTable.LookupString182()),
            BorderBrush = Brush.Parse(StringTable.LookupString2261()),
            Text = language == DisplayLanguage.English ? StringTable.LookupString2263() : StringTable.LookupString2262()
        };
        Canvas.SetLeft(contestState.FilterText, 20d);
        Canvas.SetTop(contestState.FilterText, 364d);
        canvas.Children.Add(contestState.FilterText);

        // No exception is caught here, so a failure from GetContestsAsync propagates out of this
        // method before the dialog is shown.
        contestState.Source = await ContestService.GetContestsAsync();
        summaryText.Text = DescribeSnapshot(contestState.Source);
        // Only the first eight contests are kept; with fewer, all are kept. The list shows
        // descriptions of Reports rather than Source, so a list index matches a position in
        // Reports.
        contestState.Reports = contestState.Source.Contests.Take(8).ToList();
        contestState.ReportList.ItemsSource = contestState.Reports.Select(DelegateCache.Instance.DescribePeriod).ToList();
        // The handler is attached before the first selection is set below.
        contestState.ReportList.SelectionChanged += contestState.HandleSelectionChanged;

        // With no contests, nothing is selected and the detail box gets a separate looked-up
        // message in place of details.
        if (contestState.Reports.Count > 0)
        {
            contestState.ReportList.SelectedIndex = 0;
            contestState.ShowDetails();
        }
        else
        {
            contestState.FilterText.Text = language == DisplayLanguage.English ? StringTable.LookupString2265() : StringTable.LookupString2264();
        }

        // The three buttons share top 452 and end at 458, 556 and 656 (374+84, 470+86, 572+84).
        // That leaves gaps of 12 and 16, and the last button ends 24 short of the 680 edge.
        AddActionButton(canvas, 374d, 452d, 84d, language == DisplayLanguage.English ? StringTable.LookupString2267() : StringTable.LookupString2266(), contestState.OpenRulesLink);
        AddActionButton(canvas, 470d, 452d, 86d, StringTable.LookupString2268(), contestState.OpenSourceLink);
        AddActionButton(canvas, 572d, 452d, 84d, StringTable.LookupString686(), contestState.CloseWindow);

        await contestState.HostWindow.ShowDialog(this);
    }

    /// <summary>
    /// logWindow only holds the dialog so that its CloseWindow can serve the Close button.
    /// </summary>
    private async Task ShowStatusOverviewAsync()
    {
        var logWindow = new LogWindow();
        logWindow.Dialog = CreateDialogWindow(language == DisplayLanguage.English ? StringTable.LookupString2270() : StringTable.LookupString2269(), 820d, 700d, null);

        var canvas = new Canvas();
        canvas.Background = Brush.Parse(StringTable.LookupString170());
        logWindow.Dialog.Content = canvas;

        AddLabel(canvas, language == DisplayLanguage.English ? StringTable.LookupString2135() : StringTable.LookupString2134(), 24d, 18d, 740d, 32d, StringTable.LookupString140(), 23d, FontWeight.Bold);
        AddLabel(canvas, language == DisplayLanguage.English ? StringTable.LookupString2272() : StringTable.LookupString2271(), 26d, 52d, 760d, 24d, StringTable.LookupString119(), 11d, FontWeight.Bold);

        // Status row
        DrawHeaderBox(canvas, 26d, 86d, 152d, StringTable.LookupString132(),
            GetConnectionText(LicenseManager.ReadCurrentLicense()),
            LicenseManager.HasActiveLicense() ? StringTable.LookupString140() : StringTable.LookupString306());
        // Both the status text and its color test QsoCount > 0, each through its own LoadLog call.
        // The config box below does the same with two LoadFlag calls.
        DrawHeaderBox(canvas, 190d, 86d, 152d, StringTable.LookupString1923(),
            EntryRepository.LoadLog().QsoCount > 0
                ? (language == DisplayLanguage.English ? StringTable.LookupString2276() : StringTable.LookupString2275())
                : (language == DisplayLanguage.English ? StringTable.LookupString2274() : StringTable.LookupString2273()),
            EntryRepository.LoadLog().QsoCount > 0 ? StringTable.LookupString140() : StringTable.LookupString77());
        DrawHeaderBox(canvas, 354d, 86d, 152d, language == DisplayLanguage.English ? StringTable.LookupString2278() : StringTable.LookupString2277(),
            ConfigFileStore.LoadFlag() ? StringTable.LookupString2280() : StringTable.LookupString2279(),
            ConfigFileStore.LoadFlag() ? StringTable.LookupString140() : StringTable.LookupString306());

        // A null or empty callsign is replaced by a looked-up default text.
        string callsign = IdentityStore.LoadIdentity();
        DrawHeaderBox(canvas, 518d, 86d, 278d, StringTable.LookupString212(),
            callsign != null && callsign.Length > 0 ? callsign : StringTable.LookupString1906(),
            StringTable.LookupString303());

        // The viewer spans y 136 to 622 (136+486), which leaves room for the Close button at 646.
        var scroll = new ScrollViewer
        {
            Width = 772d,
            Height = 486d,
            Background = Brush.Parse(StringTable.LookupString2113())
        };
        Canvas.SetLeft(scroll, 24d);
        Canvas.SetTop(scroll, 136d);

        // A Canvas does not size itself to its children, so this fixed height is what the
        // ScrollViewer scrolls through. The last card ends at 1014 (924+90), inside the 1040
        // height.
        var cards = new Canvas
        {
            Width = 752d,
            Height = 1040d
        };
        scroll.Content = cards;

        bool isEnglish = language == DisplayLanguage.English;

        // The cards form two columns at x 0 and 392: each is 360 wide with a 32 gap, 752 in total.
        // Rows step by 132 (112 high plus a 20 gap) from 0 to 792, followed by one full-width card
        // at 924.
        DrawDetailCard(cards, 0d, 0d, 360d, 112d, StringTable.LookupString2281(), isEnglish ? StringTable.LookupString2283() : StringTable.LookupString2282(), StringTable.LookupString152());
        DrawDetailCard(cards, 392d, 0d, 360d, 112d, isEnglish ? StringTable.LookupString2285() : StringTable.LookupString2284(), isEnglish ? StringTable.LookupString2287() : StringTable.LookupString2286(), StringTable.LookupString302());
        DrawDetailCard(cards, 0d, 132d, 360d, 112d, StringTable.LookupString2288(), isEnglish ? StringTable.LookupString2290() : StringTable.LookupString2289(), StringTable.LookupString303());
        DrawDetailCard(cards, 392d, 132d, 360d, 112d, StringTable.LookupString2244(), isEnglish ? StringTable.LookupString2292() : StringTable.LookupString2291(), StringTable.LookupString2132());
        DrawDetailCard(cards, 0d, 264d, 360d, 112d, StringTable.LookupString2293(), isEnglish ? StringTable.LookupString2295() : StringTable.LookupString2294(), StringTable.LookupString140());
        DrawDetailCard(cards, 392d, 264d, 360d, 112d, StringTable.LookupString2296(), isEnglish ? StringTable.LookupString2298() : StringTable.LookupString2297(), StringTable.LookupString77());
        DrawDetailCard(cards, 0d, 396d, 360d, 112d, StringTable.LookupString2299(), isEnglish ? StringTable.LookupString2301() : StringTable.LookupString2300(), StringTable.LookupString140());
        DrawDetailCard(cards, 392d, 396d, 360d, 112d, StringTable.LookupString2302(), isEnglish ? StringTable.LookupString2304() : StringTable.LookupString2303(), StringTable.LookupString303());
        DrawDetailCard(cards, 0d, 528d, 360d, 112d, StringTable.LookupString2305(), isEnglish ? StringTable.LookupString2307() : StringTable.LookupString2306(), StringTable.LookupString1968());
        DrawDetailCard(cards, 392d, 528d, 360d, 112d, StringTable.LookupString2308(), isEnglish ? StringTable.LookupString2310() : StringTable.LookupString2309(), StringTable.LookupString152());
        DrawDetailCard(cards, 0d, 660d, 360d, 112d, isEnglish ? StringTable.LookupString2312() : StringTable.LookupString2311(), isEnglish ? StringTable.LookupString2314() : StringTable.LookupString2313(), StringTable.LookupString140());
        DrawDetailCard(cards, 392d, 660d, 360d, 112d, isEnglish ? StringTable.LookupString1939() : StringTable.LookupString1938(), isEnglish ? StringTable.LookupString2316() : StringTable.LookupString2315(), StringTable.LookupString77());
        DrawDetailCard(cards, 0d, 792d, 360d, 112d, isEnglish ? StringTable.LookupString2318() : StringTable.LookupString2317(), isEnglish ? StringTable.LookupString2320() : StringTable.LookupString2319(), StringTable.LookupString140());
        DrawDetailCard(cards, 392d, 792d, 360d, 112d, isEnglish ? StringTable.LookupString2322() : StringTable.LookupString2321(), isEnglish ? StringTable.LookupString2324() : StringTable.LookupString2323(), StringTable.LookupString152());
        DrawDetailCard(cards, 0d, 924d, 752d, 90d, isEnglish ? StringTable.LookupString2326() : StringTable.LookupString2325(), isEnglish ? StringTable.LookupString2328() : StringTable.LookupString2327(), StringTable.LookupString303());

        canvas.Children.Add(scroll);

        // The button ends at 796 (724+72), aligned with the scroll viewer's right edge (24+772).
        AddButton(canvas, 724d, 646d, 72d, StringTable.LookupString686(), logWindow.CloseWindow);

        // The method completes only when the status dialog is closed.
        await logWindow.Dialog.ShowDialog(this);
    }
}
