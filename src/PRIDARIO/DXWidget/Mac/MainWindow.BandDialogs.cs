/*
 * Builds four modal dialogs and one registration action for the main window. Each dialog lays its
 * widgets onto a Canvas at fixed coordinates and passes button and control events to a small
 * helper object that holds the dialog window. Most visible text comes from StringTable, and the
 * `language` field usually picks between an English entry and another one. The band filter dialog
 * waits for a location lookup and a spot load before it opens, so it appears only once both
 * finish. Registration posts the licence and client ids and opens the link the server returns, or
 * a fixed URL if it returns none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using App.Strings;
using Avalonia.Controls;
using Avalonia.Media;
using DxSpots;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens the band and mode filter dialog. The `FilterPanel` gets the host window, the check box
    /// lists, the alert toggle and the count selector, and every button and change event goes to
    /// it.
    /// </summary>
    private async Task ShowBandFilterDialogAsync()
    {
        FilterPanel panel = new() { Owner = this };
        // The region comes from the awaited location lookup. It is used twice: in the header text
        // and in the spot load further down.
        string region = RegionOfPoint(await FetchLocationAsync());
        // The saved profile sets the starting checked state of every band and mode box, and it
        // also supplies the lists the first spot load uses.
        BandModeProfile profile = FilterPersistence.LoadSettings();
        panel.HostWindow = CreateDialogWindow(language == DisplayLanguage.English ? StringTable.LookupString2070() : StringTable.LookupString2069(), 760, 650, null);
        Canvas canvas = new() { Background = Brush.Parse(StringTable.LookupString188()) };
        panel.HostWindow.Content = canvas;
        AddHeader(canvas, StringTable.LookupString2071(), language == DisplayLanguage.English ? StringTable.LookupString2074() + LocalizeRegionDirect(region) + StringTable.LookupString2075() : StringTable.LookupString2072() + LocalizeRegionDirect(region) + StringTable.LookupString2073());
        double bandLeft = 20;
        panel.PrimaryChecks = new List<CheckBox>();
        // Eleven band boxes are placed at 58-unit steps from x 20, so the last one starts at 20 +
        // 10 × 58 = 600.
        foreach (string band in new[] { StringTable.LookupString252(), StringTable.LookupString253(), StringTable.LookupString254(), StringTable.LookupString255(), StringTable.LookupString256(), StringTable.LookupString352(), StringTable.LookupString358(), StringTable.LookupString359(), StringTable.LookupString367(), StringTable.LookupString360(), StringTable.LookupString687() })
        {
            // A suffix is appended to each band before the lookup, and the match against the saved
            // bands ignores case. A saved entry therefore shows as checked only if it carries the
            // same suffix.
            string bandName = band + StringTable.LookupString514();
            panel.PrimaryChecks.Add(AddCheckBox(canvas, bandLeft, 100, bandName, profile.Bands.Contains(bandName, StringComparer.OrdinalIgnoreCase)));
            bandLeft += 58;
        }
        AddLabel(canvas, language == DisplayLanguage.English ? StringTable.LookupString721() : StringTable.LookupString720(), 20, 72, 76, 18, StringTable.LookupString119(), 10, FontWeight.Bold);
        AddLabel(canvas, language == DisplayLanguage.English ? StringTable.LookupString724() : StringTable.LookupString724(), 20, 128, 76, 18, StringTable.LookupString119(), 10, FontWeight.Bold);
        panel.SecondaryChecks = new List<CheckBox>();
        double modeLeft = 98;
        foreach (string mode in new[] { StringTable.LookupString472(), StringTable.LookupString471(), StringTable.LookupString1123(), StringTable.LookupString1124(), StringTable.LookupString1569(), StringTable.LookupString1125(), StringTable.LookupString921() })
        {
            // Mode names are matched against the saved modes as they are, ignoring case, with no
            // suffix added.
            panel.SecondaryChecks.Add(AddCheckBox(canvas, modeLeft, 126, mode, profile.Modes.Contains(mode, StringComparer.OrdinalIgnoreCase)));
            // The step is 58 units, except after the one mode whose string equals
            // `LookupString1125`, which gets 70 units.
            modeLeft += mode == StringTable.LookupString1125() ? 70 : 58;
        }
        // The toggle starts from the stored flag. Its change handler is attached only after
        // `AddCheckBox` returns, so any checked state set while the box is being built reaches no
        // handler.
        panel.AlertToggle = AddCheckBox(canvas, 394, 70, language == DisplayLanguage.English ? StringTable.LookupString2077() : StringTable.LookupString2076(), ConfigFileStore.LoadFlag());
        panel.AlertToggle.Width = 190;
        panel.AlertToggle.IsCheckedChanged += panel.OnToggleChanged;
        AddLabel(canvas, language == DisplayLanguage.English ? StringTable.LookupString2079() : StringTable.LookupString2078(), 610, 128, 74, 18, StringTable.LookupString119(), 10, FontWeight.Bold);
        // The allowed counts are 0, 2, 5, 10 and 20, and the combo box offers them in that order.
        panel.BandIndices = new[] { 0, 2, 5, 10, 20 };
        // The stored level is mapped to its position in `BandIndices`. A value not in the list,
        // such as 7, gives -1, which `Math.Max` turns into 0, so the first entry (0) is shown.
        panel.BandSelector = AddComboBox(canvas, 674, 122, 66, panel.BandIndices.Select(FormatCount).ToArray(), Math.Max(0, Array.IndexOf(panel.BandIndices, ConfigFileStore.LoadLevel())));
        panel.BandSelector.SelectionChanged += panel.OnBandChanged;
        // Each band and mode box gets its own `CheckAllHandler`, which holds the panel and that
        // one box. Boxes created above are wired only here, after their initial state is set.
        foreach (CheckBox item in panel.PrimaryChecks.Concat(panel.SecondaryChecks))
        {
            CheckAllHandler handler = new() { Owner = panel, AllToggle = item };
            item.IsCheckedChanged += handler.OnCheckChanged;
        }
        // The ten column widths add up to 720, the same width as the report box below the table.
        AxisLabel[] columns = new[] { new AxisLabel(language == DisplayLanguage.English ? StringTable.LookupString1788() : StringTable.LookupString1787(), 82), new AxisLabel(StringTable.LookupString574(), 68), new AxisLabel(StringTable.LookupString717(), 104), new AxisLabel(language == DisplayLanguage.English ? StringTable.LookupString594() : StringTable.LookupString593(), 48), new AxisLabel(StringTable.LookupString1957(), 46), new AxisLabel(StringTable.LookupString2016(), 46), new AxisLabel(StringTable.LookupString1789(), 48), new AxisLabel(StringTable.LookupString2080(), 84), new AxisLabel(language == DisplayLanguage.English ? StringTable.LookupString2082() : StringTable.LookupString2081(), 88), new AxisLabel(language == DisplayLanguage.English ? StringTable.LookupString606() : StringTable.LookupString605(), 106) };
        // The first table is filled from the saved profile and the region, not from the boxes on
        // screen. This awaited load finishes before the dialog opens.
        IReadOnlyList<BandCard> cards = await LoadSpotsAsync(profile.Bands, profile.Modes, region);
        // Shows at most 10 rows of height 30 under the 28-unit header, from y 170 to 498, just above
        // the report box at 502.
        AddTable(canvas, 20, 170, columns, cards, 30, 10);
        // The report box fills the band between the table's last row and the buttons at y 604.
        AddTextBox(canvas, BuildConditionsSummaryText(BuildCurrentInfo(), BuildSelectedSpot()), 20, 502, 720, 58);
        AddActionButton(canvas, 20, 604, 112, language == DisplayLanguage.English ? StringTable.LookupString2084() : StringTable.LookupString2083(), panel.RefreshSpotsAsync);
        AddActionButton(canvas, 150, 604, 96, language == DisplayLanguage.English ? StringTable.LookupString2086() : StringTable.LookupString2085(), panel.InitializeAsync);
        AddActionButton(canvas, 560, 604, 80, language == DisplayLanguage.English ? StringTable.LookupString1981() : StringTable.LookupString1980(), panel.ReloadAsync);
        AddActionButton(canvas, 660, 604, 80, StringTable.LookupString686(), panel.CloseWindow);
        await panel.HostWindow.ShowDialog(this);
    }

    /// <summary>
    /// Builds the time slots dialog. The `TimeSlotsDialogContext` holds the owner and the window,
    /// so the reload, details and close buttons can act on them later.
    /// </summary>
    private async Task ShowTimeSlotsDialogAsync()
    {
        TimeSlotsDialogContext context = new() { owner = this, window = CreateDialogWindow(language == DisplayLanguage.English ? StringTable.LookupString2088() : StringTable.LookupString2087(), 760, 500, null) };
        Canvas canvas = new() { Background = Brush.Parse(StringTable.LookupString188()) };
        context.window.Content = canvas;
        AddHeader(canvas, language == DisplayLanguage.English ? StringTable.LookupString2090() : StringTable.LookupString2089(), language == DisplayLanguage.English ? StringTable.LookupString2092() : StringTable.LookupString2091());
        AddLabel(canvas, language == DisplayLanguage.English ? StringTable.LookupString2094() : StringTable.LookupString2093(), 20, 58, 720, 20, StringTable.LookupString141(), 10, FontWeight.Bold);
        // The column widths add up to 716, which fits inside the 720-wide hint box. With a 28-unit
        // header and seven 32-unit rows, the table ends at y 342, above the hint box at 382.
        AddTable(canvas, 20, 90, new[]
        {
            new AxisLabel(StringTable.LookupString574(), 64),
            new AxisLabel(StringTable.LookupString717(), 110),
            new AxisLabel(language == DisplayLanguage.English ? StringTable.LookupString721() : StringTable.LookupString720(), 96),
            new AxisLabel(language == DisplayLanguage.English ? StringTable.LookupString2096() : StringTable.LookupString2095(), 70),
            new AxisLabel(StringTable.LookupString2016(), 48),
            new AxisLabel(StringTable.LookupString2097(), 48),
            new AxisLabel(language == DisplayLanguage.English ? StringTable.LookupString2098() : StringTable.LookupString2098(), 104),
            new AxisLabel(language == DisplayLanguage.English ? StringTable.LookupString2100() : StringTable.LookupString2099(), 176)
        }, BuildTimeSlots(), 32, 7);
        AddTextBox(canvas, GetHintText(), 20, 382, 720, 50);
        AddActionButton(canvas, 20, 462, 92, language == DisplayLanguage.English ? StringTable.LookupString565() : StringTable.LookupString564(), context.LoadRowsAsync);
        AddActionButton(canvas, 560, 462, 80, language == DisplayLanguage.English ? StringTable.LookupString1981() : StringTable.LookupString1980(), context.LoadDetailsAsync);
        AddActionButton(canvas, 660, 462, 80, StringTable.LookupString686(), context.CloseWindow);
        await context.window.ShowDialog(this);
    }

    /// <summary>
    /// Builds the information dialog. It has a fixed header row of four boxes, a scrolling area of
    /// cards, and a close button wired through the `DialogCloseHandler`.
    /// </summary>
    private async Task ShowInfoDialogAsync()
    {
        DialogCloseHandler closer = new() { Dialog = CreateDialogWindow(language == DisplayLanguage.English ? StringTable.LookupString2102() : StringTable.LookupString2101(), 720, 700, null) };
        Canvas canvas = new() { Background = Brush.Parse(StringTable.LookupString170()) };
        closer.Dialog.Content = canvas;
        AddLabel(canvas, language == DisplayLanguage.English ? StringTable.LookupString2104() : StringTable.LookupString2103(), 24, 18, 640, 32, StringTable.LookupString140(), 23, FontWeight.Bold);
        AddLabel(canvas, language == DisplayLanguage.English ? StringTable.LookupString2106() : StringTable.LookupString2105(), 26, 52, 650, 24, StringTable.LookupString119(), 11, FontWeight.Bold);
        // The header boxes start 148 units apart (134 wide plus a 14 gap). The fourth box is 206
        // wide, so it ends at 676.
        DrawHeaderBox(canvas, 26, 86, 134, StringTable.LookupString2107(), AppConfig.DisplayVersion, StringTable.LookupString140());
        DrawHeaderBox(canvas, 174, 86, 134, language == DisplayLanguage.English ? StringTable.LookupString2109() : StringTable.LookupString2108(), language == DisplayLanguage.English ? StringTable.LookupString2111() : StringTable.LookupString2110(), StringTable.LookupString77());
        // The box shows text built from the current licence. Its last argument switches between
        // two table strings depending on whether a licence is active.
        DrawHeaderBox(canvas, 322, 86, 134, StringTable.LookupString2112(), GetConnectionText(LicenseManager.ReadCurrentLicense()), LicenseManager.HasActiveLicense() ? StringTable.LookupString140() : StringTable.LookupString306());
        DrawHeaderBox(canvas, 470, 86, 206, StringTable.LookupString1653(), ClientInfo.ShortClientId, StringTable.LookupString303());
        // The viewport is 486 high, but the card canvas inside it is 700 high, so the card area
        // scrolls vertically.
        ScrollViewer scroller = new() { Width = 672, Height = 486, Background = Brush.Parse(StringTable.LookupString2113()) };
        Canvas.SetLeft(scroller, 24);
        Canvas.SetTop(scroller, 136);
        Canvas cards = new() { Width = 652, Height = 700 };
        scroller.Content = cards;
        // The cards sit in two 316-wide columns at x 0 and 336 (a 20-unit gap), on rows at y 0,
        // 140, 276, 412 and 548.
        DrawDetailCard(cards, 0, 0, 316, 122, language == DisplayLanguage.English ? StringTable.LookupString2115() : StringTable.LookupString2114(), language == DisplayLanguage.English ? StringTable.LookupString2117() : StringTable.LookupString2116(), StringTable.LookupString140());
        DrawDetailCard(cards, 336, 0, 316, 122, language == DisplayLanguage.English ? StringTable.LookupString2119() : StringTable.LookupString2118(), language == DisplayLanguage.English ? StringTable.LookupString2121() : StringTable.LookupString2120(), StringTable.LookupString303());
        DrawDetailCard(cards, 0, 140, 316, 118, language == DisplayLanguage.English ? StringTable.LookupString2123() : StringTable.LookupString2122(), language == DisplayLanguage.English ? StringTable.LookupString2125() : StringTable.LookupString2124(), StringTable.LookupString152());
        DrawDetailCard(cards, 336, 140, 316, 118, language == DisplayLanguage.English ? StringTable.LookupString89() : StringTable.LookupString88(), language == DisplayLanguage.English ? StringTable.LookupString2127() : StringTable.LookupString2126(), StringTable.LookupString77());
        DrawDetailCard(cards, 0, 276, 316, 118, language == DisplayLanguage.English ? StringTable.LookupString2129() : StringTable.LookupString2128(), language == DisplayLanguage.English ? StringTable.LookupString2131() : StringTable.LookupString2130(), StringTable.LookupString2132());
        DrawDetailCard(cards, 336, 276, 316, 118, language == DisplayLanguage.English ? StringTable.LookupString2135() : StringTable.LookupString2134(), language == DisplayLanguage.English ? StringTable.LookupString2137() : StringTable.LookupString2136(), StringTable.LookupString140());
        DrawDetailCard(cards, 0, 412, 316, 118, language == DisplayLanguage.English ? StringTable.LookupString2139() : StringTable.LookupString2138(), language == DisplayLanguage.English ? StringTable.LookupString2141() : StringTable.LookupString2140(), StringTable.LookupString303());
        DrawDetailCard(cards, 336, 412, 316, 118, language == DisplayLanguage.English ? StringTable.LookupString2143() : StringTable.LookupString2142(), language == DisplayLanguage.English ? StringTable.LookupString2145() : StringTable.LookupString2144(), StringTable.LookupString152());
        // The last card spans both columns (652 wide) and ends at y 666, inside the 700-high card
        // canvas.
        DrawDetailCard(cards, 0, 548, 652, 118, language == DisplayLanguage.English ? StringTable.LookupString2147() : StringTable.LookupString2146(), language == DisplayLanguage.English ? StringTable.LookupString2149() : StringTable.LookupString2148(), StringTable.LookupString140());
        canvas.Children.Add(scroller);
        // The close button at y 646 sits below the scroller, which ends at 136 + 486 = 622.
        AddButton(canvas, 624, 646, 72, StringTable.LookupString686(), closer.CloseWindow);
        await closer.Dialog.ShowDialog(this);
    }

    /// <summary>
    /// Picks a URL and opens it. Every path through the method ends in `OpenUrl`, whether the
    /// request is skipped, fails or succeeds.
    /// </summary>
    private async Task RegisterClientAsync()
    {
        string url = StringTable.LookupString2150();
        string licence = LicenseManager.LoadLicenseText();
        // With no licence text, or a licence that is not active, the method skips the request and
        // opens the default URL.
        if (string.IsNullOrWhiteSpace(licence) || !LicenseManager.ReadCurrentLicense().IsActive)
        {
            OpenUrl(url);
            return;
        }
        try
        {
            // The JSON body carries the licence text, both client ids, the action, the purpose and
            // the display version.
            string payload = JsonSerializer.Serialize(new
            {
                client = licence,
                clientId = ClientInfo.ClientId,
                legacyClientId = ClientInfo.LegacyClientId,
                action = StringTable.LookupString1622(),
                purpose = StringTable.LookupString1623(),
                version = AppConfig.DisplayVersion
            });
            using StringContent content = new(payload, Encoding.UTF8, StringTable.LookupString1624());
            using HttpResponseMessage response = await ApiHost.Http.PostAsync(StringTable.LookupString2151(), content);
            // A non-success status leaves `url` at its default; it is not logged and no exception
            // is raised.
            if (response.IsSuccessStatusCode)
            {
                string body = await response.Content.ReadAsStringAsync();
                using JsonDocument document = JsonDocument.Parse(body);
                // The reply replaces the URL only when the named property exists, is a JSON string
                // and is not blank. Any other reply keeps the default.
                if (document.RootElement.TryGetProperty(StringTable.LookupString2152(), out JsonElement value) && value.ValueKind == JsonValueKind.String)
                {
                    string link = value.GetString();
                    if (!string.IsNullOrWhiteSpace(link))
                        url = link;
                }
            }
        }
        catch (Exception ex)
        {
            // Network, parse and serialization errors are logged and swallowed, so the default URL
            // still opens afterwards.
            ErrorLog.LogError(ex);
        }
        OpenUrl(url);
    }

    /// <summary>
    /// Builds the top bands dialog. The refresh and close buttons go through the
    /// `AsyncRefreshHandler`, which holds the owner and the window.
    /// </summary>
    private async Task ShowTopBandsDialogAsync()
    {
        AsyncRefreshHandler handler = new() { Owner = this, HostWindow = CreateDialogWindow(StringTable.LookupString2153(), 700, 540, null) };
        Canvas canvas = new() { Background = Brush.Parse(StringTable.LookupString188()) };
        handler.HostWindow.Content = canvas;
        AddHeader(canvas, StringTable.LookupString2154(), language == DisplayLanguage.English ? StringTable.LookupString2156() : StringTable.LookupString2155());
        AddLabel(canvas, language == DisplayLanguage.English ? StringTable.LookupString2158() : StringTable.LookupString2157(), 20, 66, 70, 20, StringTable.LookupString201(), 10, FontWeight.Bold);
        // The selector starts at its first entry. No selection handler is attached here.
        AddComboBox(canvas, 82, 62, 160, new[] { language == DisplayLanguage.English ? StringTable.LookupString2159() : StringTable.LookupString2159(), StringTable.LookupString241(), StringTable.LookupString242(), StringTable.LookupString244(), StringTable.LookupString246(), StringTable.LookupString248(), StringTable.LookupString250() }, 0);
        // Column widths add up to 660, matching the text box width below. With the 28-unit header
        // and 9 rows of 32 units, the table runs from y 142 to 458, so the text box starts below it.
        AddTable(canvas, 20, 142, new[]
        {
            new AxisLabel(language == DisplayLanguage.English ? StringTable.LookupString594() : StringTable.LookupString593(), 58),
            new AxisLabel(StringTable.LookupString2160(), 60),
            new AxisLabel(language == DisplayLanguage.English ? StringTable.LookupString2162() : StringTable.LookupString2161(), 72),
            new AxisLabel(language == DisplayLanguage.English ? StringTable.LookupString591() : StringTable.LookupString591(), 144),
            new AxisLabel(language == DisplayLanguage.English ? StringTable.LookupString606() : StringTable.LookupString605(), 326)
        }, GetTopSpots(), 32, 9);
        // The 30-unit summary box ends at y 490, just above the buttons at 492.
        AddTextBox(canvas, FormatSelectionSummary(), 20, 460, 660, 30);
        AddActionButton(canvas, 500, 492, 80, language == DisplayLanguage.English ? StringTable.LookupString1981() : StringTable.LookupString1980(), handler.RefreshAsync);
        AddActionButton(canvas, 600, 492, 80, StringTable.LookupString686(), handler.CloseWindow);
        await handler.HostWindow.ShowDialog(this);
    }
}
