/*
 * Nested helpers for the main window. AsyncCommands wraps window actions as tasks, ActionHandler
 * lets a Func<Task> serve as a click handler, and AboutDialogState saves a colour profile and then
 * repaints the labels and the parent window with it.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using DxSpots;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    private sealed partial class AsyncCommands
    {
        internal async Task OpenSpotReport()
        {
            // The report display is passed to Owner.RunGuardedAsync as a delegate rather than
            // awaited directly.
            await Owner.RunGuardedAsync(Owner.ShowSpotReportAsync);
        }

        internal async Task OpenAntennaPlanner()
        {
            await Owner.RunGuardedAsync(Owner.ShowAntennaPlannerAsync);
        }

        internal async Task OpenHelp()
        {
            await Owner.RunGuardedAsync(DelegateCache.Instance.ShowHelpAsync);
        }

        /// <summary>
        /// Closing happens synchronously, so a completed task is returned to fit the same
        /// Func&lt;Task&gt; shape.
        /// </summary>
        internal Task CloseWindow()
        {
            Dialog.Close();
            return Task.CompletedTask;
        }
    }

    private sealed class ActionHandler
    {
        public Func<Task> Callback;

        /// <summary>
        /// The signature is async void because it must match the routed click event; Callback must
        /// be assigned before the first click.
        /// </summary>
        internal async void OnClick(object sender, RoutedEventArgs e)
        {
            await Callback();
        }
    }

    private sealed partial class AboutDialogState
    {
        public ColorSettings Profile;
        public TextBlock UtcLabel;
        public TextBlock CallsignLabel;
        public MainWindow ParentWindow;
        public Window ActiveWindow;

        internal void ApplyColors()
        {
            // The profile is saved first, then each colour string is parsed into a brush for the
            // labels.
            ColorSettingsSource.SaveColors(Profile);
            UtcLabel.Foreground = Brush.Parse(Profile.UtcColor);
            CallsignLabel.Foreground = Brush.Parse(Profile.CallsignColor);
            ParentWindow.ApplyBrushes();
        }
    }
}
