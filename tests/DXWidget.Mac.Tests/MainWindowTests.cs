/*
 * Drives MainWindow on Avalonia's headless platform. The tests cover the clock, corner resizing,
 * position, the language and topmost toggles, band chips from a cached solar report, licence
 * status, link opening, timer lifetime, the first-run prompt, and colours, callsign and opacity
 * read from their stores. Persistence across starts is checked by closing one window and opening a
 * second in the same test, which reads what the first one saved. Open shows each window and runs
 * the queued dispatcher jobs, so start-up work has finished before anything is asserted.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using App.Awards;
using App.Strings;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using DxSpots;
using PRIDARIO.DXWidget.Mac;

namespace DXWidget.Mac.Tests;

public class MainWindowTests
{
    public MainWindowTests() => TestSetup.ClearSavedFiles();

    private static MainWindow Open()
    {
        var window = new MainWindow();
        window.Show();
        // Runs pending UI jobs so the handlers that run on opening have finished before the test
        // inspects the window.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static T Named<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>
    /// Raises Click directly on the named button, without pointer input or hit testing.
    /// </summary>
    private static void Click(Window window, string button) =>
        Named<Button>(window, button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Pumps the dispatcher every 20 ms for the given time so that DispatcherTimer ticks can run.
    /// Sleeping alone would block the UI thread, and no tick would fire.
    /// </summary>
    private static void Wait(TimeSpan time)
    {
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < time)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }

    [AvaloniaFact]
    public void WindowOpensAndShowsTheTimeEverySecond()
    {
        var window = Open();
        var clock = Named<TextBlock>(window, "UtcText");
        // The clock text is parsed with the dew() format as UTC and must be within five seconds of
        // now.
        var shown = DateTime.ParseExact(clock.Text!, StringTable.dew(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        Assert.InRange(DateTime.UtcNow - shown, TimeSpan.Zero, TimeSpan.FromSeconds(5));

        // 2.2 seconds always crosses at least one whole-second boundary, so the shown time must
        // change.
        Wait(TimeSpan.FromMilliseconds(2200));
        Assert.NotEqual(shown, DateTime.ParseExact(clock.Text!, StringTable.dew(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal));
        window.Close();
    }

    [AvaloniaFact]
    public void CornerDragResizesSquareAndTheLayoutIsRestoredAtNextStart()
    {
        var window = Open();
        // The press lands near the bottom-right corner of the 470-pixel window. The drag moves 100
        // right and 80 down, yet both sides become 570, so the larger movement sets the square.
        window.MouseDown(new Point(455, 456), MouseButton.Left);
        window.MouseMove(new Point(555, 536));
        window.MouseUp(new Point(555, 536), MouseButton.Left);
        Assert.Equal(570, window.Width);
        Assert.Equal(570, window.Height);

        // A drag far past the limit stops at 1.35 times the 470 base.
        window.MouseDown(new Point(455, 456) * (570 / 470.0), MouseButton.Left);
        window.MouseMove(new Point(1500, 1500));
        window.MouseUp(new Point(1500, 1500), MouseButton.Left);
        // 470 × 1.35 = 634.5, which Math.Round rounds to the even value, 634.
        Assert.Equal(Math.Round(470 * 1.35), window.Width);
        window.Close();

        var again = Open();
        // The new window opens at the size the first one reached.
        Assert.Equal(Math.Round(470 * 1.35), again.Width);
        again.Close();
    }

    [AvaloniaFact]
    public void PositionIsRestoredAfterClose()
    {
        var window = Open();
        // A position set on the window is read back by the next window.
        window.Position = new PixelPoint(321, 123);
        window.Close();

        var again = Open();
        Assert.Equal(new PixelPoint(321, 123), again.Position);
        again.Close();
    }

    [AvaloniaFact]
    public void PressOnAChoiceListOpensItInsteadOfMovingTheWindow()
    {
        var window = Open();
        var list = Named<ComboBox>(window, "modeChoiceBox");
        // Point (380, 351) lies on modeChoiceBox. Pressing there opens its drop-down instead of
        // starting a window drag, and releasing leaves it open.
        window.MouseDown(new Point(380, 351), MouseButton.Left);
        Assert.True(list.IsDropDownOpen);
        window.MouseUp(new Point(380, 351), MouseButton.Left);
        Assert.True(list.IsDropDownOpen);
        window.Close();
    }

    [AvaloniaFact]
    public void LanguageToggleChangesLabelsKeepsChoicesAndIsRestored()
    {
        var window = Open();
        var mode = Named<TextBlock>(window, "modeText");
        var english = mode.Text;
        // A choice made before the toggle must survive the change of language.
        Named<ComboBox>(window, "primaryChoiceBox").SelectedIndex = 3;

        Click(window, "modeButton");

        // After modeButton, modeText shows ddv(). The next window starts in that language, and a
        // second click brings the English text back.
        Assert.Equal(StringTable.ddv(), mode.Text);
        Assert.NotEqual(english, mode.Text);
        Assert.Equal(3, Named<ComboBox>(window, "primaryChoiceBox").SelectedIndex);
        window.Close();

        var again = Open();
        Assert.Equal(StringTable.ddv(), Named<TextBlock>(again, "modeText").Text);
        Click(again, "modeButton");
        Assert.Equal(english, Named<TextBlock>(again, "modeText").Text);
        again.Close();
    }

    [AvaloniaFact]
    public void AlwaysOnTopToggles()
    {
        var window = Open();
        // Windows start topmost. When the toggle turns that off, its button reads GO ON TOP.
        Assert.True(window.Topmost);
        Click(window, "topmostToggleButton");
        Assert.False(window.Topmost);
        Assert.Equal("GO ON TOP", Named<Button>(window, "topmostToggleButton").Content);
        Click(window, "topmostToggleButton");
        Assert.True(window.Topmost);
        window.Close();
    }

    [AvaloniaFact]
    public void BandChipsArePaintedFromTheSolarReport()
    {
        // A cached report with two bands; the window copies their names into its labels and shows
        // the report's Sfi and K values.
        var report = PropagationReport.CreateDefault(DisplayLanguage.English) with
        {
            Source = "test",
            Bands = [new BandStatus(StringTable.dkk(), BandState.Good, ""), new BandStatus(StringTable.dcq(), BandState.Poor, "")],
        };
        ConditionsCache.SaveSolarConditions(report);

        var window = Open();
        Assert.Equal(StringTable.dkk(), Named<TextBlock>(window, "scoreLabelOne").Text);
        Assert.Equal(StringTable.dcq(), Named<TextBlock>(window, "hourLabelOne").Text);
        Assert.Equal(report.Sfi, Named<TextBlock>(window, "dateText").Text);
        Assert.Equal(report.K, Named<TextBlock>(window, "kIndexBlock").Text);
        window.Close();
    }

    [AvaloniaFact]
    public void StatusTextShowsTheLicenceState()
    {
        var window = Open();
        // With saved files cleared, no licence is active and statusText matches the English status
        // text.
        Assert.Equal(LicenseManager.GetLicenseStatusText(DisplayLanguage.English), Named<TextBlock>(window, "statusText").Text);
        Assert.False(LicenseManager.HasActiveLicense());
        window.Close();
    }

    [AvaloniaFact]
    public void LinkButtonOpensItsPageThroughTheSystemOpener()
    {
        var window = Open();
        // PagesOpenedDuring collects the pages the click asks the system to open; exactly one,
        // fpw(), is expected.
        Assert.Equal([StringTable.fpw()], TestSetup.PagesOpenedDuring(() => Click(window, "themeOneButton")));
        window.Close();
    }

    [AvaloniaFact]
    public void EveryTimerRunsWhileOpenAndStopsOnClose()
    {
        // The flag is saved as true before opening and reset to false after closing, so it does
        // not carry into other tests.
        ConfigFileStore.SaveFlag(true);
        var window = Open();
        // Collects every DispatcherTimer field of the window by reflection, keyed by field name.
        var timers = typeof(MainWindow).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Where(field => field.FieldType == typeof(DispatcherTimer))
            .ToDictionary(field => field.Name, field => (DispatcherTimer)field.GetValue(window)!);
        foreach (var name in new[] { "clockTimer", "reloadTimer", "statusTimer", "panelTimer", "minuteTimer", "dailyTimer" })
        {
            Assert.True(timers[name].IsEnabled, name);
        }

        window.Close();
        ConfigFileStore.SaveFlag(false);
        // All collected timers must be stopped after close, including any not in the list of six.
        Assert.All(timers.Values, timer => Assert.False(timer.IsEnabled));
    }

    [AvaloniaFact]
    public void FirstRunPromptShowsOnce()
    {
        // Deleting the marker makes this start a first run. Clicking LookupString686() on the
        // prompt writes the marker, so the next window owns no window after 1.6 seconds.
        File.Delete(TestSetup.PromptMarker);
        var window = Open();
        var prompt = Screen.WaitForWindow(window, StringTable.BetaVersionTitle());
        Screen.Click(prompt, StringTable.LookupString686());
        Screen.WaitUntil(() => File.Exists(TestSetup.PromptMarker));
        window.Close();

        var again = Open();
        Wait(TimeSpan.FromMilliseconds(1600));
        Assert.Empty(again.OwnedWindows);
        again.Close();
    }

    [AvaloniaFact]
    public void ColoursCallsignAndOpacityComeFromTheirStores()
    {
        // Colours, callsign and opacity are saved before the window opens, so it must read them at
        // start.
        ColorSettingsStore.SaveColors(new ColorScheme("#123456", "#ABCDEF"));
        IdentityStore.SaveIdentity("dl1abc");
        OpacityStore.SaveZoomPercent(85);

        var window = Open();
        Assert.Equal(Color.Parse("#123456"), ((ISolidColorBrush)Named<TextBlock>(window, "UtcText").Foreground!).Color);
        Assert.Equal(Color.Parse("#ABCDEF"), ((ISolidColorBrush)Named<TextBlock>(window, "CallsignText").Foreground!).Color);
        // The saved "dl1abc" is shown upper-cased.
        Assert.Equal("DL1ABC", Named<TextBlock>(window, "CallsignText").Text);
        // Without an active licence the opacity is reset to full at start.
        Assert.Equal(1.0, window.Opacity);
        // The reset is written back to the store, so it reads 100 after 85 was saved.
        Assert.Equal(100, OpacityStore.LoadZoomPercent());
        window.Close();
    }
}
