/*
 * Builds the window's row widgets and handles its timer, pointer, resize and button events. Static
 * tables of label pairs and band triples are filled once from StringTable lookups. BuildButtonRow
 * lays out a fixed-size row of badge, two labels and a button on a Canvas. BuildBandRow and
 * BuildSecondaryRow pick status and text strings from a band's state and the display language,
 * then pass them to CreateRow. OnStopTimers saves the layout, stops every timer and resets
 * AppState.
 */
using System;
using System.Diagnostics;
using System.Text;
using App.Strings;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Core;
using DxSpots;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    private readonly partial record struct FrequencyColor
    {
        private readonly double frequencyMhz;

        private readonly string color;

        public double FrequencyMhz
        {
            get
            {
                return frequencyMhz;
            }
            init
            {
                frequencyMhz = value;
            }
        }

        public string Color
        {
            get
            {
                return color;
            }
            init
            {
                color = value;
            }
        }

        /// <summary>
        /// The tuple assignment sets both backing fields in one statement, bypassing the init
        /// accessors, which only store the value anyway.
        /// </summary>
        public FrequencyColor(double FrequencyMhz, string Color)
        {
            (frequencyMhz, color) = (FrequencyMhz, Color);
        }

        /// <summary>
        /// Prints the type name and the opening brace, then the members. A space goes before '}'
        /// only when PrintMembers wrote something, which gives "{ ... }" or "{}".
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(StringTable.fny());
            stringBuilder.Append(StringTable.els());
            // PrintMembers is the record-generated printer; it appends the public properties as
            // "FrequencyMhz = 14.2, Color = ..." and returns true when it wrote at least one.
            bool hasMembers = PrintMembers(stringBuilder);
            if (hasMembers)
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }
    }

    /// <summary>
    /// DateTimeKind.Utc marks this instant as UTC, so comparing it with local times would be off by
    /// the zone offset.
    /// </summary>
    private static readonly DateTime ExpiryDate = new DateTime(2026, 7, 20, 0, 0, 0, DateTimeKind.Utc);

    private static readonly TimeSpan GraceInterval = TimeSpan.FromMinutes(30.0);

    /// <summary>
    /// Five label pairs, each built from two StringTable lookups when the class is first used;
    /// readonly fixes the array reference, not its elements.
    /// </summary>
    private static readonly BandInfo[] LabelPairs = new BandInfo[5]
    {
        new BandInfo(StringTable.dog(), StringTable.efs()),
        new BandInfo(StringTable.dom(), StringTable.eft()),
        new BandInfo(StringTable.don(), StringTable.efu()),
        new BandInfo(StringTable.dov(), StringTable.efv()),
        new BandInfo(StringTable.doo(), StringTable.efw())
    };

    /// <summary>
    /// Eighteen rows of three strings each, resolved once from StringTable like the label pairs
    /// above.
    /// </summary>
    private static readonly BandTriple[] BandRows = new BandTriple[18]
    {
        new BandTriple(StringTable.efx(), StringTable.efy(), StringTable.efz()),
        new BandTriple(StringTable.ega(), StringTable.egb(), StringTable.egc()),
        new BandTriple(StringTable.egd(), StringTable.ege(), StringTable.egf()),
        new BandTriple(StringTable.egg(), StringTable.egh(), StringTable.egi()),
        new BandTriple(StringTable.egj(), StringTable.egk(), StringTable.egl()),
        new BandTriple(StringTable.egm(), StringTable.egn(), StringTable.ego()),
        new BandTriple(StringTable.egp(), StringTable.egq(), StringTable.egr()),
        new BandTriple(StringTable.egs(), StringTable.egt(), StringTable.egu()),
        new BandTriple(StringTable.egv(), StringTable.egw(), StringTable.egx()),
        new BandTriple(StringTable.egy(), StringTable.egz(), StringTable.eha()),
        new BandTriple(StringTable.ehb(), StringTable.ehc(), StringTable.ehd()),
        new BandTriple(StringTable.ehe(), StringTable.ehf(), StringTable.ehg()),
        new BandTriple(StringTable.ehh(), StringTable.ehi(), StringTable.ehj()),
        new BandTriple(StringTable.ehk(), StringTable.ehl(), StringTable.ehm()),
        new BandTriple(StringTable.ehn(), StringTable.eho(), StringTable.ehp()),
        new BandTriple(StringTable.ehq(), StringTable.ehr(), StringTable.ehs()),
        new BandTriple(StringTable.eht(), StringTable.ehu(), StringTable.ehv()),
        new BandTriple(StringTable.ehw(), StringTable.ehx(), StringTable.ehy())
    };

    /// <summary>
    /// Positions are fixed pixels inside a 440x36 row: badge at (8,6) sized 48x24 leaves 6 above
    /// and below, labels start at 66 (10 past the badge's right edge at 56), and the 76-wide button
    /// at 348 ends at 424.
    /// </summary>
    private static void BuildButtonRow(Canvas canvas, double left, double top, string badgeText, string title, string subtitle, string buttonText, string accentColor, Action onClick)
    {
        Border row = new Border
        {
            Width = 440.0,
            Height = 36.0,
            Background = Brush.Parse(StringTable.LookupString682()),
            CornerRadius = new CornerRadius(3.0)
        };
        // An inner Canvas lets the badge, labels and button be placed relative to the row instead
        // of the outer canvas.
        Canvas content = new Canvas();
        row.Child = content;
        Canvas.SetLeft(row, left);
        Canvas.SetTop(row, top);
        canvas.Children.Add(row);

        Border badge = new Border
        {
            Width = 48.0,
            Height = 24.0,
            Background = Brush.Parse(accentColor),
            BorderBrush = Brush.Parse(accentColor),
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(2.0)
        };
        Canvas.SetLeft(badge, 8.0);
        Canvas.SetTop(badge, 6.0);
        content.Children.Add(badge);
        // The text block matches the badge's 48x24 size so centre alignment puts the badge text in
        // its middle.
        badge.Child = new TextBlock
        {
            Text = badgeText,
            Width = 48.0,
            Height = 24.0,
            Foreground = Brush.Parse(StringTable.div()),
            FontSize = 10.0,
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        AddLabel(content, title, 66.0, 3.0, 210.0, 16.0, StringTable.dff(), 11.0, FontWeight.Bold);
        // Title spans 3 to 19 and subtitle 18 to 33, so the two lines overlap by one pixel and
        // stay inside the 36-high row.
        AddLabel(content, subtitle, 66.0, 18.0, 250.0, 15.0, StringTable.dfh(), 9.0, FontWeight.Normal);

        Button button = new Button
        {
            Content = buttonText,
            Width = 76.0,
            Height = 26.0,
            Background = Brush.Parse(StringTable.dhp()),
            Foreground = Brush.Parse(StringTable.dhj()),
            BorderBrush = Brush.Parse(accentColor),
            BorderThickness = new Thickness(1.0),
            FontSize = 10.0,
            FontWeight = FontWeight.Bold
        };
        Canvas.SetLeft(button, 348.0);
        // Top 5 with height 26 leaves 5 pixels below as well, centring the button in the row.
        Canvas.SetTop(button, 5.0);
        // Sender and event args are discarded; onClick runs on every click, so a null callback
        // only fails when the button is pressed.
        button.Click += (_, _) => onClick();
        content.Children.Add(button);
    }

    /// <summary>
    /// Asks the shell to open the URL; if that throws, starts the program named by a StringTable
    /// lookup with the URL as its only argument, and ArgumentList passes it without manual quoting.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // Any failure of the second launch is swallowed too, so the caller gets no sign that
            // nothing opened.
            try
            {
                ProcessStartInfo fallback = new ProcessStartInfo(StringTable.LookupString515());
                fallback.ArgumentList.Add(url);
                Process.Start(fallback);
            }
            catch
            {
            }
        }
    }

    private void OnTimerTick(object sender, EventArgs e)
    {
        // Stopping animationTimer before saving makes each tick save the layout once instead of on
        // every interval.
        animationTimer.Stop();
        SaveLayout();
    }

    private void OnRefreshTick(object sender, EventArgs e)
    {
        UpdateClock();
    }

    /// <summary>
    /// Shutdown order: the pending layout save runs before the other timers stop, so a debounce
    /// that is still waiting is flushed instead of lost. AppState.Reset() runs last, after no timer
    /// can fire again.
    /// </summary>
    private void OnStopTimers(object sender, EventArgs e)
    {
        animationTimer.Stop();
        SaveLayout();
        minuteTimer.Stop();
        dailyTimer.Stop();
        keepAliveTimer.Stop();
        clockTimer.Stop();
        reloadTimer.Stop();
        statusTimer.Stop();
        panelTimer.Stop();
        AppState.Reset();
    }

    private void OnPointerMoved(object sender, PixelPointEventArgs e)
    {
        // The position is stored before the timer restarts, so any save the timer triggers sees
        // the latest point.
        lastPosition = e.Point;
        RestartSaveTimer();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Scale is synced before the toolbar is laid out, and the save timer is restarted last.
        SyncWindowScale();
        LayoutToolbar();
        RestartSaveTimer();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnMinimizeClicked(object sender, RoutedEventArgs e)
    {
        base.WindowState = WindowState.Minimized;
    }

    private void OnSettingsClicked(object sender, RoutedEventArgs e)
    {
        // The settings button toggles the topmost state; the help button below toggles the display
        // mode.
        ToggleTopmost();
    }

    private void OnHelpClicked(object sender, RoutedEventArgs e)
    {
        ToggleDisplayMode();
    }

    private void RefreshRows()
    {
        // The task from ShowLicenseDialogAsync is not awaited, so RefreshRows returns while the
        // dialog may still be open.
        ShowLicenseDialogAsync();
    }

    private BandCard BuildBandRow((string, BandState) band)
    {
        string text = band.Item1;
        // A band is special when its name equals one of three StringTable strings; special bands
        // take fixed code ddr and their own texts whatever their state.
        bool isSpecial = text == StringTable.dkk() || text == StringTable.dkl() || text == StringTable.dkm();
        // Non-special bands split only on state 2 versus every other state, so states 0, 1 and 3
        // produce the same strings.
        string status = isSpecial ? StringTable.dcy() : band.Item2 == (BandState)2 ? StringTable.dcu() : StringTable.dcw();
        string note = isSpecial
            ? (language == DisplayLanguage.English ? StringTable.eib() : StringTable.LookupString586())
            : band.Item2 == (BandState)2
                ? StringTable.LookupString686()
                : (language == DisplayLanguage.English ? StringTable.eia() : StringTable.ehz());
        string detail = isSpecial
            ? (language == DisplayLanguage.English ? StringTable.eih() : StringTable.eig())
            : band.Item2 == (BandState)2
                ? (language == DisplayLanguage.English ? StringTable.eif() : StringTable.eie())
                : (language == DisplayLanguage.English ? StringTable.eid() : StringTable.eic());
        // The hint depends only on whether the band is special and on the language, never on the
        // state.
        string hint = isSpecial
            ? (language == DisplayLanguage.English ? StringTable.eil() : StringTable.eik())
            : (language == DisplayLanguage.English ? StringTable.eij() : StringTable.eii());
        // Texts go to CreateRow in the order name with suffix, status, note, detail, hint.
        return CreateRow(isSpecial ? StringTable.ddr() : GetStateCode(band.Item2), new string[] { EnsureSuffix(band.Item1), status, note, detail, hint });
    }

    /// <summary>
    /// Secondary rows split on state 1 versus every other state and pass six texts: name with
    /// suffix, state text, a marker string, status, note and detail.
    /// </summary>
    private BandCard BuildSecondaryRow((string, BandState) band)
    {
        string status = band.Item2 == (BandState)1 ? StringTable.ein() : StringTable.eim();
        string note = band.Item2 == (BandState)1
            ? (language == DisplayLanguage.English ? StringTable.eiq() : StringTable.eip())
            : (language == DisplayLanguage.English ? StringTable.eio() : StringTable.ddg());
        string detail = band.Item2 == (BandState)1
            ? (language == DisplayLanguage.English ? StringTable.eiu() : StringTable.eit())
            : (language == DisplayLanguage.English ? StringTable.eis() : StringTable.eir());
        // For state 1 the marker is StringTable.dov, the same lookup used in the fourth LabelPairs
        // entry; other states get eiv.
        return CreateRow(GetStateCode(band.Item2), new string[] { EnsureSuffix(band.Item1), GetStateText(band.Item2), band.Item2 == (BandState)1 ? StringTable.dov() : StringTable.eiv(), status, note, detail });
    }
}
