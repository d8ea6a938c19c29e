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
/// The account, activation, support, self-check, identity and info jobs, through the window and
/// the helpers as the program joins them, against the stand-ins of stubs/.
/// </summary>
public class AccountTests
{
    private static readonly string Token = "A1b2C3d4-E5f6G7h8_I9j0K1l2M3n4O5p6";

    public AccountTests()
    {
        TestSetup.ClearSavedFiles();
        StandIns.Start();
    }

    private static string FindToken(params string[] args) =>
        (string)typeof(ActivationClient).GetMethod("FindToken", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [args])!;

    [AvaloniaFact]
    public async Task AccountStatusRefusalEndsQuietlyAndNeverSignsIn()
    {
        using var requests = new StandInRequests();
        var window = new MainWindow();
        window.Show();

        await (Task)Screen.Run(window, "ActivateAsync")!;

        Assert.True(requests.Saw("GET /api/v1/account/status?client_id=" + Uri.EscapeDataString(ClientIdentity.ClientId)));
        // The refused status with no pending login ends the flow: no login page, no notice, the
        // window stays open and no licence or pending login is saved.
        Assert.Empty(window.OwnedWindows);
        Assert.True(window.IsVisible);
        Assert.False(File.Exists(Path.Combine(AppPaths.BaseDirectory, "licensing-pending-account.json")));
        Assert.Equal(StringTable.EmptyText(), LicenseManager.LoadLicenseText());
        Assert.Equal(StringTable.InactiveLicenseShortText(), window.FindControl<TextBlock>("statusText")!.Text);
        window.Close();
    }

    [AvaloniaFact]
    public void RegistrationWithoutALicenceOpensTheFixedPageWithoutARequest()
    {
        using var requests = new StandInRequests();
        var window = new MainWindow();
        var commandsType = typeof(MainWindow).GetNestedType("AsyncCommands", BindingFlags.NonPublic)!;
        var commands = Activator.CreateInstance(commandsType, true)!;
        commandsType.GetField("Owner")!.SetValue(commands, window);

        // The dashboard's last command; the licence check stops it before the request.
        var opened = TestSetup.PagesOpenedDuring(() => commandsType.GetMethod("OpenClientRegistration", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(commands, null));

        Assert.Equal([StringTable.LookupString2150()], opened);
        Assert.False(requests.Saw("/LookupString2151", 0.3));
    }

    [AvaloniaFact]
    public void ActivationCodeScreenSendsTheCodeAndShowsTheRefusal()
    {
        using var requests = new StandInRequests();
        var window = new MainWindow();
        window.Show();
        Screen.Run(window, "ShowConfigDialogAsync");
        var dialog = Screen.WaitForWindow(window, StringTable.LookupString2386());
        var status = Screen.Find<TextBlock>(dialog).Single(text => text.Text == StringTable.LookupString1827());

        Screen.Click(dialog, StringTable.LookupString2396());
        var prompt = Screen.WaitForWindow(window, StringTable.hes());
        Screen.Find<TextBox>(prompt).Single().Text = Token;
        Screen.Click(prompt, StringTable.LookupString686());

        // Each refusal the screen knows shows its own text, any other message the generic one.
        string[] refusals = [StringTable.hfc(), StringTable.hfe(), StringTable.hfg(), StringTable.hfi(), StringTable.hfk()];
        Screen.WaitUntil(() => refusals.Contains(status.Text));
        Assert.True(requests.Saw("POST /LicenseEndpoint -> 403"));
        Assert.False(AppState.IsActive);
        Assert.Equal(StringTable.EmptyText(), LicenseManager.LoadLicenseText());

        // Checking again reads the stored licence, which stays inactive.
        Screen.Click(dialog, StringTable.LookupString2398());
        Screen.WaitUntil(() => status.Text == StringTable.LookupString1827());
        Assert.False(AppState.IsActive);
        dialog.Close();
        window.Close();
    }

    [Fact]
    public void CommandLineTokenInFlagOrPrefixFormIsSentAndRefused()
    {
        using var requests = new StandInRequests();
        foreach (var args in new[] { new[] { "--other", Constants.fmq(), Token }, [Constants.fmr() + Token] })
        {
            Assert.Equal(Token, FindToken(args));
            // The licence stand-in refuses with no message of its own: the fixed failure text.
            Assert.Equal(new ActivationResult(false, Constants.fnd()), ActivationClient.Activate(args));
        }

        Assert.True(requests.Saw("POST /fnb -> 403"));
        Assert.Contains(Constants.fmp(), File.ReadAllText(AppLog.LogFilePath));
    }

    [Fact]
    public void OnlyTheFirstTokenArgumentCountsAndOnlyAWellFormedToken()
    {
        Assert.Equal(Constants.ddk(), FindToken(Constants.fmr() + Token[..31]));
        Assert.Equal(Constants.ddk(), FindToken(Constants.fmr() + new string('a', 161)));
        Assert.Equal(Constants.ddk(), FindToken(Constants.fmr() + Token + "!"));
        Assert.Equal(Constants.ddk(), FindToken(Constants.fmr() + "short", Constants.fmq(), Token));
        // A flag with nothing after it is passed over.
        Assert.Equal(Constants.ddk(), FindToken(Constants.fmq()));
        Assert.Equal(Token, FindToken("--other", Constants.fmq().ToUpperInvariant(), " " + Token + " "));
        // The address form carries the token in its query.
        Assert.Equal(Token, FindToken(Constants.fms() + "?" + Constants.fmu() + "=" + Token));
    }

    [AvaloniaFact]
    public async Task SupportFormIsCheckedOnScreenAndTheReportReachesTheService()
    {
        var window = new MainWindow();
        window.Show();
        window.FindControl<Button>("primaryActionButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var form = Screen.WaitForWindow(window, StringTable.fyz());
        var boxes = Screen.Find<TextBox>(form).ToArray();
        boxes[0].Text = "dl1abc";
        boxes[1].Text = "dl1abc@example.org";
        boxes[2].Text = "";
        var before = Directory.GetDirectories(StandIns.Received);

        // An empty message is refused on screen.
        Screen.Click(form, StringTable.deh());
        Assert.Contains(Screen.Find<TextBlock>(form), text => text.Text == StringTable.LookupString709());

        // The preview attaches a capture of the widget.
        Screen.Click(form, StringTable.fzr());
        Assert.Contains(Screen.Find<TextBlock>(form), text => text.Text?.StartsWith(StringTable.ftn() + 1 + StringTable.fto()) == true);

        // A complete form is sent with the log lines and the capture of the widget.
        AppLog.AppendLog("support report test line");
        boxes[2].Text = "The spot list stays empty.";
        Screen.Click(form, StringTable.deh());
        Screen.WaitUntil(() => Directory.GetDirectories(StandIns.Received).Length > before.Length);
        var received = Directory.GetDirectories(StandIns.Received).Except(before).Single();
        // The stand-in writes its files while the test polls, so each wait reads a file until it is complete.
        Screen.WaitUntil(() => File.Exists(Path.Combine(received, "fields.txt")) && File.ReadAllText(Path.Combine(received, "fields.txt")).Contains("The spot list stays empty."));
        var fields = File.ReadAllText(Path.Combine(received, "fields.txt"));
        Assert.Contains("support report test line", fields);
        Assert.Contains("The spot list stays empty.", fields);
        Screen.WaitUntil(() => Directory.GetFiles(received).Any(file => File.ReadAllBytes(file) is { Length: >= 4 } bytes && bytes.AsSpan(1, 3).SequenceEqual("PNG"u8)));
        Screen.WaitUntil(() => !form.IsVisible);
        form.Close();
        window.Close();
    }

    [AvaloniaFact]
    public void SelfCheckProbesEachAddressUnderItsOwnName()
    {
        var window = new MainWindow();
        window.Show();
        Screen.Run(window, "ShowVersionDialogAsync");
        var dialog = Screen.WaitForWindow(window, StringTable.gpk());
        var status = Screen.Find<TextBlock>(dialog).Single(text => text.Text == StringTable.gpp() || text.Text == 6 + StringTable.hfq());

        // The addresses are public ones, which this machine cannot reach: all six fail.
        Screen.WaitUntil(() => status.Text == 6 + StringTable.hfq());
        string[] names = [AppResources.SystemCheckGithubOwnApp, AppResources.SystemCheckOpenMeteo, AppResources.SystemCheckSunspots, AppResources.SystemCheckNominatim, AppResources.SystemCheckAprsFi, AppResources.SystemCheckUsgsPathfinder];
        var rows = Screen.Find<TextBlock>(dialog).Select(text => text.Text ?? "").Where(text => text.StartsWith(StringTable.hfo() + StringTable.fqf())).ToArray();
        Assert.Equal(names.Length, rows.Length);
        for (var i = 0; i < names.Length; i++)
        {
            // A failed network request, not an unusable address, so each probe asked its address.
            Assert.StartsWith(StringTable.hfo() + StringTable.fqf() + names[i], rows[i]);
            Assert.EndsWith(StringTable.LookupString592() + "network unavailable", rows[i]);
        }
        dialog.Close();
        window.Close();
    }

    [Fact]
    public async Task ProbeCountsAnyAnswerBelow500AsReachable()
    {
        var probe = typeof(SystemCheck).GetMethod("ProbeAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
        // The stand-in answers 404 for an address it does not serve.
        var result = await (Task<FeedResult>)probe.Invoke(null, ["http://localhost/", "stand-in", DisplayLanguage.English])!;
        Assert.Equal(new FeedResult("stand-in", true, "ok"), result);
    }

    [Fact]
    public void DeviceIdIsTheSameOnEveryReadAndKeptInBothFiles()
    {
        var id = ClientIdentity.ClientId;

        Assert.Equal(id, ClientIdentity.ClientId);
        Assert.Equal(id, File.ReadAllText(Path.Combine(AppLog.LogFolder, Constants.fml())));
        Assert.Equal(id, File.ReadAllText(Path.Combine(Path.GetDirectoryName(AppLog.LogFolder)!, Constants.fmm())));
        Assert.Equal(id[..Math.Min(12, id.Length)], ClientIdentity.ShortClientId);
        Assert.Equal(ClientIdentity.TrialHardwareHashV2, ClientIdentity.TrialHardwareHashV2);

        // With both files gone, the same device gives the same id again.
        TestSetup.ClearSavedFiles();
        Assert.Equal(id, ClientIdentity.ClientId);
    }

    [Fact]
    public async Task UsageReportGoesToTheLicenceServerOnlyWithALicenceText()
    {
        using var requests = new StandInRequests();

        await Telemetry.ReportUsageAsync(" ");
        Assert.False(requests.Saw("/LicenseEndpoint", 0.3));

        await Telemetry.ReportUsageAsync(StringTable.PlanKey() + "=" + StringTable.StandardPlan());
        Assert.True(requests.Saw("POST /LicenseEndpoint -> 403"));
    }

    [AvaloniaTheory]
    [InlineData("ShowInfoDialogAsync", "LookupString2102")]
    [InlineData("ShowVersionDialogAsync", "gpk")]
    public void InfoAndVersionScreensShowTheVersionAndTheClientId(string place, string title)
    {
        var window = new MainWindow();
        window.Show();
        Screen.Run(window, place);
        var dialog = Screen.WaitForWindow(window, (string)typeof(StringTable).GetMethod(title)!.Invoke(null, null)!);

        var texts = Screen.Find<TextBlock>(dialog).Select(text => text.Text ?? "").ToArray();
        Assert.Contains(texts, text => text.Contains(AppConfig.DisplayVersion));
        Assert.Contains(texts, text => text.Contains(ClientIdentity.ShortClientId));
        dialog.Close();
        window.Close();
    }
}
