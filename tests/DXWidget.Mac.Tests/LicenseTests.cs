/*
 * Exercises LicenseManager on pasted licence text: saving, field parsing, expiry, revocation, and
 * the licence dialog of MainWindow from paste to refusal. Private LicenseManager methods are
 * reached by reflection, so these tests depend on their exact names and on their being static and
 * non-public. Every test starts from cleared saved files, so a revocation or a saved server time
 * written by one test does not reach the next.
 */
using System.Globalization;
using System.Reflection;
using App.Awards;
using App.Strings;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using DxSpots;
using PRIDARIO.DXWidget.Mac;

namespace DXWidget.Mac.Tests;

public class LicenseTests
{
    /// <summary>
    /// A licence in the expected shape: plan and expiry fields joined by a bar, then the signature
    /// separator and a Base64 block of 64 bytes. Every test here expects this text never to become
    /// active.
    /// </summary>
    private static readonly string Pasted = StringTable.PlanKey() + "=" + StringTable.StandardPlan() + "|" + StringTable.ExpiresKey() + "=2099-01-01"
        + StringTable.SignatureSeparator() + Convert.ToBase64String(new byte[64]);

    /// <summary>
    /// xUnit builds a new instance for each test, so the saved files are cleared before every test.
    /// </summary>
    public LicenseTests()
    {
        TestSetup.ClearSavedFiles();
    }

    /// <summary>
    /// Looks up a static non-public LicenseManager method by name and invokes it with no instance.
    /// </summary>
    private static object? RunPrivate(string member, params object[] arguments) =>
        typeof(LicenseManager).GetMethod(member, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments);

    [Fact]
    public void PastedLicenceThatCannotBeVerifiedIsRefusedAndNotSaved()
    {
        // SaveLicense returns the evaluation; a refused key must leave the stored text empty and
        // no licence active.
        var result = LicenseManager.SaveLicense(Pasted);

        Assert.False(result.IsActive);
        Assert.Equal(StringTable.EmptyText(), LicenseManager.LoadLicenseText());
        Assert.False(LicenseManager.HasActiveLicense());
    }

    [AvaloniaFact]
    public void LicenceScreenSendsThePastedKeyAndShowsTheRefusal()
    {
        // The requests object records each request the window sends, with method, path and status,
        // for the check further down; using disposes it at the end of the test.
        using var requests = new StandInRequests();
        var window = new MainWindow();
        window.Show();
        // The settings hub's licence button.
        Screen.Run(window, "ShowLicenseDialogAsync");
        // The licence dialog is found by its title, ggk(), and one of its text blocks shows
        // ClientIdentity.ClientId.
        var dialog = Screen.WaitForWindow(window, StringTable.ggk());
        Assert.Contains(Screen.Find<TextBlock>(dialog), text => text.Text?.Contains(ClientIdentity.ClientId) == true);

        // Single requires exactly one text box in the dialog.
        Screen.Find<TextBox>(dialog).Single().Text = Pasted;
        Screen.Click(dialog, StringTable.ghg());
        // The refusal message has the same title as the dialog, so the dialog itself is excluded
        // from the search.
        var message = Screen.WaitForWindow(window, StringTable.ggk(), dialog);

        // The key is posted to the licence endpoint, and the server answers 403.
        Assert.True(requests.Saw("POST /LicenseEndpoint -> 403"));
        // The message shown is hfy() followed by the same message that EvaluateLicenseText gives
        // locally for this key.
        Assert.Contains(Screen.Find<TextBlock>(message), text => text.Text == StringTable.hfy() + LicenseManager.EvaluateLicenseText(Pasted).Message);
        Assert.Equal(StringTable.EmptyText(), LicenseManager.LoadLicenseText());
        // After the refusal, statusText still shows the inactive short text.
        Assert.Equal(StringTable.InactiveLicenseShortText(), window.FindControl<TextBlock>("statusText")!.Text);
        // A refused key leaves the screen open for another try.
        message.Close();
        Assert.True(dialog.IsVisible);
        dialog.Close();
        window.Close();
    }

    [Fact]
    public void LicenceTextIsRefusedAtItsFirstMissingOrUnknownField()
    {
        // Signed appends the separator and a 64-byte signature, so the payload gets past the shape
        // check and its fields are read.
        string Signed(string payload) => payload + StringTable.SignatureSeparator() + Convert.ToBase64String(new byte[64]);

        // Text without the signature separator is refused with InvalidFormatMessage.
        Assert.Equal(StringTable.InvalidFormatMessage(), LicenseManager.EvaluateLicenseText(StringTable.PlanKey() + "=" + StringTable.StandardPlan()).Message);
        // This payload has an expiry, no plan field and an entry with an empty key. It yields
        // MissingFieldMessage rather than an expiry or format error.
        Assert.Equal(StringTable.MissingFieldMessage(), LicenseManager.EvaluateLicenseText(Signed(StringTable.ExpiresKey() + "=x|=y")).Message);

        // Keys are read ignoring case, and the plan is named upper-cased.
        var unknown = LicenseManager.EvaluateLicenseText(Signed(StringTable.PlanKey().ToLowerInvariant() + "=gold"));
        // A lower-case key is still read. Its value "gold" comes back as the plan "GOLD", which is
        // unknown, so the result is inactive.
        Assert.Equal((false, "GOLD", StringTable.UnknownPlanMessage()), (unknown.IsActive, unknown.Plan, unknown.Message));
    }

    [Fact]
    public void ExpiryHoldsThroughItsLastDayOnTheTrustedClock()
    {
        // Expired calls the private LooksExpired with the expiry text.
        bool Expired(string text) => (bool)RunPrivate("LooksExpired", text)!;
        // Day writes a date in the licence date format, in invariant culture and upper-cased.
        string Day(DateTime day) => day.ToString(StringTable.LicenseDateFormat(), CultureInfo.InvariantCulture).ToUpperInvariant();
        var today = DateTime.UtcNow.Date;

        // NoExpiration() and today's date both count as valid, so a licence holds through its last
        // day. Yesterday and text that is not a date count as expired.
        Assert.False(Expired(StringTable.NoExpiration()));
        Assert.False(Expired(Day(today)));
        Assert.True(Expired(Day(today.AddDays(-1))));
        Assert.True(Expired("someday"));

        // A server time once seen moves the date forward, whatever the system clock says.
        TrustedClock.SaveTrustedTime(DateTime.UtcNow.AddDays(3));
        // With a saved server time three days ahead, tomorrow is already past. For example, with
        // today D and a server time of D+3, an expiry of D+1 is expired.
        Assert.True(Expired(Day(today.AddDays(1))));
        // Clears the saved server time at once instead of leaving it until the next test's
        // constructor.
        TestSetup.ClearSavedFiles();
    }

    [Fact]
    public void ARevokedLicenceIsRefusedBeforeAnyOtherCheckAndOnlyThatOne()
    {
        // Records this exact text as revoked, with the reason "revoked".
        RunPrivate("SaveRevokedLicense", Pasted, "revoked");

        // The revoked text gets LicenseRevokedMessage.
        Assert.Equal(StringTable.LicenseRevokedMessage(), LicenseManager.EvaluateLicenseText(Pasted).Message);
        // One appended character makes the text different, so it no longer matches the revoked
        // entry and another message comes back.
        Assert.NotEqual(StringTable.LicenseRevokedMessage(), LicenseManager.EvaluateLicenseText(Pasted + "x").Message);
    }
}
