/*
 * Builds and shows four modal Avalonia dialogs and one spot hand-off for the main window, each
 * drawn on an absolutely positioned Canvas. Every dialog method first creates a small context
 * object (AsyncCommands, ListDialogContext, OptionsContext or RowsContext), stores the new window
 * on it and wires buttons to that object's handlers. Each then awaits ShowDialog with this window
 * as owner, so the task completes only after the dialog closes. Texts come from StringTable, and
 * where two variants exist the language field chooses between them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using App.Strings;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DxSpots;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    /// <summary>
    /// Gathers the current data, lays out a fixed 680 by 462 design canvas of cards and action
    /// buttons, and shows it scaled to the user's font scale.
    /// </summary>
    private async Task ShowForecastDialogAsync()
    {
        AsyncCommands commands = new AsyncCommands();
        commands.Owner = this;
        SolarData solar = BuildCurrentInfo();
        WeatherAlert selection = BuildSelectedSpot();
        // The location is awaited before the band report is built because BuildBandReport takes it
        // together with the solar data.
        GeoLocation location = await FetchLocationAsync();
        TileModel tile = BuildBandReport(solar, location);
        // Read once and reused, both in the badge at the top right and in the info card on the
        // third row.
        string licenseText = GetConnectionText(LicenseManager.ReadCurrentLicense());
        double @double = ComputeFontScale();
        // The window size is the design size times the font scale, rounded up: a scale of 1.25
        // gives 850 by 578 (577.5 rounded up).
        double num = Math.Ceiling(680.0 * @double);
        double num2 = Math.Ceiling(462.0 * @double);
        commands.Dialog = CreateDialogWindow(StringTable.LookupString2329(), num, num2, StringTable.LookupString2330());
        // The canvas keeps the unscaled 680 by 462 size, so every coordinate below is in design
        // units.
        Canvas c = new Canvas
        {
            Width = 680.0,
            Height = 462.0,
            Background = Brush.Parse(StringTable.LookupString188())
        };
        // The Viewbox with Stretch.Fill stretches the design canvas to the scaled window size, so
        // the layout grows with the font scale without moving any control.
        commands.Dialog.Content = new Viewbox
        {
            Width = num,
            Height = num2,
            Stretch = Stretch.Fill,
            Child = c
        };
        AddLabel(c, StringTable.LookupString2329(), 18.0, 14.0, 260.0, 28.0, StringTable.LookupString140(), 21.0, FontWeight.Bold);
        AddLabel(c, (language != 0) ? StringTable.LookupString2331() : StringTable.LookupString2332(), 20.0, 50.0, 460.0, 22.0, StringTable.LookupString119(), 12.0, FontWeight.Normal);
        // A fixed 112 by 24 badge at the right end of the subtitle row holds the license text in
        // small bold type.
        Border item = new Border
        {
            Width = 112.0,
            Height = 24.0,
            Background = Brush.Parse(StringTable.LookupString140())
        };
        Canvas.SetLeft(item, 548.0);
        Canvas.SetTop(item, 50.0);
        item.Child = new TextBlock
        {
            Text = licenseText,
            Width = 112.0,
            Height = 24.0,
            Foreground = Brush.Parse(StringTable.LookupString188()),
            FontSize = 8.0,
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        c.Children.Add(item);
        // A large 210 by 64 tile shows the stored identity, or whatever LoadIdentityOrDefault
        // falls back to, in 35 point bold.
        Border item2 = new Border
        {
            Width = 210.0,
            Height = 64.0,
            Background = Brush.Parse(StringTable.LookupString172())
        };
        Canvas.SetLeft(item2, 20.0);
        Canvas.SetTop(item2, 88.0);
        item2.Child = new TextBlock
        {
            Text = IdentityStore.LoadIdentityOrDefault(),
            Width = 210.0,
            Height = 64.0,
            Foreground = Brush.Parse(StringTable.LookupString141()),
            FontSize = 35.0,
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        c.Children.Add(item2);
        // The time card shows the current UTC time, formatted with the invariant culture so the
        // output does not depend on the machine's locale.
        AddInfoCard(c, 246.0, 88.0, 150.0, StringTable.LookupString2016(), DateTime.UtcNow.ToString(StringTable.LookupString379(), CultureInfo.InvariantCulture));
        // When the label text is null the card shows the same fallback string used further down
        // for the selection card.
        AddInfoCard(c, 408.0, 88.0, 252.0, StringTable.LookupString2251(), matchLabelEight.Text ?? StringTable.LookupString123());
        AddInfoCard(c, 20.0, 168.0, 214.0, (language != 0) ? StringTable.LookupString2333() : StringTable.LookupString2334(), JoinVisibleLabels());
        AddInfoCard(c, 246.0, 168.0, 252.0, (language != 0) ? StringTable.LookupString2335() : StringTable.LookupString2336(), GetOverallStatus(solar, selection));
        AddInfoCard(c, 510.0, 168.0, 150.0, StringTable.LookupString912(), tile.TileText);
        // The selection card text comes from the selected spot when there is one, otherwise from
        // the first line of hourLabelFour.
        string? v = null;
        if (selection != null)
        {
            // Joins the resolved level and the horizon with a separator string taken from the
            // table.
            v = TextDecorator.ResolveValue(language, selection.Level) + StringTable.LookupString150() + selection.Horizon;
        }
        else
        {
            string? text = hourLabelFour.Text;
            if (text != null)
            {
                // Split always returns at least one element, so this yields a non-null first line
                // whenever the label text is not null.
                v = text.Split('\n').FirstOrDefault();
            }
            // Reached with v still null only when hourLabelFour has no text at all.
            if (v == null)
            {
                v = StringTable.LookupString123();
            }
        }
        AddInfoCard(c, 20.0, 238.0, 214.0, (language != 0) ? StringTable.LookupString2337() : StringTable.LookupString2338(), v);
        AddInfoCard(c, 246.0, 238.0, 252.0, (language != 0) ? StringTable.LookupString2339() : StringTable.LookupString2112(), licenseText);
        // Action buttons sit in three rows at tops 316, 352 and 388, each row going left to right;
        // the last three arguments are the button's colour strings.
        AddActionButton(c, 20.0, 316.0, 92.0, (language != 0) ? StringTable.LookupString1992() : StringTable.LookupString1993(), commands.OpenSubmissionDialog, StringTable.LookupString179(), StringTable.LookupString173(), StringTable.LookupString180());
        AddActionButton(c, 120.0, 316.0, 96.0, (language != 0) ? StringTable.LookupString2340() : StringTable.LookupString2341(), commands.OpenConditionsSummary, StringTable.LookupString179(), StringTable.LookupString173(), StringTable.LookupString180());
        AddActionButton(c, 224.0, 316.0, 96.0, (language != 0) ? StringTable.LookupString2342() : StringTable.LookupString2343(), commands.OpenUpcomingBandsDialog, StringTable.LookupString2344(), StringTable.LookupString2345(), StringTable.LookupString2211());
        AddActionButton(c, 328.0, 316.0, 82.0, (language != 0) ? StringTable.LookupString2346() : StringTable.LookupString2347(), commands.OpenBandFilterDialog, StringTable.LookupString2348(), StringTable.LookupString2349(), StringTable.LookupString152());
        AddActionButton(c, 418.0, 316.0, 84.0, (language != 0) ? StringTable.LookupString2350() : StringTable.LookupString2351(), commands.OpenBandMonitor, StringTable.LookupString2352(), StringTable.LookupString2353(), StringTable.LookupString2354());
        AddActionButton(c, 510.0, 316.0, 62.0, StringTable.LookupString2355(), commands.OpenBandDetails, StringTable.LookupString2356(), StringTable.LookupString2357(), StringTable.LookupString2358());
        AddActionButton(c, 20.0, 352.0, 92.0, StringTable.LookupString98(), commands.OpenTimeSlotsDialog, StringTable.LookupString2359(), StringTable.LookupString2360(), StringTable.LookupString2361());
        AddActionButton(c, 120.0, 352.0, 92.0, (language != 0) ? StringTable.LookupString2362() : StringTable.LookupString2363(), commands.OpenReportDialog, StringTable.LookupString2364(), StringTable.LookupString2345(), StringTable.LookupString1968());
        AddActionButton(c, 220.0, 352.0, 96.0, (language != 0) ? StringTable.LookupString2365() : StringTable.LookupString2365(), commands.OpenContests, StringTable.LookupString2344(), StringTable.LookupString2345(), StringTable.LookupString2211());
        AddActionButton(c, 324.0, 352.0, 104.0, (language != 0) ? StringTable.LookupString2366() : StringTable.LookupString2312(), commands.OpenSettingsHub, StringTable.LookupString2367(), StringTable.LookupString173(), StringTable.LookupString140());
        AddActionButton(c, 436.0, 352.0, 88.0, StringTable.LookupString912(), commands.OpenDashboard, StringTable.LookupString2368(), StringTable.LookupString2369(), StringTable.LookupString2132());
        AddActionButton(c, 532.0, 352.0, 92.0, (language != 0) ? StringTable.LookupString2370() : StringTable.LookupString2371(), commands.OpenLogDialog, StringTable.LookupString191(), StringTable.LookupString117(), StringTable.LookupString2372());
        AddActionButton(c, 20.0, 388.0, 104.0, StringTable.LookupString2293(), commands.OpenClientRegistration, StringTable.LookupString179(), StringTable.LookupString173(), StringTable.LookupString140());
        AddActionButton(c, 132.0, 388.0, 104.0, (language != 0) ? StringTable.LookupString2373() : StringTable.LookupString2374(), commands.OpenSpotReport, StringTable.LookupString2348(), StringTable.LookupString2349(), StringTable.LookupString152());
        AddActionButton(c, 244.0, 388.0, 104.0, (language != 0) ? StringTable.LookupString1942() : StringTable.LookupString1943(), commands.OpenAntennaPlanner, StringTable.LookupString2352(), StringTable.LookupString2353(), StringTable.LookupString2354());
        AddActionButton(c, 356.0, 388.0, 104.0, (language != 0) ? StringTable.LookupString2375() : StringTable.LookupString2376(), commands.OpenHelp, StringTable.LookupString2344(), StringTable.LookupString2345(), StringTable.LookupString2211());
        // The close button sits alone in the bottom right corner of the canvas.
        AddButton(c, 588.0, 422.0, 72.0, StringTable.LookupString686(), commands.CloseWindow);
        // Awaits until the dialog closes; commands.Dialog must be set before this point because
        // the handlers wired above run against it.
        await commands.Dialog.ShowDialog(this);
    }

    /// <summary>
    /// Shows a fixed-size profile list with select, clear and close buttons, all acting through a
    /// shared ListDialogContext.
    /// </summary>
    private async Task ShowListDialogAsync()
    {
        ListDialogContext context = new ListDialogContext();
        context.HostWindow = CreateDialogWindow((language != 0) ? StringTable.LookupString2377() : StringTable.LookupString2378(), 420.0, 330.0, null);
        Canvas canvas = new Canvas
        {
            Background = Brush.Parse(StringTable.LookupString188())
        };
        context.HostWindow.Content = canvas;
        AddLabel(canvas, (language != 0) ? StringTable.LookupString2379() : StringTable.LookupString2380(), 18.0, 16.0, 360.0, 26.0, StringTable.LookupString140(), 18.0, FontWeight.Bold);
        // The list is stored on the context so that the context's handlers can reach it.
        context.ProfileList = new ListBox
        {
            Width = 380.0,
            Height = 182.0,
            Background = Brush.Parse(StringTable.LookupString181()),
            Foreground = Brush.Parse(StringTable.LookupString182()),
            FontSize = 12.0
        };
        Canvas.SetLeft(context.ProfileList, 20.0);
        Canvas.SetTop(context.ProfileList, 56.0);
        canvas.Children.Add(context.ProfileList);
        // Called only after ProfileList has been assigned on the context and added to the canvas.
        context.LoadProfiles();
        AddActionButton(canvas, 20.0, 258.0, 94.0, (language != 0) ? StringTable.LookupString2381() : StringTable.LookupString2382(), context.SelectProfile);
        // This AddActionButton overload takes no colour arguments, so the returned button is
        // recoloured afterwards to set the clear action apart from the others.
        Button clearButton = AddActionButton(canvas, 128.0, 258.0, 94.0, (language != 0) ? StringTable.LookupString2383() : StringTable.LookupString2384(), context.ClearProfiles);
        clearButton.Background = Brush.Parse(StringTable.LookupString2348());
        clearButton.Foreground = Brush.Parse(StringTable.LookupString2349());
        clearButton.BorderBrush = Brush.Parse(StringTable.LookupString152());
        AddActionButton(canvas, 306.0, 258.0, 94.0, StringTable.LookupString686(), context.CloseWindow);
        await context.HostWindow.ShowDialog(this);
    }

    /// <summary>
    /// Hands the spot over by storing it in secondaryThemePanel, then opens the band filter dialog
    /// through RunGuardedAsync.
    /// </summary>
    private async Task SelectSpotAsync(Spot spot)
    {
        // Must be set before the dialog opens, since this field is the only way the spot reaches
        // it.
        secondaryThemePanel = spot;
        await RunGuardedAsync(ShowBandFilterDialogAsync);
    }

    /// <summary>
    /// Builds the options dialog: a heading, a description, a status line, one checkbox and four
    /// buttons wired to OptionsContext handlers.
    /// </summary>
    private async Task ShowConfigDialogAsync()
    {
        OptionsContext options = new OptionsContext();
        options.Owner = this;
        options.Dialog = CreateDialogWindow((language != 0) ? StringTable.LookupString2385() : StringTable.LookupString2386(), 540.0, 440.0, null);
        Canvas Canvas = new Canvas
        {
            Background = Brush.Parse(StringTable.LookupString170())
        };
        options.Dialog.Content = Canvas;
        AddLabel(Canvas, (language != 0) ? StringTable.LookupString2387() : StringTable.LookupString2388(), 18.0, 16.0, 420.0, 26.0, StringTable.LookupString140(), 17.0, FontWeight.Bold);
        AddLabel(Canvas, (language != 0) ? StringTable.LookupString2389() : StringTable.LookupString2390(), 20.0, 52.0, 500.0, 120.0, StringTable.LookupString201(), 11.0, FontWeight.Normal);
        // Starts empty; the label is kept on the context so that UpdateStatus and the handlers can
        // rewrite it.
        options.StatusText = AddLabel(Canvas, string.Empty, 20.0, 182.0, 500.0, 42.0, StringTable.LookupString141(), 10.0, FontWeight.Bold);
        // The checkbox content is a wrapping TextBlock so that a long caption breaks inside the
        // 500 by 42 box set below.
        CheckBox item = new CheckBox
        {
            Foreground = Brush.Parse(StringTable.LookupString201()),
            FontSize = 10.0,
            Content = new TextBlock
            {
                Text = (language != 0) ? StringTable.LookupString2391() : StringTable.LookupString2392(),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush.Parse(StringTable.LookupString201()),
                FontSize = 10.0
            }
        };
        options.ToggleCheckBox = item;
        Canvas.SetLeft(options.ToggleCheckBox, 20.0);
        Canvas.SetTop(options.ToggleCheckBox, 230.0);
        options.ToggleCheckBox.Width = 500.0;
        options.ToggleCheckBox.Height = 42.0;
        Canvas.Children.Add(options.ToggleCheckBox);
        // Unlike the other buttons, this one is wired to a shared handler on
        // DelegateCache.Instance rather than to the options context.
        AddButton(Canvas, 20.0, 302.0, 176.0, (language != 0) ? StringTable.LookupString2393() : StringTable.LookupString2394(), DelegateCache.Instance.ShowErrorAsync);
        AddButton(Canvas, 204.0, 302.0, 154.0, (language != 0) ? StringTable.LookupString2395() : StringTable.LookupString2396(), options.RefreshAsync);
        AddButton(Canvas, 366.0, 302.0, 154.0, (language != 0) ? StringTable.LookupString2397() : StringTable.LookupString2398(), options.StartAsync);
        AddButton(Canvas, 448.0, 390.0, 72.0, (language != 0) ? StringTable.LookupString2399() : StringTable.LookupString2400(), options.CloseWindowAsync);
        // Fills the status line before the dialog is shown, after StatusText and ToggleCheckBox
        // have both been set on the context.
        options.UpdateStatus();
        await options.Dialog.ShowDialog(this);
    }

    /// <summary>
    /// Shows a titled list of up to nine three-text summary cards with a close button.
    /// </summary>
    private async Task ShowRowsDialogAsync(string title, IReadOnlyList<ValueTuple<string, string, string>> rows)
    {
        RowsContext context = new RowsContext();
        context.Dialog = CreateDialogWindow(title, 620.0, 420.0, null);
        Canvas Canvas = new Canvas
        {
            Background = Brush.Parse(StringTable.LookupString170())
        };
        context.Dialog.Content = Canvas;
        AddLabel(Canvas, title, 20.0, 16.0, 560.0, 28.0, StringTable.LookupString140(), 20.0, FontWeight.Bold);
        double top = 62.0;
        // At most nine rows are drawn and any extra rows are dropped; an empty list leaves only
        // the title and the close button.
        foreach (var row in rows.Take(9))
        {
            DrawSummaryCard(Canvas, 20.0, top, 580.0, row.Item1, row.Item2, row.Item3);
            // Rows step down by 36, so the ninth card starts at 62 + 8 × 36 = 350, above the close
            // button at 374.
            top += 36.0;
        }
        AddButton(Canvas, 520.0, 374.0, 72.0, StringTable.LookupString686(), context.CloseWindow);
        await context.Dialog.ShowDialog(this);
    }
}
