/*
 * Checks that each way MainWindow offers to open a screen produces a window with the expected
 * title. The ways covered are toolbar buttons, dialog methods, dashboard commands and a startup
 * action named in an environment variable. Expected titles are given as StringTable method names
 * and looked up by reflection. TitleOpenedBy is the shared path: show the window, note the windows
 * it already owns, run the trigger, wait for a new owned window, close it by its own button and
 * close the main window. The constructor clears saved files and caches a report whose six bands
 * all differ.
 */
using System.Reflection;
using App.Awards;
using App.Strings;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DxSpots;
using PRIDARIO.DXWidget.Mac;

namespace DXWidget.Mac.Tests;

/// <summary>
/// Each place the program has for a screen opens that screen: the window that appears carries the
/// screen's own title.
/// </summary>
public class ScreenTests
{
    /// <summary>
    /// Instance members, public or not; static members are left out.
    /// </summary>
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    public ScreenTests()
    {
        TestSetup.ClearSavedFiles();
        // A report whose bands all differ, as a fetched one has, for the screens that rank bands.
        string[] bands = [StringTable.dkk(), StringTable.dkl(), StringTable.dkm(), StringTable.dkn(), StringTable.dko(), StringTable.dog()];
        // Only Bands is replaced in the default English report; every band is Good.
        ConditionsCache.SaveSolarConditions(PropagationReport.CreateDefault(DisplayLanguage.English) with
        {
            Bands = bands.Select(band => new BandStatus(band, BandState.Good, "")).ToArray(),
        });
    }

    /// <summary>
    /// Invokes a public static parameterless StringTable method by name, since InlineData can only
    /// pass the name.
    /// </summary>
    private static string Title(string member) => (string)typeof(StringTable).GetMethod(member)!.Invoke(null, null)!;

    /// <summary>Runs the place and returns the title of the first window it opens.</summary>
    private static string TitleOpenedBy(Action<MainWindow> place, MainWindow? window = null)
    {
        // A new window is created when none is passed in.
        window ??= new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // Windows already owned after start-up jobs are left out, so only a window opened by the
        // trigger is taken.
        var before = window.OwnedWindows.ToList();
        place(window);
        Window? opened = null;
        // Waits up to Screen.WaitUntil's 20-second limit, then throws TimeoutException.
        Screen.WaitUntil(() => (opened = window.OwnedWindows.Except(before).FirstOrDefault()) != null);

        var title = opened!.Title;
        // Every screen closes by its own Close button; two label it their own way.
        Screen.Click(opened, title == StringTable.fyz() ? StringTable.fzz() : title == StringTable.LookupString2386() ? StringTable.LookupString2400() : StringTable.LookupString686());
        // After its close button is clicked, the screen must no longer be visible.
        Assert.False(opened.IsVisible);
        window.Close();
        return title;
    }

    [AvaloniaTheory]
    [InlineData("toolButtonSix", "LookupString1923")]
    [InlineData("toolButtonFive", "LookupString2270")]
    [InlineData("toolButtonFour", "gad")]
    [InlineData("modeSwitchButton", "LookupString2329")]
    [InlineData("settingsButton", "LookupString2102")]
    [InlineData("secondaryActionButton", "LookupString2153")]
    [InlineData("primaryActionButton", "fyz")]
    public void ToolbarAndActionButtonsOpenTheirScreens(string button, string title)
    {
        // Raises Click on the named button and compares the new window's title with the named
        // string.
        Assert.Equal(Title(title), TitleOpenedBy(window => window.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent))));
    }

    [AvaloniaTheory]
    [InlineData("ChangeLocationAsync", "fvx")]
    [InlineData("ShowModeDialogAsync", "fvt")]
    [InlineData("ChangeCallsignAsync", "fwi")]
    [InlineData("ShowLicenseDialogAsync", "ggk")]
    [InlineData("ShowOpacityDialogAsync", "ggk")]
    [InlineData("ImportSettingsAsync", "LookupString1923")]
    [InlineData("ShowChoiceDialogAsync", "ghi")]
    [InlineData("ShowVersionDialogAsync", "gpk")]
    [InlineData("ShowAboutDialogAsync", "gpc")]
    [InlineData("ShowListDialogAsync", "LookupString2378")]
    [InlineData("ShowNoticeDialogAsync", "LookupString1965")]
    [InlineData("ShowConfigDialogAsync", "LookupString2386")]
    public void SettingsHubAndDialogButtonsOpenTheirScreens(string member, string title)
    {
        // Type.EmptyTypes selects the parameterless overload. The returned task is not awaited;
        // the screen appears as the dispatcher runs. ShowLicenseDialogAsync and
        // ShowOpacityDialogAsync both give ggk().
        Assert.Equal(Title(title), TitleOpenedBy(window => typeof(MainWindow).GetMethod(member, Members, Type.EmptyTypes)!.Invoke(window, null)));
    }

    [AvaloniaFact]
    public void MoreButtonOpensTheDetailScreen()
    {
        // The detail screen takes its title from the first argument, "heading".
        Assert.Equal("heading", TitleOpenedBy(window => typeof(MainWindow).GetMethod("ShowDetailDialogAsync", Members, [typeof(string), typeof(string), typeof(string)])!.Invoke(window, ["heading", "title", "caption"])));
    }

    [AvaloniaTheory]
    [InlineData("OpenSubmissionDialog", "fyz")]
    [InlineData("OpenConditionsSummary", "gbs")]
    [InlineData("OpenUpcomingBandsDialog", "gaj")]
    [InlineData("OpenBandFilterDialog", "LookupString2070")]
    [InlineData("OpenBandMonitor", "gfy")]
    [InlineData("OpenBandDetails", "gbz")]
    [InlineData("OpenTimeSlotsDialog", "LookupString2088")]
    [InlineData("OpenReportDialog", "LookupString1970")]
    [InlineData("OpenContests", "LookupString2256")]
    [InlineData("OpenSettingsHub", "gpt")]
    [InlineData("OpenDashboard", "LookupString2243")]
    [InlineData("OpenLogDialog", "gqg")]
    [InlineData("OpenSpotReport", "gio")]
    [InlineData("OpenAntennaPlanner", "LookupString1937")]
    public void DashboardCommandsOpenTheirScreens(string command, string title)
    {
        // AsyncCommands is a private nested type. It is created through its non-public
        // constructor, its Owner field is set to the window, and then the command method is
        // called.
        var commandsType = typeof(MainWindow).GetNestedType("AsyncCommands", BindingFlags.NonPublic)!;
        Assert.Equal(Title(title), TitleOpenedBy(window =>
        {
            var commands = Activator.CreateInstance(commandsType, true)!;
            commandsType.GetField("Owner", Members)!.SetValue(commands, window);
            commandsType.GetMethod(command, Members)!.Invoke(commands, null);
        }));
    }

    /// <summary>
    /// Each action code maps to the same title as one of the dashboard commands above; for example,
    /// gau opens fyz(), as OpenSubmissionDialog does.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("gau", "fyz")]
    [InlineData("gbc", "gbs")]
    [InlineData("gbd", "gaj")]
    [InlineData("gbi", "LookupString2070")]
    [InlineData("gbj", "gfy")]
    [InlineData("gav", "gbz")]
    [InlineData("gbl", "LookupString2088")]
    [InlineData("gaz", "LookupString1970")]
    [InlineData("gbp", "LookupString2256")]
    [InlineData("gbq", "gpt")]
    [InlineData("gaw", "LookupString2243")]
    [InlineData("gbm", "gqg")]
    [InlineData("gbr", "gio")]
    [InlineData("gbo", "LookupString1937")]
    public void StartupActionOpensItsScreen(string action, string title)
    {
        // The startup action is named by an environment variable, read when the window opens.
        Environment.SetEnvironmentVariable(StringTable.gat(), action);
        try
        {
            // An empty trigger is passed, so any screen must come from the startup action.
            Assert.Equal(Title(title), TitleOpenedBy(_ => { }, new MainWindow()));
        }
        finally
        {
            // Clears the variable even on failure, so later windows do not start with an action.
            Environment.SetEnvironmentVariable(StringTable.gat(), null);
        }
    }
}
