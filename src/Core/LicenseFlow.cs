/*
 * Checks the stored license, asks the server for the account status and acts on the answer: it
 * saves a license key, opens a sign-in page, or shows info dialogs. RunActivationAsync is the only
 * public entry point. It reads LicenseManager state, calls the status endpoint through
 * ApiHost.Http, and branches on the JSON status and license fields. A pending-account JSON file in
 * AppPaths.BaseDirectory keeps a checked login URL between runs, so a later failed request can
 * still send the user to sign in. Flag files in the same folder show each info dialog only while
 * its flag file is missing, and ShowMessageAsync builds every dialog on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using App.Strings;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DxSpots;
using PRIDARIO.DXWidget.Mac;

namespace Core;

internal static class LicenseFlow
{
    /// <summary>
    /// Returns early without any network call for an unlimited plan or an active device_trial,
    /// clearing any pending account first. Otherwise one status request picks the outcome. A
    /// signed_in status opens the login page and closes the owner. A failed HTTP status falls back
    /// to the pending URL. A returned license key is saved and may trigger notices. An
    /// activation_required status or a locally expired trial shows the trial info.
    /// </summary>
    public static async Task RunActivationAsync(Window owner, DisplayLanguage kind)
    {
        var subscription = LicenseManager.ReadCurrentLicense();
        if (LicenseManager.HasUnlimitedPlan())
        {
            ClearPendingAccount();
            return;
        }

        if (subscription.IsActive && subscription.Plan.Equals("device_trial", StringComparison.OrdinalIgnoreCase))
        {
            ClearPendingAccount();
            return;
        }

        // Both values are read before the request because the signed_in branch rewrites the
        // pending file and the success path deletes it.
        var pendingUrl = GetPendingAccountUrl();
        // This tests only whether the file exists. The fallback paths can therefore show the login
        // dialog even when pendingUrl failed the URL filter; OpenLinkAsync then skips the browser
        // launch.
        var hadPendingAccount = HasPendingAccount();
        try
        {
            // The proofs are joined with ';' before escaping, so the separators are sent as %3B.
            // The path is relative, so HttpClient resolves it against its BaseAddress.
            var response = await ApiHost.Http.GetAsync($"api/v1/account/status?client_id={Uri.EscapeDataString(ClientInfo.ClientId)}&device_hash={Uri.EscapeDataString(ClientInfo.TrialDeviceHash)}&hardware_hash={Uri.EscapeDataString(ClientInfo.TrialHardwareHash)}&hardware_hash_v2={Uri.EscapeDataString(ClientInfo.TrialHardwareHashV2)}&hardware_proofs={Uri.EscapeDataString(string.Join(";", ClientInfo.TrialHardwareProofs))}&machine_key={Uri.EscapeDataString(ClientInfo.ClientId)}{StringTable.VersionQueryParameter()}{Uri.EscapeDataString(AppConfig.Version)}{StringTable.StatusQuerySuffix()}");
            using (response)
            {
                var raw = await response.Content.ReadAsStringAsync();
                // The body is parsed before the HTTP status is checked. A non-JSON error body
                // therefore throws and ends in the catch block, which falls back the same way as a
                // failed status.
                using var document = JsonDocument.Parse(raw);
                var root = document.RootElement;
                // A server time, when present, is passed to TrustedClock before any other field is
                // used.
                if (TryGetDate(root, "server_time_utc", out var serverTimeUtc))
                {
                    TrustedClock.SaveTrustedTime(serverTimeUtc);
                }

                var status = GetString(root, "status");
                var licenseKey = GetString(root, StringTable.LicenseKeyProperty());
                // This is checked ahead of IsSuccessStatusCode, so a signed_in status takes effect
                // even on an error response.
                if (status.Equals("signed_in", StringComparison.OrdinalIgnoreCase))
                {
                    // A server-sent URL is used only if it passes SafeExternalUrl; otherwise the
                    // URL stored by an earlier run is reused.
                    var loginUrl = SafeExternalUrl(GetString(root, "login_url"));
                    if (string.IsNullOrWhiteSpace(loginUrl))
                    {
                        loginUrl = pendingUrl;
                    }

                    LicenseManager.SaveLicense(StringTable.EmptyText());
                    SavePendingAccount(loginUrl);
                    await OpenLinkAsync(owner, loginUrl);
                    // The owner closes only after the login dialog has been dismissed and the
                    // browser launch tried.
                    await Dispatcher.UIThread.InvokeAsync(owner.Close);
                    return;
                }

                if (!response.IsSuccessStatusCode)
                {
                    // With no pending account recorded before this call, a failed status is
                    // ignored without any message.
                    if (!hadPendingAccount)
                    {
                        return;
                    }

                    await OpenLinkAsync(owner, pendingUrl);
                    await Dispatcher.UIThread.InvokeAsync(owner.Close);
                    return;
                }

                // Any successful response ends the pending state, whichever branch follows.
                ClearPendingAccount();
                if (!string.IsNullOrWhiteSpace(licenseKey) && !LicenseManager.HasUnlimitedPlan())
                {
                    var savedLicense = LicenseManager.SaveLicense(licenseKey);
                    var trialLabel = GetString(root, StringTable.TrialLabelProperty());
                    // MarkAccountDialogShown comes last in each condition, so a flag file is
                    // written only when the other checks already hold. The trial notice is shown
                    // before the license status.
                    if (savedLicense.IsActive && !string.IsNullOrWhiteSpace(trialLabel) && MarkAccountDialogShown(TrialNoticeShownPath))
                    {
                        await ShowTrialNoticeAsync(owner, kind, trialLabel);
                    }

                    if (savedLicense.IsActive && MarkAccountDialogShown(LicenseStatusShownPath))
                    {
                        await ShowLicenseStatusAsync(owner, kind, GetString(root, StringTable.LicenseTimestampProperty()));
                    }

                    // Returning here keeps the activation_required branch from running after a key
                    // was saved.
                    return;
                }

                // A locally expired trial reaches this branch whatever status the server sent.
                if (status.Equals("activation_required", StringComparison.OrdinalIgnoreCase) ||
                    subscription.Plan.Equals("expired_trial", StringComparison.OrdinalIgnoreCase))
                {
                    if (subscription.Plan.Equals("expired_trial", StringComparison.OrdinalIgnoreCase))
                    {
                        LicenseManager.SaveLicense(StringTable.EmptyText());
                    }

                    if (MarkAccountDialogShown(TrialInfoShownPath))
                    {
                        await ShowTrialInfoAsync(owner, kind);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the request, parsing or dialogs are logged. The user is redirected
            // only if a pending account existed at the start.
            ErrorLog.LogError(ex);
            if (hadPendingAccount)
            {
                await OpenLinkAsync(owner, pendingUrl);
                await Dispatcher.UIThread.InvokeAsync(owner.Close);
            }
        }
    }

    private static async Task ShowLicenseStatusAsync(Window owner, DisplayLanguage kind, string timestamp)
    {
        // When the timestamp cannot be parsed, the raw server text is shown unchanged.
        var formattedDate = FormatDateForMessage(timestamp, kind);
        var title = kind == DisplayLanguage.English ? StringTable.LicenseStatusTitle() : StringTable.LicenseStatusTitleLocalized();
        var body = kind == DisplayLanguage.English
            ? StringTable.LicenseStatusPrefix() + formattedDate + StringTable.LicenseStatusSuffix()
            : StringTable.LicenseStatusPrefixLocalized() + formattedDate + StringTable.LicenseStatusSuffixLocalized();

        await ShowMessageAsync(owner, title, body, 520, 298);
    }

    private static async Task ShowTrialInfoAsync(Window owner, DisplayLanguage kind)
    {
        var title = kind == DisplayLanguage.English ? StringTable.TrialInfoTitle() : StringTable.TrialInfoTitleLocalized();
        var body = kind == DisplayLanguage.English ? StringTable.TrialInfoMessage() : StringTable.TrialInfoMessageLocalized();

        await ShowMessageAsync(owner, title, body, 520, 298);
    }

    private static async Task ShowTrialNoticeAsync(Window owner, DisplayLanguage kind, string label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return;
        }

        var title = kind == DisplayLanguage.English ? StringTable.TrialNoticeTitle() : StringTable.TrialNoticeTitleLocalized();
        var body = kind == DisplayLanguage.English ? StringTable.TrialNoticeMessage() : StringTable.TrialNoticeMessageLocalized();

        await ShowMessageAsync(owner, title, body, 520, 298);
    }

    /// <summary>
    /// The dialog is awaited first, so the browser opens only after the user closes it.
    /// UseShellExecute is needed so the URL goes to the system handler instead of being started as
    /// an executable. Launch failures are logged, not thrown.
    /// </summary>
    private static async Task OpenLinkAsync(Window owner, string url)
    {
        await ShowMessageAsync(owner, StringTable.LoginDialogTitle(), StringTable.LoginDialogMessage(), 640, 500);
        if (!string.IsNullOrWhiteSpace(url))
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ErrorLog.LogError(ex);
            }
        }
    }

    /// <summary>
    /// Accepts only an absolute https URL whose host matches PublicWebsiteHost (ignoring case) and
    /// whose path equals AccountLoginPath exactly (case-sensitive). Any query string is kept. For
    /// example, an http URL or a path that differs only in case gets the StringTable.EmptyText()
    /// value.
    /// </summary>
    private static string SafeExternalUrl(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return StringTable.EmptyText();
        }

        if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !uri.Host.Equals(StringTable.PublicWebsiteHost(), StringComparison.OrdinalIgnoreCase) ||
            !uri.AbsolutePath.Equals(StringTable.AccountLoginPath(), StringComparison.Ordinal))
        {
            return StringTable.EmptyText();
        }

        return uri.ToString();
    }

    private static async Task ShowMessageAsync(Window owner, string title, string messageBody, double width = 520, double height = 298)
    {
        // The window is built inside the UI-thread callback, and the returned task finishes only
        // when the dialog closes, so callers resume after dismissal.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var window = new Window
            {
                Title = title,
                Width = width,
                Height = height,
                CanResize = false,
                Topmost = owner.Topmost,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowDecorations = WindowDecorations.None,
                Background = Brushes.Transparent,
                TransparencyLevelHint = [WindowTransparencyLevel.Transparent]
            };

            var panel = new StackPanel { Margin = new Thickness(22), Spacing = 14 };
            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 18,
                FontWeight = FontWeight.Bold,
                Foreground = Brush.Parse(StringTable.ForegroundColor())
            });
            panel.Children.Add(new TextBlock
            {
                Text = messageBody,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush.Parse(StringTable.MutedColor())
            });
            panel.Children.Add(new Button { Content = StringTable.LookupString686(), Width = 90, HorizontalAlignment = HorizontalAlignment.Right });

            // BuildCardFrame draws the visible frame, because the window itself has no decorations
            // and a transparent background.
            window.Content = MainWindow.BuildCardFrame(window, title, panel, width, height - 38);
            // The button is the last child added, so LastOrDefault finds it and wires it to close
            // the dialog.
            if (panel.Children.LastOrDefault() is Button button)
            {
                button.Click += (_, _) => window.Close();
            }

            await window.ShowDialog(owner);
        });
    }

    /// <summary>
    /// The URL is filtered again before it is stored. A rejected URL is written as the EmptyText
    /// value, but the file is still created, so HasPendingAccount then reports true. Write failures
    /// are logged and swallowed.
    /// </summary>
    private static void SavePendingAccount(string loginUrl)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.BaseDirectory);
            File.WriteAllText(PendingAccountPath, JsonSerializer.Serialize(new
            {
                login_url = SafeExternalUrl(loginUrl),
                saved_at_utc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
            }));
        }
        catch (Exception ex)
        {
            ErrorLog.LogError(ex);
        }
    }

    /// <summary>
    /// Gives the EmptyText value when the file is missing, unreadable, or not valid JSON, or when
    /// its URL fails SafeExternalUrl.
    /// </summary>
    private static string GetPendingAccountUrl()
    {
        try
        {
            if (!File.Exists(PendingAccountPath))
            {
                return StringTable.EmptyText();
            }

            using var document = JsonDocument.Parse(File.ReadAllText(PendingAccountPath));
            return SafeExternalUrl(GetString(document.RootElement, "login_url"));
        }
        catch (Exception ex)
        {
            ErrorLog.LogError(ex);
            return StringTable.EmptyText();
        }
    }

    private static bool HasPendingAccount()
    {
        try
        {
            return File.Exists(PendingAccountPath);
        }
        catch
        {
            return false;
        }
    }

    private static void ClearPendingAccount()
    {
        try
        {
            if (File.Exists(PendingAccountPath))
            {
                File.Delete(PendingAccountPath);
            }
        }
        catch (Exception ex)
        {
            ErrorLog.LogError(ex);
        }
    }

    /// <summary>
    /// Test-and-set. Returns true only on the call that creates the flag file. On an I/O error it
    /// also returns true, so the dialog still shows, and it shows again on later runs because no
    /// flag was written.
    /// </summary>
    private static bool MarkAccountDialogShown(string flagPath)
    {
        try
        {
            if (File.Exists(flagPath))
            {
                return false;
            }

            Directory.CreateDirectory(AppPaths.BaseDirectory);
            File.WriteAllText(flagPath, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            return true;
        }
        catch (Exception ex)
        {
            ErrorLog.LogError(ex);
            return true;
        }
    }

    /// <summary>
    /// Returns the EmptyText value for a missing property or a JSON null. Any other value goes
    /// through ToString: a string gives its unquoted text, the number 5 gives "5", and objects give
    /// raw JSON.
    /// </summary>
    private static string GetString(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return StringTable.EmptyText();
        }

        return value.ToString();
    }

    private static bool TryGetDate(JsonElement element, string property, out DateTime value)
    {
        value = default;
        // A value without an offset is taken as UTC. A value with a +02:00 offset is moved back
        // two hours, so the result is always in UTC.
        return element.TryGetProperty(property, out var dateValue) &&
               DateTime.TryParse(dateValue.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value);
    }

    private static string FormatDateForMessage(string raw, DisplayLanguage kind)
    {
        if (!DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value))
        {
            return raw;
        }

        // Both formats use InvariantCulture, so month names come out in English for every
        // language. Only the order changes: day first with 24-hour time, or month first with
        // 12-hour time.
        return kind != DisplayLanguage.English
            ? value.ToLocalTime().ToString("dd MMMM yyyy HH:mm", CultureInfo.InvariantCulture)
            : value.ToLocalTime().ToString("MMMM d, yyyy h:mm tt", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Computed once from AppPaths.BaseDirectory, the same folder that SavePendingAccount and
    /// MarkAccountDialogShown create before writing. The flag file names come from StringTable.
    /// </summary>
    private static readonly string PendingAccountPath = Path.Combine(AppPaths.BaseDirectory, "licensing-pending-account.json");
    private static readonly string LicenseStatusShownPath = Path.Combine(AppPaths.BaseDirectory, StringTable.LicenseStatusShownFileName());
    private static readonly string TrialInfoShownPath = Path.Combine(AppPaths.BaseDirectory, StringTable.TrialInfoShownFileName());
    private static readonly string TrialNoticeShownPath = Path.Combine(AppPaths.BaseDirectory, StringTable.TrialNoticeShownFileName());
}
