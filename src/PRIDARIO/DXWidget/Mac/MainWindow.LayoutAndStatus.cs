using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using App.Strings;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using DxSpots;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    /// <summary>
    /// Position, size and language as last saved. Without a saved layout the window keeps its
    /// defaults; SyncWindowScale, which runs after this, snaps the size into the allowed range.
    /// </summary>
    private void RestoreSavedLayout()
    {
        if (!App.Awards.LayoutStore.LoadLayout(out var layout))
            return;
        Position = lastPosition = new PixelPoint(layout.X, layout.Y);
        Width = layout.Width;
        Height = layout.Height;
        language = layout.Language;
    }

    /// <summary>
    /// The position last reported while open: once the window has closed, Position reads 0,0.
    /// </summary>
    private PixelPoint lastPosition;

    private void SaveLayout() => App.Awards.LayoutStore.SaveLayout(lastPosition, Width, Height, language);

    /// <summary>
    /// A running DispatcherTimer is not restarted by Start, so it is stopped first: the save then
    /// waits a full interval from the latest move or resize (OnTimerTick stops it and saves).
    /// </summary>
    private void RestartSaveTimer()
    {
        animationTimer.Stop();
        animationTimer.Start();
    }

    /// <summary>
    /// Sizes the window to the stored size preset the way a corner drag does: a square of the 470
    /// base times the preset scale, kept within 0.84–1.35.
    /// </summary>
    private void ApplyScaledSize()
    {
        var scale = Math.Clamp(ThemeStore.LoadThemeScale(), MinScale, MaxScale);
        Width = Math.Round(BaseSize * scale);
        Height = Math.Round(BaseSize * scale);
        SyncWindowScale();
    }

    /// <summary>
    /// Shows the on-top state on its toolbar button, at start and on each toggle, so the button
    /// always matches the window.
    /// </summary>
    private void ApplyVisibilityTheme()
    {
        topmostToggleButton.Content = isTopmost ? "GO BELOW" : "GO ON TOP";
        topmostToggleButton.Foreground = isTopmost ? Brush.Parse("#F4EADF") : Brush.Parse("#5D2418");
    }

    /// <summary>
    /// Fills the conditions from the caches (or the local estimate when no report is cached) before
    /// LoadRemoteStatusAsync fetches fresh ones, so the labels and chips are never empty at start.
    /// </summary>
    private void ShowCurrentStatus()
    {
        try
        {
            ShowSolarReport(ConditionsCache.LoadSolarConditions() ?? SolarData.CreateDefault(language));
            var weather = ConditionsCache.LoadWeatherSummary();
            if (weather is not null)
                ShowWeather(weather);
        }
        catch (Exception ex)
        {
            ErrorLog.LogError(ex);
        }
    }

    /// <summary>
    /// Keeps a window of w × h at the point inside the working area of the screen this window is
    /// on (else the primary one). The size is in DIPs and the area in pixels, so the size is scaled
    /// first. A window larger than the area is aligned to its top-left corner.
    /// </summary>
    private PixelPoint ClampToScreen(PixelPoint point, int w, int h)
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null)
            return point;
        var area = screen.WorkingArea;
        var width = (int)Math.Ceiling(w * screen.Scaling);
        var height = (int)Math.Ceiling(h * screen.Scaling);
        return new PixelPoint(
            Math.Max(area.X, Math.Min(point.X, area.Right - width)),
            Math.Max(area.Y, Math.Min(point.Y, area.Bottom - height)));
    }

    /// <summary>
    /// Same format and culture as the UTC preview in the colour settings dialog.
    /// </summary>
    private void UpdateClock()
    {
        UtcText.Text = DateTime.UtcNow.ToString(StringTable.dew(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The one-second clock timer starts at an arbitrary point within a second; it is restarted on
    /// the next whole second so the shown time changes when the second does. Nothing is restarted
    /// once the window has closed and stopped the timer.
    /// </summary>
    private async Task UpdateClockAsync()
    {
        await Task.Delay(1000 - DateTime.UtcNow.Millisecond);
        if (!clockTimer.IsEnabled)
            return;
        clockTimer.Stop();
        clockTimer.Start();
        UpdateClock();
    }



    /// <summary>
    /// Loads the solar report and the weather alert for the home location, shows them and caches
    /// them. Each part fails on its own: a failure is logged and its labels keep what they showed
    /// (the cached or default values ShowCurrentStatus put there). Never throws.
    /// </summary>
    private async Task LoadRemoteStatusAsync()
    {
        try
        {
            var report = await ReportBuilder.LoadReport(language);
            // When every source fails, LoadReport logs and falls back to the local estimate; that
            // is no news, so the report already shown and cached stays.
            if (report.Source != SolarData.CreateDefault(language).Source)
            {
                ShowSolarReport(report);
                ConditionsCache.SaveSolarConditions(report);
            }
        }
        catch (Exception ex)
        {
            ErrorLog.LogError(ex);
        }

        try
        {
            var units = App.Awards.UnitStore.LoadUnits().DistanceUnit == Constants.DistanceImperial()
                ? App.Awards.UnitSystem.Imperial
                : App.Awards.UnitSystem.Metric;
            var weather = await App.Awards.WeatherClient.GetWeatherAsync(units);
            ShowWeather(weather);
            ConditionsCache.SaveWeatherSummary(weather);
        }
        catch (Exception ex)
        {
            ErrorLog.LogError(ex);
        }
    }

    /// <summary>
    /// Writes the report into the labels BuildCurrentInfo reads back, in the report's order, and
    /// paints the 12 band chips in CollectLabelledBlocks order; a band missing from the report
    /// leaves its chip empty.
    /// </summary>
    private void ShowSolarReport(SolarData report)
    {
        dateText.Text = report.Sfi;
        countdownText.Text = report.SunspotNumber;
        matchLabelTwo.Text = report.A;
        kIndexBlock.Text = report.K;
        matchLabelSix.Text = report.Xray;
        matchLabelEight.Text = report.HfSummary;
        matchLabelEight.Foreground = Brush.Parse(report.HfColor);
        timeZoneText.Text = report.SfiState;
        matchLabelOne.Text = report.SnState;
        matchLabelThree.Text = report.AState;
        matchLabelFive.Text = report.KState;
        matchLabelSeven.Text = report.XrayState;
        FrequencyText.Text = report.Muf;

        var bands = report.Bands;
        var cache = DelegateCache.Instance;
        UpdateAlertText(scoreLabelOne, bands.FirstOrDefault(cache.IsBandMatchOne));
        UpdateAlertText(scoreLabelTwo, bands.FirstOrDefault(cache.IsBandMatchTwo));
        UpdateAlertText(scoreLabelThree, bands.FirstOrDefault(cache.IsBandMatchThree));
        UpdateAlertText(scoreLabelFour, bands.FirstOrDefault(cache.IsBandMatchFour));
        UpdateAlertText(venueLabelOne, bands.FirstOrDefault(cache.IsBandMatchFive));
        UpdateAlertText(venueLabelTwo, bands.FirstOrDefault(cache.IsBandMatchSix));
        UpdateAlertText(venueLabelThree, bands.FirstOrDefault(cache.IsBandMatchSeven));
        UpdateAlertText(dayLabelOne, bands.FirstOrDefault(cache.IsBandMatchEight));
        UpdateAlertText(dayLabelTwo, bands.FirstOrDefault(cache.IsBandMatchNine));
        UpdateAlertText(dayLabelThree, bands.FirstOrDefault(cache.IsFirstBand));
        UpdateAlertText(dayLabelFour, bands.FirstOrDefault(cache.IsSecondBand));
        UpdateAlertText(hourLabelOne, bands.FirstOrDefault(cache.IsThirdBand));
    }

    private void UpdateConnectionStatus() => statusText.Text = GetConnectionText(LicenseManager.ReadCurrentLicense());

    private string GetConnectionText(LicenseStatus state) => LicenseManager.GetLicenseStatusText(state, language);

    /// <summary>
    /// The one-minute timer runs the spot announcer, so it runs exactly while alerts are on.
    /// </summary>
    private void SetAlertState(bool enabled, bool persist)
    {
        if (persist)
            ConfigFileStore.SaveFlag(enabled);
        if (enabled)
            minuteTimer.Start();
        else
            minuteTimer.Stop();
    }

    /// <summary>
    /// After an activation: the licence line, then what the reload timer reloads.
    /// </summary>
    private async Task ReloadAsync()
    {
        UpdateConnectionStatus();
        await LoadRemoteStatusAsync();
    }

    /// <summary>
    /// Control characters become spaces, and backslashes and double quotes are escaped, so a
    /// headline or detail cannot end the quoted text it is placed in or add lines to it.
    /// </summary>
    private static string NormalizeText(string text) =>
        string.Concat(text.Select(c => char.IsControl(c) ? " " : c is '\\' or '"' ? "\\" + c : c.ToString())).Trim();
}
