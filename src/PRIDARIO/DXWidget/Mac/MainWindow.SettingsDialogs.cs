/*
 * Builds the main window's modal dialogs: about, version check, settings hub, log table, detail
 * view and opacity picker. Each method creates a window with CreateDialogWindow, sets a Canvas as
 * its content and places labels and buttons at fixed coordinates. Button callbacks are bound to a
 * small per-dialog context object, which holds the window and any controls those handlers later
 * update. Every caption is picked from StringTable by the `language` field. Each method ends by
 * awaiting ShowDialog(this), so its task completes only when the dialog closes.
 */
using App.Strings;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using DxSpots;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    private async Task ShowAboutDialogAsync()
    {
        // The context object lives on through the delegates bound to it, so the Close handler can
        // still reach the dialog after this method is suspended in ShowDialog.
        ExitContext exit = new ExitContext();
        exit.Dialog = CreateDialogWindow(language == DisplayLanguage.English ? StringTable.gpc() : StringTable.gpb(), 540.0, 342.0, null);
        Canvas val2 = new Canvas
        {
            Background = Brush.Parse(StringTable.dhy())
        };
        exit.Dialog.Content = val2;

        AddLabel(val2, language == DisplayLanguage.English ? StringTable.gpe() : StringTable.gpd(), 18.0, 14.0, 320.0, 28.0, StringTable.dgc(), 19.0, FontWeight.Bold);
        AddLabel(val2, language == DisplayLanguage.English ? StringTable.gpg() : StringTable.gpf(), 20.0, 48.0, 500.0, 22.0, StringTable.dfh(), 11.0, FontWeight.Normal);

        // ecA is the running top edge of the link rows. It starts at 84, below the subtitle (48 +
        // 22 = 70), and grows by 36 per row (a 28-high button plus an 8 gap), so the third row
        // sits at 156.
        double ecA = 84.0;
        foreach (var row in GetLabelRows())
        {
            // Each row gets its own context, so each button's OpenLinkAsync delegate is bound to
            // that row's tuple. If one instance were reused and Details overwritten, every button
            // would act on the last row.
            UrlOpenContext link = new UrlOpenContext();
            link.Details = row;
            // The button caption joins Item1 and Item2 with a separator string, and Item4 becomes
            // the label beside it. Item3 is not used in this dialog.
            Button button = AddActionButton(val2, 20.0, ecA, 210.0, link.Details.Item1 + StringTable.dhk() + link.Details.Item2, link.OpenLinkAsync);
            button.Height = 28.0;
            button.FontSize = 10.0;
            // The label starts at x 240, just past the button's right edge (20 + 210), and 3 lower
            // so its 22-high text lines up with the 28-high button.
            AddLabel(val2, link.Details.Item4, 240.0, ecA + 3.0, 280.0, 22.0, StringTable.dfo(), 11.0, FontWeight.Normal);
            ecA += 36.0;
        }

        // This button's handler comes from the shared DelegateCache instance, not from the exit
        // context, and its colours are overridden after creation.
        Button cmpBtn = AddActionButton(val2, 20.0, 300.0, 116.0, language == DisplayLanguage.English ? StringTable.gpi() : StringTable.gph(), DelegateCache.Instance.ShowExitAsync);
        cmpBtn.Background = Brush.Parse(StringTable.gmw());
        cmpBtn.Foreground = Brush.Parse(StringTable.gmx());
        cmpBtn.BorderBrush = Brush.Parse(StringTable.ght());
        // Close spans 448 to 520, leaving the same 20 margin on the right of the 540-wide window
        // as on the left.
        AddButton(val2, 448.0, 300.0, 72.0, StringTable.LookupString686(), exit.CloseAsync);

        await exit.Dialog.ShowDialog(this);
    }

    private async Task ShowVersionDialogAsync()
    {
        // results carries the owner, dialog, status label and per-endpoint labels that its
        // StartAsync, StartLoad and close handlers work with.
        LoadResultsContext results = new LoadResultsContext();
        results.Owner = this;
        results.Dialog = CreateDialogWindow(language == DisplayLanguage.English ? StringTable.gpk() : StringTable.gpj(), 560.0, 430.0, null);
        Canvas canvas = new Canvas
        {
            Background = Brush.Parse(StringTable.dhg())
        };
        results.Dialog.Content = canvas;
        AddLabel(canvas, language == DisplayLanguage.English ? StringTable.gpm() : StringTable.gpl(), 18.0, 16.0, 380.0, 24.0, StringTable.dgc(), 17.0, FontWeight.Bold);
        AddLabel(canvas, StringTable.dcd() + AppConfig.DisplayVersion + StringTable.gpn() + ClientInfo.ShortClientId, 20.0, 46.0, 520.0, 20.0, StringTable.dgp(), 11.0, FontWeight.Bold);
        // The returned label is kept in StatusText so the context's handlers can rewrite the
        // status line.
        results.StatusText = AddLabel(canvas, language == DisplayLanguage.English ? StringTable.gpp() : StringTable.gpo(), 20.0, 78.0, 520.0, 22.0, StringTable.ggy(), 12.0, FontWeight.Bold);
        // ResultTexts is filled in the same order as profiles, so index i of the list is the row
        // for endpoint i.
        results.ResultTexts = new List<TextBlock>();
        string[] profiles = SystemCheck.BuildEndpoints(language);
        for (int i = 0; i < profiles.Length; i++)
        {
            // Rows are placed at 112 + i * 34, so i = 2 sits at 180. Up to seven rows (i = 6 ends
            // at 344) fit above the button row at 374.
            TextBlock row = AddLabel(canvas, StringTable.gpq() + profiles[i], 26.0, 112 + i * 34, 500.0, 28.0, StringTable.dil(), 12.0, FontWeight.Bold);
            results.ResultTexts.Add(row);
        }

        AddButton(canvas, 254.0, 374.0, 96.0, language == DisplayLanguage.English ? StringTable.LookupString565() : StringTable.LookupString564(), results.StartAsync);
        AddButton(canvas, 358.0, 374.0, 72.0, StringTable.gpr(), results.CloseAndPost);
        AddButton(canvas, 438.0, 374.0, 72.0, StringTable.LookupString686(), results.CloseWindowAsync);
        // Post only queues StartLoad on the UI thread and does not run it inline, so it runs after
        // ShowDialog has already been called on the next line.
        Dispatcher.UIThread.Post(results.StartLoad);
        await results.Dialog.ShowDialog(this);
    }

    private async Task ShowSettingsHubAsync()
    {
        // settings holds the dialog and both check boxes, so the toggle handlers and option
        // buttons bound to it can reach them.
        SettingsDialog settings = new SettingsDialog();
        settings.Owner = this;
        settings.Dialog = CreateDialogWindow(language == DisplayLanguage.English ? StringTable.gpt() : StringTable.gps(), 430.0, 470.0, null);
        Canvas contentCanvas = new Canvas
        {
            Background = Brush.Parse(StringTable.dhg())
        };
        settings.Dialog.Content = contentCanvas;

        AddLabel(contentCanvas, language == DisplayLanguage.English ? StringTable.gpv() : StringTable.gpu(), 18.0, 16.0, 390.0, 24.0, StringTable.dgc(), 17.0, FontWeight.Bold);

        // The first box starts from AppOptions.ReadFlag(), and its caption is not switched by
        // language, unlike the second box's.
        settings.FirstCheckBox = new CheckBox
        {
            Content = StringTable.gpw(),
            IsChecked = AppOptions.ReadFlag(),
            Foreground = Brush.Parse(StringTable.dff()),
            Background = Brush.Parse(StringTable.dhg()),
            FontSize = 12.0
        };
        Canvas.SetLeft(settings.FirstCheckBox, 20.0);
        Canvas.SetTop(settings.FirstCheckBox, 54.0);
        contentCanvas.Children.Add(settings.FirstCheckBox);
        // The handler is attached after IsChecked has been set, so loading the stored value does
        // not raise a toggle.
        settings.FirstCheckBox.IsCheckedChanged += settings.OnFirstCheckToggled;

        CheckBox checkBox2 = new CheckBox();
        checkBox2.Content = language == DisplayLanguage.English ? StringTable.gpy() : StringTable.gpx();
        // The second box's starting state comes from a different store, ConfigFileStore, than the
        // first box's.
        checkBox2.IsChecked = ConfigFileStore.LoadFlag();
        checkBox2.Foreground = Brush.Parse(StringTable.dff());
        checkBox2.Background = Brush.Parse(StringTable.dhg());
        checkBox2.FontSize = 12.0;
        settings.SecondCheckBox = checkBox2;
        Canvas.SetLeft(settings.SecondCheckBox, 210.0);
        Canvas.SetTop(settings.SecondCheckBox, 54.0);
        contentCanvas.Children.Add(settings.SecondCheckBox);
        // As with the first box, the subscription comes after the initial value, so only user
        // changes reach OnSecondCheckToggled.
        settings.SecondCheckBox.IsCheckedChanged += settings.OnSecondCheckToggled;

        AddLabel(contentCanvas, language == DisplayLanguage.English ? StringTable.gqa() : StringTable.gpz(), 20.0, 94.0, 390.0, 20.0, StringTable.dil(), 11.0, FontWeight.Bold);
        // Option buttons sit in two 185-wide columns at x 20 and 225, in rows 40 apart from 122 to
        // 242. Wider 390 buttons follow below.
        AddButton(contentCanvas, 20.0, 122.0, 185.0, language == DisplayLanguage.English ? StringTable.fvx() : StringTable.fvw(), settings.ApplyFirstOptionAsync);
        AddButton(contentCanvas, 225.0, 122.0, 185.0, language == DisplayLanguage.English ? StringTable.fvt() : StringTable.fvs(), settings.ApplySecondOptionAsync);
        AddButton(contentCanvas, 20.0, 162.0, 185.0, language == DisplayLanguage.English ? StringTable.fwi() : StringTable.fwh(), settings.ApplyThirdOptionAsync);
        AddButton(contentCanvas, 225.0, 162.0, 185.0, language == DisplayLanguage.English ? StringTable.emp() : StringTable.emo(), settings.ApplyFourthOptionAsync);
        // This caption uses the same strings as the opacity dialog's title.
        AddButton(contentCanvas, 20.0, 202.0, 185.0, language == DisplayLanguage.English ? StringTable.gqc() : StringTable.gqb(), settings.ApplyFifthOptionAsync);
        // The same caption string is bound to CloseAndPost in the version dialog. Here it is bound
        // to CloseAndRefresh.
        AddButton(contentCanvas, 225.0, 202.0, 185.0, StringTable.gpr(), settings.CloseAndRefresh);
        AddButton(contentCanvas, 20.0, 242.0, 185.0, language == DisplayLanguage.English ? StringTable.gpm() : StringTable.gpl(), settings.ApplySixthOptionAsync);
        AddButton(contentCanvas, 225.0, 242.0, 185.0, language == DisplayLanguage.English ? StringTable.giy() : StringTable.gix(), settings.ApplySeventhOptionAsync);
        AddButton(contentCanvas, 20.0, 286.0, 390.0, language == DisplayLanguage.English ? StringTable.ghi() : StringTable.ghh(), settings.ApplyEighthOptionAsync);
        // Like the compare button in the about dialog, this handler comes from DelegateCache
        // rather than from the settings context.
        AddButton(contentCanvas, 20.0, 326.0, 390.0, language == DisplayLanguage.English ? StringTable.gqe() : StringTable.gqd(), DelegateCache.Instance.ShowWarningAsync);
        AddButton(contentCanvas, 338.0, 426.0, 72.0, StringTable.LookupString686(), settings.CloseDialog);
        await settings.Dialog.ShowDialog(this);
    }

    private async Task ShowLogDialogAsync()
    {
        // This context uses the lowercase fields owner and window, and its RefreshAsync,
        // RefreshDetailsAsync and CloseWindow handlers act through them.
        ReloadHandler reload = new ReloadHandler();
        reload.owner = this;
        reload.window = CreateDialogWindow(language == DisplayLanguage.English ? StringTable.gqg() : StringTable.gqf(), 620.0, 420.0, null);
        Canvas canvas = new Canvas
        {
            Background = Brush.Parse(StringTable.dhy())
        };
        reload.window.Content = canvas;
        AddHeader(canvas, language == DisplayLanguage.English ? StringTable.gqi() : StringTable.gqh(), language == DisplayLanguage.English ? StringTable.gqk() : StringTable.gqj());
        AddLabel(canvas, language == DisplayLanguage.English ? StringTable.gqm() : StringTable.gql(), 20.0, 58.0, 580.0, 20.0, StringTable.dgd(), 10.0, FontWeight.Bold);
        // The six column widths add up to 580 (60 + 78 + 74 + 48 + 110 + 210), matching the 580
        // width of the label and text box within the 620 window. The rows come from
        // GetFallbackBands().
        AddTable(canvas, 20.0, 90.0, new AxisLabel[]
        {
            new AxisLabel(language == DisplayLanguage.English ? StringTable.LookupString594() : StringTable.LookupString593(), 60.0),
            new AxisLabel(language == DisplayLanguage.English ? StringTable.gqn() : StringTable.fac(), 78.0),
            new AxisLabel(language == DisplayLanguage.English ? StringTable.gqp() : StringTable.gqo(), 74.0),
            new AxisLabel(StringTable.frn(), 48.0),
            new AxisLabel(language == DisplayLanguage.English ? StringTable.gqr() : StringTable.gqq(), 110.0),
            new AxisLabel(language == DisplayLanguage.English ? StringTable.LookupString606() : StringTable.LookupString605(), 210.0)
        }, GetFallbackBands(), 32.0, 6);
        // The hint box at 320 sits below the table, which starts at 90.
        AddTextBox(canvas, GetStatusHint(), 20.0, 320.0, 580.0, 36.0);
        AddActionButton(canvas, 20.0, 390.0, 92.0, language == DisplayLanguage.English ? StringTable.LookupString565() : StringTable.LookupString564(), reload.RefreshAsync);
        AddActionButton(canvas, 420.0, 390.0, 80.0, language == DisplayLanguage.English ? StringTable.fyx() : StringTable.fyw(), reload.RefreshDetailsAsync);
        AddActionButton(canvas, 520.0, 390.0, 80.0, StringTable.LookupString686(), reload.CloseWindow);
        await reload.window.ShowDialog(this);
    }

    /// <summary>
    /// heading becomes the window title, title the large label, and body the text of the first
    /// card.
    /// </summary>
    private async Task ShowDetailDialogAsync(string heading, string title, string body)
    {
        DetailDialogCloser closer = new DetailDialogCloser();
        closer.window = CreateDialogWindow(heading, 690.0, 500.0, null);
        Canvas cv = new Canvas
        {
            Background = Brush.Parse(StringTable.dhy())
        };
        closer.window.Content = cv;
        AddLabel(cv, title, 20.0, 18.0, 640.0, 32.0, StringTable.dgc(), 20.0, FontWeight.Bold);
        AddLabel(cv, language == DisplayLanguage.English ? StringTable.gqt() : StringTable.gqs(), 22.0, 50.0, 640.0, 24.0, StringTable.dfh(), 11.0, FontWeight.Bold);
        // The viewer is 646 × 350, and the canvas inside it is 626 × 330. A Canvas does not grow
        // to fit its children, so its explicit size sets the scrollable area.
        ScrollViewer scroll = new ScrollViewer
        {
            Width = 646.0,
            Height = 350.0,
            Background = Brush.Parse(StringTable.gdz())
        };
        Canvas.SetLeft(scroll, 22.0);
        Canvas.SetTop(scroll, 86.0);
        Canvas helpCanvas = new Canvas
        {
            Width = 626.0,
            Height = 330.0
        };
        scroll.Content = helpCanvas;
        // The main card is 250 high. The two 306-wide cards below start at 266 (a 16 gap) and at x
        // 0 and 320, so together they span the full 626.
        DrawDetailCard(helpCanvas, 0.0, 0.0, 626.0, 250.0, language == DisplayLanguage.English ? StringTable.gqv() : StringTable.gqu(), body, StringTable.dgc());
        DrawDetailCard(helpCanvas, 0.0, 266.0, 306.0, 62.0, language == DisplayLanguage.English ? StringTable.gqx() : StringTable.gqw(), language == DisplayLanguage.English ? StringTable.gqz() : StringTable.gqy(), StringTable.ddr());
        DrawDetailCard(helpCanvas, 320.0, 266.0, 306.0, 62.0, language == DisplayLanguage.English ? StringTable.gra() : StringTable.frl(), language == DisplayLanguage.English ? StringTable.grc() : StringTable.grb(), StringTable.dgo());
        cv.Children.Add(scroll);
        // Close spans 572 to 668, the right edge of the scroll viewer (22 + 646).
        AddActionButton(cv, 572.0, 456.0, 96.0, StringTable.LookupString686(), closer.CloseWindow);
        await closer.window.ShowDialog(this);
    }

    /// <summary>
    /// Shows the transparency picker, but only with an active licence; without one it calls
    /// ShowLicenseDialogAsync and returns before any window is created, so nothing here is shown or awaited
    /// in that case.
    /// </summary>
    private async Task ShowOpacityDialogAsync()
    {
        ClosePanelContext panel = new ClosePanelContext();
        panel.Owner = this;
        if (!LicenseManager.HasActiveLicense())
        {
            await ShowLicenseDialogAsync();
            return;
        }

        // From here on the licence check has passed, so the dialog is built only for licensed use.
        panel.Dialog = CreateDialogWindow(language == DisplayLanguage.English ? StringTable.gqc() : StringTable.gqb(), 430.0, 214.0, null);
        Canvas canvas = new Canvas
        {
            Background = Brush.Parse(StringTable.dhg())
        };
        panel.Dialog.Content = canvas;
        AddLabel(canvas, language == DisplayLanguage.English ? StringTable.gre() : StringTable.grd(), 18.0, 18.0, 392.0, 44.0, StringTable.dil(), 12.0, FontWeight.Normal);
        // The status line shows the stored percentage from OpacityStore.LoadZoomPercent(). It is
        // kept in panel.StatusText so handlers reaching the panel can change it.
        panel.StatusText = AddLabel(canvas, (language == DisplayLanguage.English ? StringTable.ftu() : StringTable.ftt()) + StringTable.LookupString592() + OpacityStore.LoadZoomPercent() + StringTable.djj(), 18.0, 72.0, 392.0, 22.0, StringTable.dgc(), 12.0, FontWeight.Bold);
        double x = 18.0;
        // The buttons are 68 wide and advance 78, so the five levels land at x 18, 96, 174, 252
        // and 330. The last ends at 398, inside the 430-wide window.
        int[] array = new int[5] { 100, 85, 70, 55, 40 };
        foreach (int val in array)
        {
            // Each level gets its own context, so each ApplyOpacity delegate keeps its own Level.
            // Parent links every one of them back to the shared panel.
            OpacityUpdateContext update = new OpacityUpdateContext();
            update.Parent = panel;
            update.Level = val;
            Button btn = AddActionButton(canvas, x, 112.0, 68.0, update.Level + StringTable.djj(), update.ApplyOpacity);
            btn.Height = 32.0;
            // Only the 100 button gets the distinct background. The other levels share a second
            // brush.
            btn.Background = Brush.Parse((update.Level == 100) ? StringTable.dhp() : StringTable.gmw());
            x += 78.0;
        }

        // The Close button's left edge (330) lines up with the last level button.
        AddButton(canvas, 330.0, 166.0, 80.0, StringTable.LookupString686(), panel.CloseAsync);
        await panel.Dialog.ShowDialog(this);
    }
}
