using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DxSpots;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    // The twelve handlers wired in the constructor. Each starts its state machine in MainWindow.StateMachines.cs
    // the way the compiler starts an async void method; the machines are paired with the handlers
    // in wiring order, the order in which they are declared.

    private void OnLoadedAsync(object? sender, EventArgs e)
    {
        var stateMachine = default(AwaitStepOneStateMachine);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnTickAsync(object? sender, EventArgs e)
    {
        var stateMachine = default(AwaitStepTwoStateMachine);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnRetryAsync(object? sender, EventArgs e)
    {
        var stateMachine = default(AwaitStepThreeStateMachine);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnClosingAsync(object? sender, EventArgs e)
    {
        var stateMachine = default(ClosingState);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnSaveClickedAsync(object? sender, RoutedEventArgs e)
    {
        var stateMachine = default(AwaitStepFiveStateMachine);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnResetClickedAsync(object? sender, RoutedEventArgs e)
    {
        var stateMachine = default(AwaitStepSixStateMachine);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnApplyClickedAsync(object? sender, RoutedEventArgs e)
    {
        var stateMachine = default(AwaitStepSevenStateMachine);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnExportClickedAsync(object? sender, RoutedEventArgs e)
    {
        var stateMachine = default(AwaitStepEightStateMachine);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnImportClickedAsync(object? sender, RoutedEventArgs e)
    {
        var stateMachine = default(InitThenStepNineStateMachine);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnCopyClickedAsync(object? sender, RoutedEventArgs e)
    {
        var stateMachine = default(AwaitStepTenStateMachine);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnOpenLinkAsync(object? sender, RoutedEventArgs e)
    {
        var stateMachine = default(ApplyState);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnRunClickedAsync(object? sender, RoutedEventArgs e)
    {
        var stateMachine = default(AwaitStepTwelveStateMachine);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    // What the machines await.

    private Task ExportAdifAsync() => ImportSettingsAsync();

    private Task LoadUvIndexAsync() => ShowStatusOverviewAsync();

    private Task StartBackgroundAsync() => ShowColorSettingsDialogAsync();

    private Task InitializeAsync() => ShowForecastDialogAsync();

    /// <summary>
    /// Keeps the spot cache filled between the dialogs that read it; the feed itself reuses a cache
    /// younger than its lifetime and never throws for one failing site.
    /// </summary>
    private Task SyncSettingsAsync() => SpotFeed.FetchSpotsAsync(false);

    private Task ShowAlertAsync() => AnnounceTopSpotAsync();

    // The settings hub.

    private Task UploadLogAsync() => ChangeLocationAsync();

    private Task ShowConfirmAsync() => ShowModeDialogAsync();

    private Task LoadStationAsync() => ChangeCallsignAsync();

    private Task CloseAllAsync() => ShowLicenseDialogAsync();

    private Task RunSubmitFlowAsync() => ShowOpacityDialogAsync();

    private Task RefreshWindowsAsync() => ImportSettingsAsync();

    private Task SaveLogAsync() => ShowChoiceDialogAsync();

    // The view loaders of RunStartupActionAsync, in its order; the dashboard's commands below run
    // the same loaders in the same order.

    private Task LoadWeatherAsync() => ShowSubmissionDialogAsync();

    private Task RefreshDataAsync() => ShowConditionsSummaryAsync();

    private Task LoadForecastAsync() => ShowUpcomingBandsDialogAsync();

    private Task LoadAlertsAsync() => ShowBandFilterDialogAsync();

    private Task LoadTidesAsync() => ShowBandMonitorAsync();

    private Task LoadSeaStateAsync() => ShowBandDetailsAsync();

    private Task LoadAirQualityAsync() => ShowTimeSlotsDialogAsync();

    private Task LoadSunriseAsync() => ShowReportDialogAsync();

    private Task LoadMarineAsync() => ShowContestsAsync();

    private Task LoadSettingsAsync() => ShowSettingsHubAsync();

    private Task LoadStationsAsync() => ShowDashboardAsync();

    private Task LoadHistoryAsync() => RegisterClientAsync();

    private Task LoadTrendAsync() => ShowSpotReportAsync();

    private Task LoadAlmanacAsync() => ShowAntennaPlannerAsync();

    // Buttons inside dialogs.

    private Task RefreshAsync(string code, string title, string caption) => ShowDetailDialogAsync(code, title, caption);

    private Task LoadRadarAsync() => ShowListDialogAsync();

    private Task LoadMoonAsync() => ShowNoticeDialogAsync();

    private Task ProcessResponseAsync(Spot spot) => SelectSpotAsync(spot);

    private Task PostReportAsync(string title, string message) => ShowNotificationAsync(title, message);

    private Task ShowDialogAsync(string title, string message) => ShowMessageAsync(title, message);

    private IEnumerable<(string, string, string, string)> EnumerateSummaryRows() => GetLabelRows();

    private Task<string> RequestTokenAsync() => Task.FromResult(GetVersionFooter());

    private Task<string> FetchVersionAsync() => Task.FromResult(GetVersionTitle());

    /// <summary>
    /// A failure of the action is logged and goes no further, so a view that fails to open never
    /// takes down the window that asked for it.
    /// </summary>
    private async Task RunGuardedAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            ErrorLog.LogError(ex);
        }
    }

    private sealed partial class AsyncCommands
    {
        internal Task StartScan() => Owner.RunGuardedAsync(Owner.LoadWeatherAsync);

        internal Task StartSearch() => Owner.RunGuardedAsync(Owner.RefreshDataAsync);

        internal Task StartExport() => Owner.RunGuardedAsync(Owner.LoadForecastAsync);

        internal Task StartImport() => Owner.RunGuardedAsync(Owner.LoadAlertsAsync);

        internal Task StartRefresh() => Owner.RunGuardedAsync(Owner.LoadTidesAsync);

        internal Task StartSave() => Owner.RunGuardedAsync(Owner.LoadSeaStateAsync);

        internal Task StartReload() => Owner.RunGuardedAsync(Owner.LoadAirQualityAsync);

        internal Task StartFilter() => Owner.RunGuardedAsync(Owner.LoadSunriseAsync);

        internal Task StartSync() => Owner.RunGuardedAsync(Owner.LoadMarineAsync);

        internal Task StartUpload() => Owner.RunGuardedAsync(Owner.LoadSettingsAsync);

        internal Task StartDownload() => Owner.RunGuardedAsync(Owner.LoadStationsAsync);

        internal Task StartPrint() => Owner.RunGuardedAsync(Owner.PublishAsync);

        internal Task StartExit() => Owner.RunGuardedAsync(Owner.LoadHistoryAsync);
    }
}
