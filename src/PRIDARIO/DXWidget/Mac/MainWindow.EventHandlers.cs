/*
 * Bridges the window's timer ticks and button clicks to asynchronous work. Each handler creates a
 * fresh state-machine struct, ties it to this window and a new AsyncVoidMethodBuilder, marks it as
 * not yet started and lets the builder run it. The handler returns at the machine's first pending
 * await, and the rest continues later. The short Task methods let a machine await plain values and
 * the spot fetch. AsyncCommands routes each dialog opener through RunGuardedAsync, so a failure is
 * logged instead of escaping to the caller.
 */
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

    private void OnReloadTickAsync(object? sender, EventArgs e)
    {
        // default gives a zeroed struct, so every field the machine keeps across awaits starts
        // empty; only Builder, Owner and State are set before it runs.
        var stateMachine = default(LoadRemoteStatusStateMachine);
        // A new builder for this one call; an exception the machine does not handle is raised on
        // the captured synchronization context, as with any async void method, so it is not
        // returned to the timer or button that fired.
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        // -1 is the value the machine reads as not yet started; each await it suspends on stores
        // another value so the next MoveNext resumes there.
        stateMachine.State = -1;
        // Start runs MoveNext by ref, synchronously, up to the first await that is not already
        // complete; from then on the builder holds its own boxed copy, so this local is not the
        // one that resumes.
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnPanelTickAsync(object? sender, EventArgs e)
    {
        // The same four steps as the reload tick; only the machine type differs, so that type
        // alone decides what this handler runs.
        var stateMachine = default(FillSpotCacheStateMachine);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnMinuteTickAsync(object? sender, EventArgs e)
    {
        var stateMachine = default(AnnounceTopSpotStateMachine);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnOpenedAsync(object? sender, EventArgs e)
    {
        // Runs once per Opened event; a second Opened would start a second, independent machine.
        var stateMachine = default(StartupPromptStateMachine);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnImportSettingsClickedAsync(object? sender, RoutedEventArgs e)
    {
        var stateMachine = default(ImportSettingsStateMachine);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnStatusOverviewClickedAsync(object? sender, RoutedEventArgs e)
    {
        var stateMachine = default(StatusOverviewStateMachine);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnColorSettingsClickedAsync(object? sender, RoutedEventArgs e)
    {
        var stateMachine = default(ColorSettingsStateMachine);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnForecastClickedAsync(object? sender, RoutedEventArgs e)
    {
        var stateMachine = default(ForecastDialogStateMachine);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnUpdateCheckClickedAsync(object? sender, RoutedEventArgs e)
    {
        // Each click starts a new machine, so quick repeated clicks run several at once, each with
        // its own state.
        var stateMachine = default(UpdateThenStatusStateMachine);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnInfoClickedAsync(object? sender, RoutedEventArgs e)
    {
        var stateMachine = default(InfoDialogStateMachine);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnTopBandsClickedAsync(object? sender, RoutedEventArgs e)
    {
        var stateMachine = default(TopBandsStateMachine);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    private void OnSubmissionClickedAsync(object? sender, RoutedEventArgs e)
    {
        var stateMachine = default(SubmissionDialogStateMachine);
        stateMachine.Builder = AsyncVoidMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
    }

    // What the machines await.

    /// <summary>
    /// Keeps the spot cache filled between the dialogs that read it; the feed itself reuses a cache
    /// younger than its lifetime and never throws for one failing site.
    /// </summary>
    private Task FillSpotCacheAsync() => SpotFeed.FetchSpotsAsync(false);

    /// <summary>
    /// Wraps the synchronous footer text in an already completed task, so awaiting it never
    /// suspends.
    /// </summary>
    private Task<string> GetVersionFooterAsync() => Task.FromResult(GetVersionFooter());

    /// <summary>
    /// Also completed on return, like the footer.
    /// </summary>
    private Task<string> GetVersionTitleAsync() => Task.FromResult(GetVersionTitle());

    /// <summary>
    /// A failure of the action is logged and goes no further, so a view that fails to open never
    /// takes down the window that asked for it.
    /// </summary>
    private async Task RunGuardedAsync(Func<Task> action)
    {
        // The await sits inside the try, so the catch gets both an exception thrown before action
        // hands back its task and a task that later faults.
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // Logged and swallowed: the returned task always completes without a fault, even on
            // cancellation, since OperationCanceledException is an Exception too.
            ErrorLog.LogError(ex);
        }
    }

    private sealed partial class AsyncCommands
    {
        /// <summary>
        /// Each opener passes the method group, not a task, so the show method is first called
        /// inside RunGuardedAsync's try and even its synchronous throw is caught.
        /// </summary>
        internal Task OpenSubmissionDialog() => Owner.RunGuardedAsync(Owner.ShowSubmissionDialogAsync);

        internal Task OpenConditionsSummary() => Owner.RunGuardedAsync(Owner.ShowConditionsSummaryAsync);

        internal Task OpenUpcomingBandsDialog() => Owner.RunGuardedAsync(Owner.ShowUpcomingBandsDialogAsync);

        internal Task OpenBandFilterDialog() => Owner.RunGuardedAsync(Owner.ShowBandFilterDialogAsync);

        internal Task OpenBandMonitor() => Owner.RunGuardedAsync(Owner.ShowBandMonitorAsync);

        internal Task OpenBandDetails() => Owner.RunGuardedAsync(Owner.ShowBandDetailsAsync);

        internal Task OpenTimeSlotsDialog() => Owner.RunGuardedAsync(Owner.ShowTimeSlotsDialogAsync);

        internal Task OpenReportDialog() => Owner.RunGuardedAsync(Owner.ShowReportDialogAsync);

        internal Task OpenContests() => Owner.RunGuardedAsync(Owner.ShowContestsAsync);

        internal Task OpenSettingsHub() => Owner.RunGuardedAsync(Owner.ShowSettingsHubAsync);

        internal Task OpenDashboard() => Owner.RunGuardedAsync(Owner.ShowDashboardAsync);

        internal Task OpenLogDialog() => Owner.RunGuardedAsync(Owner.ShowLogDialogAsync);

        /// <summary>
        /// Registration goes through the same guard as the dialogs, so a failed registration is
        /// logged and leaves the window running.
        /// </summary>
        internal Task OpenClientRegistration() => Owner.RunGuardedAsync(Owner.RegisterClientAsync);
    }
}
