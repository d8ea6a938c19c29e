/*
 * Shows a one-time beta notice over the main window and forwards two periodic jobs to
 * LicenseManager and Telemetry. The notice appears only when the running version equals the prompt
 * version and no marker file for that version exists. Closing the dialog writes the marker with
 * the current UTC time, so the notice is not shown again for that version.
 */
using System.Globalization;
using App.Strings;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using PRIDARIO.DXWidget.Mac;

namespace DxSpots;

internal static class StartupPrompt
{
    /// <summary>
    /// The marker name embeds the prompt version with its dots replaced by hyphens, so each prompt
    /// version gets its own marker.
    /// </summary>
    private static readonly string LaunchMarkerFile = Path.Combine(
        AppPaths.DataDirectory,
        string.Concat(StringTable.PromptMarkerPrefix(), StringTable.PromptVersion().Replace('.', '-'), StringTable.PromptMarkerSuffix()));

    /// <summary>
    /// Run by the two-minute status timer: the stored licence is checked again with the server.
    /// </summary>
    public static Task CheckLicenseAsync() => LicenseManager.LoadLicenseAsync();

    /// <summary>
    /// Run by the six-hour timer: the stored licence's usage report.
    /// </summary>
    public static Task ReportUsageAsync() => Telemetry.ReportUsageAsync(LicenseManager.LoadLicenseText());

    /// <summary>
    /// Errors from building or showing the dialog are logged, not rethrown. The marker is then not
    /// written, so the notice is offered again on the next call.
    /// </summary>
    public static async Task ShowPromptAsync(Window parent)
    {
        if (!string.Equals(AppConfig.Version, StringTable.PromptVersion(), StringComparison.OrdinalIgnoreCase) || File.Exists(LaunchMarkerFile))
        {
            return;
        }

        try
        {
            // The dialog is built on the UI thread, where Avalonia windows have to be created. The
            // outer await also waits until the dialog has closed.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // A hidden parent skips the dialog without writing the marker, which leaves the
                // notice for a later launch.
                if (!parent.IsVisible)
                {
                    return;
                }

                var dialog = new Window
                {
                    Title = StringTable.BetaVersionTitle(),
                    Width = 620,
                    Height = 458,
                    CanResize = false,
                    Topmost = parent.Topmost,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    WindowDecorations = WindowDecorations.None,
                    Background = Brushes.Transparent,
                    TransparencyLevelHint =
                    [
                        WindowTransparencyLevel.Transparent
                    ],
                };

                var close = new Button
                {
                    Content = StringTable.LookupString686(),
                    Width = 96,
                    HorizontalAlignment = HorizontalAlignment.Right,
                };

                close.Click += (_, _) => dialog.Close();

                var content = new StackPanel
                {
                    Margin = new Thickness(24, 20),
                    Spacing = 12,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = StringTable.BetaAboutHeading(),
                            FontSize = 12,
                            FontWeight = FontWeight.Bold,
                            Foreground = Brush.Parse(StringTable.PrimaryTextColor())
                        },
                        new TextBlock
                        {
                            Text = StringTable.BetaAboutText(),
                            TextWrapping = TextWrapping.Wrap,
                            Foreground = Brush.Parse(StringTable.BodyTextColor())
                        },
                        new TextBlock
                        {
                            Text = StringTable.BetaFutureHeading(),
                            FontSize = 12,
                            FontWeight = FontWeight.Bold,
                            Foreground = Brush.Parse(StringTable.PrimaryTextColor())
                        },
                        new TextBlock
                        {
                            Text = StringTable.BetaFutureText(),
                            TextWrapping = TextWrapping.Wrap,
                            Foreground = Brush.Parse(StringTable.BodyTextColor())
                        },
                        close,
                    },
                };

                // The framed card forms the dialog's entire visible content, because the window
                // has no decorations and a transparent background.
                dialog.Content = MainWindow.BuildCardFrame(dialog, StringTable.BetaVersionTitle(), content, 620, 420);
                await dialog.ShowDialog(parent);
                // The marker is written only after ShowDialog returns, so the notice counts as
                // shown only once the user has closed it.
                Directory.CreateDirectory(AppPaths.DataDirectory);
                File.WriteAllText(LaunchMarkerFile, DateTime.UtcNow.ToString(StringTable.RoundTripFormat(), CultureInfo.InvariantCulture));
            });
        }
        catch (Exception exception)
        {
            ErrorLog.LogError(exception);
        }
    }
}
