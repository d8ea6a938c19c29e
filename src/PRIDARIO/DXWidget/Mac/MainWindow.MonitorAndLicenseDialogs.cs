/*
 * Builds four modal dialogs for the main window: a band monitor, a license screen, a choice menu
 * and a spot report. Each method creates a small per-dialog data object and fills it with the
 * owner, the host window and the controls. It then places labels, boxes and buttons at fixed
 * coordinates on a Canvas and wires the buttons to methods on that object or on
 * DelegateCache.Instance. Finally it awaits ShowDialog, so the caller resumes only after the
 * dialog closes. Most text is picked from StringTable by whether language holds its default value,
 * and the band monitor also runs a one-second refresh timer for as long as its window is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

using App.Strings;
using DxSpots;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow
{
    /// <summary>
    /// Gathers the current info and the awaited location before creating any window, because the
    /// header subtitle needs the timeframe's city and coordinates.
    /// </summary>
    private async Task ShowBandMonitorAsync()
    {
        var page = new PageData();
        page.Owner = this;
        page.Filter = BuildCurrentInfo();
        page.Timeframe = await FetchLocationAsync();
        IReadOnlyList<string> enabledBands = BandCatalog.LoadBands();
        // The two StringTable calls differ only by the language test; the window is 780 by 610 and
        // has no extra option passed.
        page.HostWindow = CreateDialogWindow(language == default ? StringTable.gfy() : StringTable.gfx(), 780, 610, null);
        var root = new Canvas { Background = Brush.Parse(StringTable.dhy()) };
        page.HostWindow.Content = root;
        // The subtitle joins the city and the Maidenhead grid square computed from the timeframe's
        // latitude and longitude; the two branches differ only in their final string.
        AddHeader(root, language == default ? StringTable.gga() : StringTable.gfz(), language == default
            ? $"{StringTable.djq()}{page.Timeframe.City}{StringTable.LookupString522()}{ToMaidenheadGrid(page.Timeframe.Latitude, page.Timeframe.Longitude)}{StringTable.ggc()}"
            : $"{StringTable.djq()}{page.Timeframe.City}{StringTable.LookupString522()}{ToMaidenheadGrid(page.Timeframe.Latitude, page.Timeframe.Longitude)}{StringTable.ggb()}");
        AddLabel(root, language == default ? StringTable.gge() : StringTable.ggd(), 20d, 92d, 740d, 38d, StringTable.dil(), 11d, FontWeight.Normal);
        // Only this label, the chart and the detail box are kept on page; the other labels cannot
        // be reached after layout.
        page.SummaryText = AddLabel(root, StringTable.dcb(), 20d, 142d, 740d, 24d, StringTable.dgd(), 10d, FontWeight.Bold);
        AddLabel(root, language == default ? StringTable.ggg() : StringTable.ggf(), 20d, 174d, 205d, 20d, StringTable.dfh(), 10d, FontWeight.Bold);
        page.Checks = new List<CheckBox>();
        // Band boxes run left to right from x 226, 102 apart and 98 wide, leaving a 4 gap; for
        // example, the third box starts at 226 + 2 * 102 = 430.
        var bandX = 226d;
        foreach (var definition in LabelPairs)
        {
            // A box starts checked when its band is in the loaded list, compared ordinally and
            // ignoring case.
            var bandCheck = AddCheckBox(root, bandX, 170d, string.Concat(FormatBandLabel(definition.Band), StringTable.dju(), definition.Frequency, StringTable.djv()), enabledBands.Contains(definition.Band, StringComparer.OrdinalIgnoreCase));
            // Tag holds the raw band name, while the visible text is the formatted label joined
            // with the frequency.
            bandCheck.Tag = definition.Band;
            bandCheck.Width = 98d;
            page.Checks.Add(bandCheck);
            bandX += 102d;
        }

        page.Chart = new Canvas { Width = 740, Height = 204 };
        Canvas.SetLeft(page.Chart, 20d);
        Canvas.SetTop(page.Chart, 206d);
        root.Children.Add(page.Chart);
        page.DetailText = AddTextBox(root, StringTable.dcb(), 20d, 424d, 740d, 94d);

        // Handlers are attached only after every box exists with its initial state, so setting
        // those states does not trigger them. Each box gets its own handler that shares the same
        // page.
        foreach (var check in page.Checks)
        {
            var handler = new ApplySelectionHandler();
            handler.Panel = page;
            handler.AllToggle = check;
            check.IsCheckedChanged += handler.OnCheckChanged;
        }

        // Refreshes once at once, so the chart and text are filled before the first timer tick a
        // second later.
        page.Refresh();
        page.RefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        page.RefreshTimer.Tick += page.OnTimerTick;
        // Hooking Closed to page.StopTimer ties the timer's lifetime to the dialog window.
        page.HostWindow.Closed += page.StopTimer;
        page.RefreshTimer.Start();

        AddLabel(root, language == default ? StringTable.ggi() : StringTable.ggh(), 20d, 532d, 520d, 34d, StringTable.dil(), 11d, FontWeight.Normal);
        AddActionButton(root, 560d, 566d, 80d, language == default ? StringTable.fyx() : StringTable.fyw(), page.LoadAsync);
        AddActionButton(root, 660d, 566d, 80d, StringTable.LookupString686(), page.CloseWindow);

        // Awaiting ShowDialog keeps this method pending until the monitor window closes.
        await page.HostWindow.ShowDialog(this);
    }

    private async Task ShowLicenseDialogAsync()
    {
        var login = new LoginContext();
        login.Owner = this;
        login.Target = language == default ? StringTable.ggk() : StringTable.ggj();
        login.Dialog = CreateDialogWindow(login.Target, 560, 450, null);
        var canvas = new Canvas { Background = Brush.Parse(StringTable.dhg()) };
        login.Dialog.Content = canvas;
        var subscription = LicenseManager.ReadCurrentLicense();
        // When HasUnlimitedPlan is true, the text box is read-only with its own colors, and the
        // message opens with a different first sentence.
        login.IsSkipped = LicenseManager.HasUnlimitedPlan();
        // An active subscription shows plan, separator and expiration text; otherwise a fixed
        // string is used.
        var status = subscription.IsActive ? subscription.Plan + StringTable.ggn() + subscription.ExpirationText : language == default ? StringTable.ggm() : StringTable.ggl();
        // The message is the opening sentence, then the client id line, then the status line, each
        // preceded by the same separator and a label.
        var message = (login.IsSkipped ? language == default ? StringTable.ggr() : StringTable.ggq() : language == default ? StringTable.ggp() : StringTable.ggo()) + StringTable.dgn() + (language == default ? StringTable.ggt() : StringTable.ggs()) + StringTable.LookupString592() + ClientInfo.ClientId + StringTable.dgn() + (language == default ? StringTable.ggv() : StringTable.ggu()) + StringTable.LookupString592() + status;

        AddLabel(canvas, message, 16d, 14d, 528d, 88d, StringTable.dff(), 12d, FontWeight.Normal);
        AddLabel(canvas, language == default ? StringTable.ggx() : StringTable.ggw(), 16d, 106d, 528d, 48d, StringTable.ggy(), 11d, FontWeight.Bold);
        // The box is prefilled with the stored license text and accepts multiline, wrapped input.
        login.InputBox = new TextBox { Text = LicenseManager.LoadLicenseText(), Width = 528, Height = 160, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, IsReadOnly = login.IsSkipped, Background = login.IsSkipped ? Brush.Parse(StringTable.ggz()) : Brush.Parse(StringTable.dhr()), Foreground = login.IsSkipped ? Brush.Parse(StringTable.gha()) : Brush.Parse(StringTable.dhs()), FontFamily = new FontFamily(StringTable.dhu()), FontSize = 11 };
        Canvas.SetLeft(login.InputBox, 16); Canvas.SetTop(login.InputBox, 174); canvas.Children.Add(login.InputBox);

        // Reset uses the shared DelegateCache handler; the other three buttons act on login.
        AddButton(canvas, 16d, 360d, 92, language == default ? StringTable.ghc() : StringTable.ghb(), DelegateCache.Instance.StartResetAsync);
        AddButton(canvas, 124d, 360d, 112, language == default ? StringTable.ghe() : StringTable.ghd(), login.OpenAuthorizeUrl);
        AddButton(canvas, 352d, 360d, 92, language == default ? StringTable.ghg() : StringTable.ghf(), login.SubmitAsync);
        AddButton(canvas, 464d, 360d, 80, StringTable.LookupString686(), login.CloseAsync);
        await login.Dialog.ShowDialog(this);
    }

    /// <summary>
    /// Lists five rows, each bound to its own DelegateCache handler, plus a close button.
    /// </summary>
    private async Task ShowChoiceDialogAsync()
    {
        var choice = new ChoiceDialogData();
        choice.Dialog = CreateDialogWindow(language == default ? StringTable.ghi() : StringTable.ghh(), 480, 370, null);
        var canvas = new Canvas { Background = Brush.Parse(StringTable.dhg()) }; choice.Dialog.Content = canvas;

        AddLabel(canvas, language == default ? StringTable.ghk() : StringTable.ghj(), 18d, 16d, 430d, 26d, StringTable.dgc(), 18d, FontWeight.Bold);
        AddLabel(canvas, language == default ? StringTable.ghm() : StringTable.ghl(), 20d, 48d, 430d, 34d, StringTable.dil(), 12d, FontWeight.Normal);
        var buttonColor = language == default ? StringTable.gho() : StringTable.ghn();

        // Rows sit 42 apart, at y 96, 138, 180, 222 and 264, with the close button below them at
        // 332.
        BuildButtonRow(canvas, 20d, 96d, StringTable.ghp(), StringTable.ghq(), language == default ? StringTable.ghs() : StringTable.ghr(), buttonColor, StringTable.ght(), DelegateCache.Instance.ShowRestartNotice);
        BuildButtonRow(canvas, 20d, 138d, StringTable.ghu(), StringTable.ghv(), language == default ? StringTable.ghx() : StringTable.ghw(), buttonColor, StringTable.ghy(), DelegateCache.Instance.ShowSaveNotice);
        BuildButtonRow(canvas, 20d, 180d, StringTable.ghz(), StringTable.gia(), language == default ? StringTable.gic() : StringTable.gib(), buttonColor, StringTable.gid(), DelegateCache.Instance.ShowLoadNotice);
        BuildButtonRow(canvas, 20d, 222d, StringTable.eyg(), StringTable.gie(), language == default ? StringTable.gig() : StringTable.gif(), buttonColor, StringTable.gih(), DelegateCache.Instance.ShowClearNotice);
        // Unlike the other rows, this row's second text also depends on the language test.
        BuildButtonRow(canvas, 20d, 264d, StringTable.gii(), language == default ? StringTable.gik() : StringTable.gij(), language == default ? StringTable.gim() : StringTable.gil(), buttonColor, StringTable.ddr(), DelegateCache.Instance.ShowAboutNotice);
        AddButton(canvas, 388d, 332d, 72, StringTable.LookupString686(), choice.CloseAsync);

        await choice.Dialog.ShowDialog(this);
    }

    /// <summary>
    /// Loads the data first and builds the spot rows once; the table and the nearest-spot text both
    /// reuse them.
    /// </summary>
    private async Task ShowSpotReportAsync()
    {
        var report = new ReportDialogData();
        report.owner = this;
        var solar = BuildCurrentInfo();
        var coordinates = BuildSelectedSpot();
        var worked = EntryRepository.LoadLog();
        IReadOnlyList<Spot> spots = await GetSpotsOrEmptyAsync();
        var packageRows = BuildSpotRows(solar, coordinates, worked, spots);
        report.window = CreateDialogWindow(language == default ? StringTable.gio() : StringTable.gin(), 650, 430, null);
        var canvas = new Canvas { Background = Brush.Parse(StringTable.dhy()) };
        report.window.Content = canvas;
        AddHeader(canvas, language == default ? StringTable.giq() : StringTable.gip(), language == default ? StringTable.gis() : StringTable.gir());
        // The eight column widths add up to 594, so a table starting at x 20 ends at 614 inside
        // the 650-wide window. Each row is converted by report.BuildRow.
        AddTable(canvas, 20d, 82d, [new(StringTable.gag(), 56), new(StringTable.git(), 72), new(StringTable.LookupString717(), 112), new(StringTable.giu(), 76), new(language == default ? StringTable.LookupString594() : StringTable.LookupString593(), 52), new(StringTable.fxz(), 56), new(StringTable.gcs(), 84), new(language == default ? StringTable.LookupString606() : StringTable.LookupString605(), 86)], packageRows.Select(report.BuildRow).ToArray(), 32d, 6);
        // Receives the same rows and worked log used for the table, so the text matches what is
        // listed.
        AddTextBox(canvas, DescribeNearestSpot(packageRows, worked), 20d, 300d, 610d, 48);
        AddLabel(canvas, language == default ? StringTable.giw() : StringTable.giv(), 20d, 358d, 460d, 20d, StringTable.dgd(), 10d, FontWeight.Bold);
        // Export and close are both bound to the report object, which holds the window that close
        // needs.
        AddActionButton(canvas, 20d, 390d, 112, language == default ? StringTable.giy() : StringTable.gix(), report.ExportAsync);
        AddActionButton(canvas, 550d, 390d, 80, StringTable.LookupString686(), report.CloseWindow);
        await report.window.ShowDialog(this);
    }
}
