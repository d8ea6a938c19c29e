/*
 * Opens dialogs on the main window, either at startup from an action named in an environment
 * variable or through the two dialog builders here. RunStartupActionAsync reads and normalises
 * that value, waits, then awaits the one dialog or task it matches, logging any exception.
 * ShowConditionsSummaryAsync lays out a fixed-size canvas from a five-part summary.
 * ShowBandDetailsAsync gathers location and summary rows into a DetailLoader, whose chart, labels,
 * entries and host window are shared by every band button's DetailSelector, then shows one entry
 * before opening the dialog.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using App.Strings;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using DxSpots;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    private async Task RunStartupActionAsync()
    {
        string action = Environment.GetEnvironmentVariable(StringTable.gat());
        // Unset, empty or whitespace-only values mean no startup action, so the method returns
        // before any delay.
        if (string.IsNullOrWhiteSpace(action))
        {
            return;
        }

        // Waits 900 ms before dispatching; because it is awaited, the method completes only after
        // both the delay and the chosen dialog finish.
        await Task.Delay(900);
        try
        {
            // Trimming and invariant lower-casing make matching ignore padding and case, so " X "
            // is compared as "x", as long as the compared table values are lower-case.
            string key = action.Trim().ToLowerInvariant();
            // Guards are used because StringTable values are method results and cannot be constant
            // case labels; stacked cases are aliases for one action, and a key matching none does
            // nothing.
            switch (key)
            {
                case var _ when key == StringTable.gau():
                    await ShowSubmissionDialogAsync();
                    break;
                case var _ when key == StringTable.gax():
                case var _ when key == StringTable.gbc():
                    await ShowConditionsSummaryAsync();
                    break;
                case var _ when key == StringTable.gbh():
                case var _ when key == StringTable.gbd():
                    await ShowUpcomingBandsDialogAsync();
                    break;
                case var _ when key == StringTable.gbe():
                case var _ when key == StringTable.gbi():
                    await ShowBandFilterDialogAsync();
                    break;
                case var _ when key == StringTable.gbf():
                case var _ when key == StringTable.gbj():
                    await ShowBandMonitorAsync();
                    break;
                case var _ when key == StringTable.gav():
                    await ShowBandDetailsAsync();
                    break;
                case var _ when key == StringTable.gbl():
                    await ShowTimeSlotsDialogAsync();
                    break;
                case var _ when key == StringTable.gay():
                case var _ when key == StringTable.gaz():
                    await ShowReportDialogAsync();
                    break;
                case var _ when key == StringTable.gbp():
                    await ShowContestsAsync();
                    break;
                case var _ when key == StringTable.gba():
                case var _ when key == StringTable.gbq():
                    await ShowSettingsHubAsync();
                    break;
                case var _ when key == StringTable.gaw():
                    await ShowDashboardAsync();
                    break;
                case var _ when key == StringTable.gbg():
                case var _ when key == StringTable.gbm():
                    await ShowLogDialogAsync();
                    break;
                case var _ when key == StringTable.gbn():
                    await RegisterClientAsync();
                    break;
                case var _ when key == StringTable.gbb():
                case var _ when key == StringTable.gbr():
                    await ShowSpotReportAsync();
                    break;
                case var _ when key == StringTable.gbk():
                case var _ when key == StringTable.gbo():
                    await ShowAntennaPlannerAsync();
                    break;
            }
        }
        catch (Exception ex)
        {
            // A failure in any dialog is logged and swallowed, so the returned task does not
            // fault.
            ErrorLog.LogError(ex);
        }
    }

    private async Task ShowConditionsSummaryAsync()
    {
        // CloseWindow is the close button's callback and acts on the window field, which is
        // assigned a few lines below before the dialog is shown.
        CloseOnlyHandler closer = new CloseOnlyHandler();
        SolarData solar = BuildCurrentInfo();
        WeatherAlert coordinates = BuildSelectedSpot();
        (string, int, string, string, string) summary = BuildReportText(solar, coordinates);
        // A 760 by 430 dialog; every position below is an absolute coordinate on the canvas inside
        // it.
        closer.window = CreateDialogWindow(StringTable.gbs(), 760.0, 430.0, null);
        Canvas canvas = new Canvas
        {
            Background = Brush.Parse(StringTable.dhy())
        };
        closer.window.Content = canvas;
        // Where a text comes as a pair, the first StringTable entry is used when language holds
        // its default value.
        AddHeader(canvas, StringTable.gbt(), language == default ? StringTable.gbv() : StringTable.gbu());
        AddInfoCard(canvas, 20.0, 96.0, 188.0, language == default ? StringTable.LookupString591() : StringTable.LookupString591(), summary.Item1);
        AddInfoCard(canvas, 226.0, 96.0, 128.0, language == default ? StringTable.LookupString599() : StringTable.LookupString598(), $"{summary.Item2}{StringTable.djj()}");
        AddInfoCard(canvas, 372.0, 96.0, 118.0, language == default ? StringTable.LookupString602() : StringTable.LookupString601(), summary.Item3);
        AddInfoCard(canvas, 508.0, 96.0, 122.0, language == default ? StringTable.LookupString604() : StringTable.LookupString603(), summary.Item4);
        AddTextBox(canvas, summary.Item5, 20.0, 174.0, 610.0, 174.0);
        AddLabel(canvas, language == default ? StringTable.gbx() : StringTable.gbw(), 20.0, 360.0, 500.0, 34.0, StringTable.dil(), 11.0, FontWeight.Normal);
        // The close button starts at x 660 with width 80, ending at 740, which leaves 20 units to
        // the 760-wide window's right edge.
        AddActionButton(canvas, 660.0, 392.0, 80.0, StringTable.LookupString686(), closer.CloseWindow);
        await closer.window.ShowDialog(this);
    }

    private async Task ShowBandDetailsAsync()
    {
        DetailLoader loader = new DetailLoader();
        loader.Owner = this;
        // Filter and Propagation come from the same builders the conditions summary uses.
        loader.Filter = BuildCurrentInfo();
        loader.Propagation = BuildSelectedSpot();
        GeoLocation location = await FetchLocationAsync();
        // The region derived from the fetched location is shown, localised, in the subtitle.
        loader.Label = RegionOfPoint(location);
        (string, int, string, string)[] entries = GetSummaryRows(loader.Filter, loader.Propagation, DateTime.UtcNow)
            .Where(DelegateCache.Instance.GetItemRegion)
            .ToArray();
        // On an empty array FirstOrDefault yields a default tuple whose Item1 is null, which the
        // next check replaces with a fallback code.
        string selected = entries.FirstOrDefault().Item1;
        if (string.IsNullOrWhiteSpace(selected) || selected == StringTable.dfl())
        {
            selected = StringTable.dog();
        }

        loader.HostWindow = CreateDialogWindow(language == default ? StringTable.gbz() : StringTable.gby(), 760.0, 650.0, null);
        Canvas canvas = new Canvas
        {
            Background = Brush.Parse(StringTable.dhy())
        };
        loader.HostWindow.Content = canvas;
        AddLabel(canvas, language == default ? StringTable.gcb() : StringTable.gca(), 18.0, 16.0, 350.0, 28.0, StringTable.dgc(), 21.0, FontWeight.Bold);
        string subtitle = language != default
            ? $"{StringTable.gcc()}{location.City}{StringTable.dju()}{LocalizeRegionDirect(loader.Label)}{StringTable.gcd()}"
            : $"{StringTable.gcc()}{location.City}{StringTable.dju()}{LocalizeRegionDirect(loader.Label)}{StringTable.gce()}";
        AddLabel(canvas, subtitle, 20.0, 48.0, 700.0, 22.0, StringTable.dfh(), 11.0, FontWeight.Normal);
        Border chartBorder = new Border
        {
            Width = 720.0,
            Height = 380.0,
            Background = Brush.Parse(StringTable.dhg()),
            BorderBrush = Brush.Parse(StringTable.dht()),
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(8.0),
            ClipToBounds = true
        };
        Canvas.SetLeft(chartBorder, 20.0);
        Canvas.SetTop(chartBorder, 82.0);
        // The chart is sized to its border, and clipping on the border keeps drawing inside the
        // rounded frame.
        loader.Chart = new Canvas
        {
            Width = 720.0,
            Height = 380.0
        };
        chartBorder.Child = loader.Chart;
        canvas.Children.Add(chartBorder);
        loader.SummaryText = AddLabel(canvas, StringTable.dcb(), 22.0, 468.0, 716.0, 22.0, StringTable.dgd(), 10.0, FontWeight.Bold);
        string[] codes = new string[]
        {
            StringTable.dkk(), StringTable.dkl(), StringTable.dkm(), StringTable.dkn(), StringTable.dko(), StringTable.dog(),
            StringTable.dom(), StringTable.don(), StringTable.dov(), StringTable.dcp(), StringTable.doo(), StringTable.dcq()
        };
        // Rows are keyed case-insensitively by the string GetItemScore returns; ToDictionary
        // throws if two rows produce the same key.
        loader.CachedEntries = entries.ToDictionary(DelegateCache.Instance.GetItemScore, StringComparer.OrdinalIgnoreCase);
        // Entries follow the fixed order of the twelve codes, each resolved through FindEntry
        // against the cached rows.
        loader.Entries = codes.Select(loader.FindEntry).ToArray();
        double left = 20.0;
        double top = 500.0;
        // Buttons step 59 units from x 20: eleven fit at 20 through 610, then left becomes 669,
        // which exceeds 660, so the twelfth wraps to x 20 on a row at y 534.
        foreach ((string, int, string, string) entry in loader.Entries)
        {
            // Each button gets its own selector holding its entry and the shared loader, so its
            // click applies that band.
            DetailSelector selector = new DetailSelector();
            selector.DetailLoader = loader;
            selector.Selected = entry;
            AddBandButton(canvas, left, top, selector.Selected, selector.ApplyDetail);
            left += 59.0;
            if (left > 660.0)
            {
                left = 20.0;
                top += 34.0;
            }
        }

        AddLabel(canvas, language == default ? StringTable.gcg() : StringTable.gcf(), 20.0, 574.0, 720.0, 22.0, StringTable.dil(), 11.0, FontWeight.Normal);
        // LoadAsync and CloseWindow are bound to the loader instance, so they act on the same
        // chart and host window built here.
        AddActionButton(canvas, 560.0, 608.0, 80.0, language == default ? StringTable.fyx() : StringTable.fyw(), loader.LoadAsync);
        AddActionButton(canvas, 660.0, 608.0, 80.0, StringTable.LookupString686(), loader.CloseWindow);
        // The initial band is applied before the modal opens, so the chart has content when it
        // first appears.
        loader.ShowDetails(selected);
        await loader.HostWindow.ShowDialog(this);
    }
}
