/*
 * Implements the main window's dialogs and background actions: a mode dialog built around a shared
 * ButtonBarContext, prompts that change the saved location and callsign, a license reload, and an
 * announcement of the best-ranked spot. Most visible strings are chosen by whether language holds
 * its default value. The location and spot helpers at the end catch exceptions, log them to
 * ErrorLog and return a fallback instead of throwing. isInitialized and isRefreshing keep a
 * license reload or an announcement from starting while one is already running, and each is reset
 * in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using App.Strings;
using DxSpots;
using Avalonia.Controls;
using Avalonia.Media;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    private async Task ShowModeDialogAsync()
    {
        // The context gathers the dialog, canvas, status label and button list, so the button
        // handlers it wires up can reach them after this method has returned.
        ButtonBarContext context = new ButtonBarContext();
        context.Owner = this;
        context.Dialog = CreateDialogWindow(
            language == default ? StringTable.fvt() : StringTable.fvs(),
            420,
            190,
            null);

        Canvas canvas = new Canvas();
        canvas.Background = Brush.Parse(StringTable.dhg());
        context.ButtonCanvas = canvas;
        context.Dialog.Content = context.ButtonCanvas;

        AddLabel(
            context.ButtonCanvas,
            language == default ? StringTable.fvv() : StringTable.fvu(),
            18,
            18,
            380,
            26,
            StringTable.dil(),
            12,
            FontWeight.Normal);

        context.StatusText = AddLabel(
            context.ButtonCanvas,
            (language == default ? StringTable.ftu() : StringTable.ftt()) + StringTable.LookupString592() + ThemeStore.GetThemeLabel(language),
            18,
            116,
            250,
            24,
            StringTable.dgd(),
            12,
            FontWeight.Bold);

        // Buttons is set before the three AddButton calls, which sit at x offsets 18, 148 and 278,
        // 130 apart. RefreshHighlight runs only after all three have been added.
        context.Buttons = new List<(string, Button)>();
        context.AddButton(18, StringTable.fhp(), StringTable.fhm());
        context.AddButton(148, StringTable.fhs(), StringTable.fhl());
        context.AddButton(278, StringTable.fhr(), StringTable.fhn());
        context.RefreshHighlight();

        // The close button at x 322, y 148, width 80 is wired to context.CloseAsync.
        AddButton(context.ButtonCanvas, 322, 148, 80, StringTable.LookupString686(), context.CloseAsync);

        // Waits here until the modal dialog is closed.
        await context.Dialog.ShowDialog(this);
    }

    private async Task ChangeLocationAsync()
    {
        // The prompt is prefilled with the cached city.
        string currentValue = LocationResolver.GetCachedCity();

        string title = language == default ? StringTable.fvx() : StringTable.fvw();

        string? input = await ShowPromptAsync(
            title,
            language == default ? StringTable.fvz() : StringTable.fvy(),
            currentValue,
            StringTable.fwa(),
            260,
            86);

        // A null result returns without changing anything, whereas a blank string takes the
        // clearing branch below.
        if (input is null)
            return;

        // Blank input clears the saved location, resets the label and reloads the remote status.
        if (string.IsNullOrWhiteSpace(input))
        {
            LocationResolver.ClearSavedLocation();
            hourLabelTwo.Text = language == default ? StringTable.fwc() : StringTable.fwb();
            await LoadRemoteStatusAsync();
            return;
        }

        // If the lookup finds nothing, a message is shown and the method returns without saving or
        // reloading.
        GeoLocation? location = await LocationResolver.LookupLocationAsync(input, language);

        if (location is not null)
        {
            LocationResolver.SaveLocation(location);
            hourLabelTwo.Text = language == default ? StringTable.fwe() + location.City : StringTable.fwd() + location.City;
        }
        else
        {
            await ShowMessageAsync(title,
                language == default ? StringTable.fwg() : StringTable.fwf());
            return;
        }

        // Reached only after a successful save.
        await LoadRemoteStatusAsync();
    }

    private async Task ChangeCallsignAsync()
    {
        // The prompt is prefilled with the stored identity. Any non-null result is saved, even an
        // empty one.
        string? input = await ShowPromptAsync(
            language == default ? StringTable.fwi() : StringTable.fwh(),
            language == default ? StringTable.fwk() : StringTable.fwj(),
            IdentityStore.LoadIdentity(),
            null,
            220,
            54);

        if (input is not null)
        {
            IdentityStore.SaveIdentity(input);
            // The label shows what the store returns afterwards, not the raw input.
            CallsignText.Text = IdentityStore.LoadIdentityOrDefault();
        }
    }

    private async Task RefreshLicenseAsync()
    {
        // Skips the reload while another one is in progress, and also when no license text is
        // stored.
        if (isInitialized || string.IsNullOrWhiteSpace(LicenseManager.LoadLicenseText()))
            return;

        isInitialized = true;

        try
        {
            await LicenseManager.LoadLicenseAsync();
            UpdateConnectionStatus();
        }
        catch (Exception ex)
        {
            ErrorLog.LogError(ex);
        }
        finally
        {
            // Clearing the flag in finally means a failed load does not block later attempts.
            isInitialized = false;
        }
    }

    private async Task AnnounceTopSpotAsync()
    {
        BandFilter filter = new BandFilter();
        filter.owner = this;

        // These checks come before isRefreshing is set, so an early return leaves the flag
        // untouched.
        if (!ConfigFileStore.LoadFlag() || !LicenseManager.HasActiveLicense() || isRefreshing)
            return;

        isRefreshing = true;

        try
        {
            IReadOnlyList<Spot> spots =
                await SpotFeed.FetchSpotsAsync(false);

            GeoLocation location = await FetchLocationAsync();

            // bandInfo is the loaded log, and the worked status below reuses it.
            filter.band = RegionOfPoint(location);
            filter.bandInfo = EntryRepository.LoadLog();

            // Keeps the spots the filter matches, then sorts by priority, rank, score and UTC
            // time, all descending. For example, of two spots with equal priority and rank, the
            // higher score wins. If the scores also tie, the later UTC time wins.
            Spot? spot = spots
                .Where(filter.Matches)
                .OrderByDescending(filter.GetPriority)
                .ThenByDescending(filter.GetRank)
                .ThenByDescending(DelegateCache.Instance.GetScore)
                .ThenByDescending(DelegateCache.Instance.GetUtc)
                .FirstOrDefault();

            if (spot is null)
                return;

            // The key joins callsign, band, mode and formatted time. It is compared
            // case-insensitively with the last announced key, so the same spot is not announced
            // twice in a row.
            string key =
                $"{spot.Callsign}{StringTable.epx()}{spot.Band}{StringTable.epx()}{spot.Mode}{StringTable.epx()}{spot.Utc.ToString(StringTable.fwl())}";

            if (key.Equals(
                    initialText,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The key and spot are stored before the notification is shown.
            initialText = key;
            primaryThemePanel = spot;

            // Runs after the duplicate check, so a repeated spot is not recorded again.
            DailyCallLimiter.RecordAttempt(spot.Callsign);

            string title =
                language == default ? StringTable.fwn() : StringTable.fwm();

            string workedStatus =
                LocalizeStatus(WorkedStatusFor(filter.bandInfo, spot));

            string message =
                $"{spot.PriorityLabel}{StringTable.dgm()}{spot.Callsign}{StringTable.dgm()}{spot.Entity}{StringTable.dhk()}" +
                $"{spot.Band}{StringTable.dgm()}{spot.FrequencyText}{StringTable.dgm()}{spot.Mode}{StringTable.dgm()}{spot.Utc.ToString(StringTable.LookupString379())}" +
                $"{StringTable.fwo()}{workedStatus}{StringTable.dhk()}{BuildSpotterLabel(spot, filter.band)}";

            await ShowNotificationAsync(title, message);

            // Runs only after the notification has been awaited.
            await ProcessRequestAsync(spot);
        }
        catch (Exception ex)
        {
            ErrorLog.LogError(ex);
        }
        finally
        {
            isRefreshing = false;
        }
    }

    /// <summary>
    /// Starts the program named by the table entry and writes the text to its standard input.
    /// </summary>
    private static async Task CopyTextAsync(string text)
    {
        try
        {
            using Process process =
                new()
                {
                    StartInfo = new ProcessStartInfo(StringTable.fwp())
                    {
                        UseShellExecute = false,
                        RedirectStandardInput = true
                    }
                };

            process.Start();

            await process.StandardInput.WriteAsync(text);

            // Standard input is closed before waiting, because a program that reads to end of
            // input would not exit while it stays open.
            process.StandardInput.Close();

            await process.WaitForExitAsync();
        }
        catch (Exception ex)
        {
            ErrorLog.LogError(ex);
        }
    }

    /// <summary>
    /// Returns null when resolution fails, after logging the exception.
    /// </summary>
    private static async Task<GeoLocation?> TryGetLocationAsync()
    {
        try
        {
            return await LocationResolver.ResolveLocationAsync();
        }
        catch (Exception ex)
        {
            ErrorLog.LogError(ex);
            return null;
        }
    }

    /// <summary>
    /// Never returns null. On failure it builds a location with fixed coordinates 46.2 and 6.1, and
    /// it names that location after the cached city, or after a table string when no city is
    /// cached.
    /// </summary>
    private async Task<GeoLocation> FetchLocationAsync()
    {
        try
        {
            return
                await LocationResolver.ResolveLocationAsync();
        }
        catch (Exception ex)
        {
            ErrorLog.LogError(ex);

            string callsign =
                LocationResolver.GetCachedCity();

            return
                new(
                    46.2,
                    6.1,
                    string.IsNullOrWhiteSpace(callsign) ? StringTable.LookupString729() : callsign,
                    StringTable.fwq());
        }
    }

    private static async Task<IReadOnlyList<Spot>> GetSpotsOrEmptyAsync()
    {
        try
        {
            IReadOnlyList<Spot> cached =
                SpotFeed.GetCachedSpots();

            // A non-empty cached list is returned without fetching. If it is empty, the spots are
            // fetched, and any exception yields an empty array.
            if (cached.Count > 0)
            {
                return cached;
            }

            return
                await SpotFeed.FetchSpotsAsync(false);
        }
        catch (Exception ex)
        {
            ErrorLog.LogError(ex);

            return Array.Empty<Spot>();
        }
    }
}
