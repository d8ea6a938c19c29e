/*
 * Builds this window's modal dialogs (a message box, a text prompt and a spot detail view) and
 * starts an external program to post notifications. Small async helpers return fixed or fetched
 * text after a dialog or fetch finishes. Each dialog keeps its window and result in a closer or
 * handler object whose methods its buttons call. The `language` field picks German or other text
 * for every label.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using App.Strings;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Core;
using DxSpots;

namespace PRIDARIO.DXWidget.Mac
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Picks the headline and detail by the window's language, then shows them in the message
        /// dialog.
        /// </summary>
        private async void ShowNotice()
        {
            await ShowMessageAsync((language == DisplayLanguage.German ? StringTable.gdo() : StringTable.gdn()), (language == DisplayLanguage.German ? StringTable.gsr() : StringTable.gsq()));
        }

        /// <summary>
        /// Runs an external program and waits for it to exit. Any exception from starting or
        /// waiting is logged and not rethrown, so callers never see a failure. The using block
        /// disposes the process.
        /// </summary>
        private static async Task ShowNotificationAsync(string headline, string detail)
        {
            try
            {
                using (Process process = new Process())
                {
                    // Shell execution is off, so the program starts directly with the argument
                    // list below and no window.
                    process.StartInfo = new ProcessStartInfo(StringTable.gss()) { UseShellExecute = false, CreateNoWindow = true };
                    process.StartInfo.ArgumentList.Add(StringTable.gst());
                    // Each ArgumentList entry reaches the program as one argument, so spaces in
                    // the headline or detail cannot split it. Both texts pass through
                    // NormalizeText before they are placed between the fixed pieces.
                    process.StartInfo.ArgumentList.Add($"{StringTable.gsu()}{NormalizeText(headline)}{StringTable.gsv()}{NormalizeText(detail)}{StringTable.gsw()}");
                    process.Start();
                    await process.WaitForExitAsync();
                }
            }
            catch (Exception ex) { ErrorLog.LogError(ex); }
        }

        /// <summary>
        /// The location fetch and the log load finish before the window is built, so the region and
        /// worked status are ready for the labels. The handler holds the entry, the owner and the
        /// dialog, and its three methods serve as the button actions.
        /// </summary>
        private async Task ProcessRequestAsync(Spot entry)
        {
            CloseDialogHandler handler = new CloseDialogHandler();
            handler.Entry = entry;
            handler.Owner = this;
            string region = RegionOfPoint(await FetchLocationAsync());
            // The worked status is used twice: StatusDescription fills the colour argument of the
            // callsign line, and LocalizeStatus adds the status text at the end of the band line.
            string status = WorkedStatusFor(EntryRepository.LoadLog(), handler.Entry);
            handler.Dialog = CreateDialogWindow((language == DisplayLanguage.German ? StringTable.gsy() : StringTable.gsx()), 430, 206, null);
            Canvas n = new Canvas();
            n.Background = Avalonia.Media.Brush.Parse(StringTable.dhg());
            handler.Dialog.Content = n;
            // Labels stack at y 14, 48, 76, 102 and 122, which leaves room for the buttons at y
            // 160 in the 206-high window.
            AddLabel(n, (language == DisplayLanguage.German ? StringTable.gta() : StringTable.gsz()), 18, 14, 392, 26, StringTable.dff(), 17, FontWeight.Bold);
            AddLabel(n, $"{handler.Entry.PriorityLabel}{StringTable.dgm()}{handler.Entry.Callsign}{StringTable.dgm()}{handler.Entry.Entity}", 20, 48, 390, 24, StatusDescription(status), 14, FontWeight.Bold);
            AddLabel(n, $"{handler.Entry.Band}{StringTable.dgm()}{handler.Entry.FrequencyText}{StringTable.dgm()}{handler.Entry.Mode}{StringTable.dhk()}{handler.Entry.Utc.ToString(StringTable.LookupString379())}{StringTable.fwo()}{LocalizeStatus(status)}", 20, 76, 390, 20, StringTable.dil(), 11, FontWeight.Normal);
            AddLabel(n, BuildSpotterLabel(handler.Entry, region), 20, 102, 390, 18, StringTable.dfh(), 10, FontWeight.Bold);
            AddLabel(n, handler.Entry.Reason, 20, 122, 390, 20, StringTable.dfh(), 10, FontWeight.Normal);
            // The buttons sit at x 18, 228 and 324. Each wraps a handler method as a Func<Task>.
            AddActionButton(n, 18, 160, 126, (language == DisplayLanguage.German ? StringTable.gtc() : StringTable.gtb()), new Func<Task>(handler.CloseAndClearAsync));
            AddActionButton(n, 228, 160, 80, (language == DisplayLanguage.German ? StringTable.gho() : StringTable.ghn()), new Func<Task>(handler.CloseAsync));
            AddActionButton(n, 324, 160, 80, StringTable.LookupString686(), new Func<Task>(handler.CloseDialogAsync));
            await handler.Dialog.ShowDialog(this);
        }

        /// <summary>
        /// Stacks the bold title, the wrapped detail and a right-aligned button. The await returns
        /// only after the dialog closes.
        /// </summary>
        private async Task ShowMessageAsync(string message, string detail)
        {
            MessageDialogCloser closer = new MessageDialogCloser();
            closer.window = CreateDialogWindow(message, 460, 190, null);
            StackPanel t = new StackPanel { Margin = new Thickness(18), Spacing = 14 };
            t.Children.Add(new TextBlock { Text = message, FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Avalonia.Media.Brush.Parse(StringTable.dff()) });
            t.Children.Add(new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap, Foreground = Avalonia.Media.Brush.Parse(StringTable.dfo()) });
            t.Children.Add(new Button { Content = StringTable.LookupString686(), Width = 90, HorizontalAlignment = HorizontalAlignment.Right });
            closer.window.Content = t;
            // The button is the last child added, so this match finds it and wires its click to
            // the closer.
            if (t.Children.LastOrDefault() is Button b)
                b.Click += closer.OnClose;
            await closer.window.ShowDialog(this);
        }

        /// <summary>
        /// Returns closer.result after the dialog closes; it is reset to null first, so the caller
        /// gets null unless a button method sets it.
        /// </summary>
        private async Task<string?> ShowPromptAsync(string title, string text, string initialText, string buttonLabel, double height, double labelHeight)
        {
            DialogCloser closer = new DialogCloser();
            closer.window = CreateDialogWindow(title, 430, height, null);
            Canvas v = new Canvas();
            v.Background = Avalonia.Media.Brush.Parse(StringTable.dhg());
            closer.window.Content = v;
            AddLabel(v, text, 18, 18, 394, labelHeight, StringTable.dil(), 12, FontWeight.Normal);
            closer.textBox = new TextBox
            {
                Text = initialText,
                Width = 394,
                Height = 30,
                Background = Avalonia.Media.Brush.Parse(StringTable.dhr()),
                Foreground = Avalonia.Media.Brush.Parse(StringTable.dhs())
            };
            Canvas.SetLeft(closer.textBox, 18);
            // Puts the text box 14 below the label: with labelHeight 40, its top is 18 + 40 + 14 =
            // 72.
            Canvas.SetTop(closer.textBox, 18 + labelHeight + 14);
            v.Children.Add(closer.textBox);
            closer.result = null;
            // Button row is 66 above the window's bottom: height 200 gives y 134.
            double x = height - 66;
            // The optional Cancel button appears only when its label is not blank.
            if (!string.IsNullOrWhiteSpace(buttonLabel))
                AddButton(v, 150, x, 80, buttonLabel, new Func<Task>(closer.Cancel));
            AddButton(v, 238, x, 80, StringTable.LookupString686(), new Func<Task>(closer.Confirm));
            AddButton(v, 326, x, 86, (language == DisplayLanguage.German ? StringTable.fzz() : StringTable.fzy()), new Func<Task>(closer.Dismiss));
            await closer.window.ShowDialog(this);
            return closer.result;
        }

        private async Task<string> LoadSummaryAsync()
        {
            // The spot cache is filled before the fixed text is returned, so callers see the text only
            // after the fetch finishes.
            await FillSpotCacheAsync();
            return StringTable.gtd();
        }

        private async Task<string> LoadCombinedTextAsync()
        {
            // The dialog is awaited first, so the footer is read only after it closes.
            await ShowMessageAsync(StringTable.dgf(), StringTable.gte());
            return await GetVersionFooterAsync();
        }

        /// <summary>
        /// The update check is started but not awaited, so the fixed text comes back without
        /// waiting for it.
        /// </summary>
        private static async Task<string> CompleteTextAsync()
        {
            SelfUpdater.CheckForUpdateAsync(false);
            await Task.CompletedTask;
            return StringTable.gtf();
        }

        private async Task<string> LoadTitleTextAsync()
        {
            // Reads the version title only after the message dialog closes.
            await ShowMessageAsync(StringTable.gtg(), StringTable.gth());
            return await GetVersionTitleAsync();
        }

        private async Task ActivateAsync()
        {
            await LicenseFlow.RunActivationAsync(this, language);
            // Connection status is refreshed only after the activation flow completes.
            UpdateConnectionStatus();
        }
    }
}
