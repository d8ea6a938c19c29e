/*
 * Holds the MainWindow's small per-dialog context classes: each one keeps references to a dialog
 * window, its controls and the owning MainWindow, and its methods serve as that dialog's button
 * actions or event handlers. Most actions return an already completed Task so they can be passed
 * where a Func<Task> is expected, and many end by closing the dialog. Every user-facing text is
 * picked from StringTable by checking Owner.language against English, and colours come from
 * StringTable strings parsed with Brush.Parse. The options context also changes the owner's
 * keepAliveTimer interval, and the theme and opacity contexts persist their choices through
 * ThemeStore and OpacityStore before reading values back for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Strings;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Core;
using DxSpots;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    private sealed partial class OptionsContext
    {
        /// <summary>
        /// When AppState is already active this only refreshes the status; otherwise it asks for
        /// input first. A null prompt result ends the method with nothing changed, while any other
        /// string, even a blank one, is passed on to activation.
        /// </summary>
        internal async Task RefreshAsync()
        {
            if (AppState.IsActive)
            {
                UpdateStatus();
                return;
            }
            string input = await Owner.ShowPromptAsync(
                Owner.language == DisplayLanguage.English ? StringTable.hes() : StringTable.her(),
                Owner.language == DisplayLanguage.English ? StringTable.heu() : StringTable.het(),
                string.Empty,
                Owner.language == DisplayLanguage.English ? StringTable.hev() : StringTable.LookupString438(),
                220.0,
                54.0);
            if (input == null)
            {
                return;
            }
            try
            {
                StatusText.Text = Owner.language == DisplayLanguage.English ? StringTable.hex() : StringTable.hew();
                StatusText.Foreground = Brush.Parse(StringTable.dgd());
                await AppState.ActivateAsync(input, ToggleCheckBox.IsChecked.GetValueOrDefault());
                // Set after activation so PreviewEnabled reflects the new state: 4 seconds when it
                // is on, 15 when it is off.
                Owner.keepAliveTimer.Interval = TimeSpan.FromSeconds(AppState.PreviewEnabled ? 4 : 15);
                await Owner.ReloadAsync();
                // The toggle stays disabled after a successful activation; StartAsync is what
                // enables it again.
                ToggleCheckBox.IsEnabled = false;
                UpdateStatus();
            }
            catch (Exception ex)
            {
                // A failure in ReloadAsync also lands here, after the timer interval has already
                // been changed and while the toggle is still enabled.
                ErrorLog.LogError(ex);
                string text;
                string message = ex.Message;
                // Four exact message strings each map to their own localized text; any other
                // message gets the generic text from the final branch.
                if (message == StringTable.haw())
                {
                    text = Owner.language == DisplayLanguage.English ? StringTable.hfc() : StringTable.hfb();
                }
                else if (message == StringTable.hey())
                {
                    text = Owner.language == DisplayLanguage.English ? StringTable.hfe() : StringTable.hfd();
                }
                else if (message == StringTable.hez())
                {
                    text = Owner.language == DisplayLanguage.English ? StringTable.hfg() : StringTable.hff();
                }
                else if (message == StringTable.hfa())
                {
                    text = Owner.language == DisplayLanguage.English ? StringTable.hfi() : StringTable.hfh();
                }
                else
                {
                    text = Owner.language == DisplayLanguage.English ? StringTable.hfk() : StringTable.hfj();
                }
                StatusText.Text = text;
                StatusText.Foreground = Brush.Parse(StringTable.hfl());
            }
        }

        /// <summary>
        /// On success the timer returns to 15 seconds and the toggle is enabled. On failure the
        /// interval and the toggle keep their previous state and only the status line changes.
        /// </summary>
        internal async Task StartAsync()
        {
            try
            {
                await AppState.RefreshAsync();
                Owner.keepAliveTimer.Interval = TimeSpan.FromSeconds(15);
                ToggleCheckBox.IsEnabled = true;
                UpdateStatus();
            }
            catch (Exception ex)
            {
                ErrorLog.LogError(ex);
                StatusText.Text = Owner.language == DisplayLanguage.English ? StringTable.hfn() : StringTable.hfm();
                StatusText.Foreground = Brush.Parse(StringTable.dgd());
            }
        }

        internal Task CloseWindowAsync()
        {
            Dialog.Close();
            return Task.CompletedTask;
        }
    }

    private sealed class LoadResultsContext
    {
        public TextBlock StatusText;
        public MainWindow Owner;
        public List<TextBlock> ResultTexts;
        public Window Dialog;

        /// <summary>
        /// Each result line is reset to a placeholder before the fetch, so a line that receives no
        /// result keeps that placeholder.
        /// </summary>
        internal async Task StartAsync()
        {
            StatusText.Foreground = Brush.Parse(StringTable.ggy());
            StatusText.Text = Owner.language == DisplayLanguage.English ? StringTable.gpp() : StringTable.gpo();
            foreach (TextBlock line in ResultTexts)
            {
                line.Foreground = Brush.Parse(StringTable.dil());
                line.Text = StringTable.dfl();
            }
            List<FeedResult> results = await SystemCheck.FetchAllAsync(Owner.language);
            for (int i = 0; i < ResultTexts.Count && i < results.Count; i++)
            {
                FeedResult result = results[i];
                ResultTexts[i].Foreground = Brush.Parse(result.Ok ? StringTable.dgc() : StringTable.dgo());
                ResultTexts[i].Text = $"{(result.Ok ? StringTable.LookupString686() : StringTable.hfo())}{StringTable.fqf()}{result.Name}{StringTable.LookupString592()}{result.Message}";
            }
            // Counts failures across all results, including results that had no text block to show
            // them, so the summary can mention failures that are not listed above it.
            int failed = results.Count(r => !r.Ok);
            StatusText.Foreground = Brush.Parse(failed == 0 ? StringTable.dgc() : StringTable.ggy());
            string statusText;
            if (failed != 0)
            {
                // The status is the failure count followed by a localized suffix; for example, 2
                // failures produce "2" followed by the suffix for the current language.
                statusText = Owner.language != DisplayLanguage.English
                    ? $"{failed}{StringTable.hfp()}"
                    : $"{failed}{StringTable.hfq()}";
            }
            else
            {
                statusText = Owner.language == DisplayLanguage.English ? StringTable.hfs() : StringTable.hfr();
            }
            StatusText.Text = statusText;
        }

        /// <summary>
        /// Posting RefreshWindows to the UI thread queue runs it after the current handler returns,
        /// so the about dialog opens only once this dialog has closed.
        /// </summary>
        internal Task CloseAndPost()
        {
            Dialog.Close();
            Dispatcher.UIThread.Post(RefreshWindows);
            return Task.CompletedTask;
        }

        internal void RefreshWindows()
        {
            Owner.ShowAboutDialogAsync();
        }

        internal Task CloseWindowAsync()
        {
            Dialog.Close();
            return Task.CompletedTask;
        }

        internal async void StartLoad()
        {
            // The checks start from the dispatcher; a failure is logged and shown in the status
            // line instead of leaving the running text.
            try
            {
                await StartAsync();
            }
            catch (Exception ex)
            {
                ErrorLog.LogError(ex);
                StatusText.Foreground = Brush.Parse(StringTable.dgo());
                StatusText.Text = ex.Message;
            }
        }
    }

    private sealed class ConfirmDialogContext
    {
        public Window Dialog;
        public CheckBox FirstOption;
        public CheckBox SecondOption;
        public TextBlock ResultText;
        public MainWindow Owner;
        /// <summary>
        /// Holds the latest successful capture; OnSubmitClick passes it into the form, so it is
        /// null when no preview was taken or the last one was cleared or failed.
        /// </summary>
        public ImageExport Result;
        public ComboBox ModeCombo;
        public TextBox NameBox;
        public TextBox CodeBox;
        public TextBox SecretBox;
        public TextBlock ErrorText;
        public Button SubmitButton;
        public bool Succeeded;

        internal Task CloseAsync()
        {
            Dialog.Close();
            return Task.CompletedTask;
        }

        internal void OnPreviewClick(object sender, RoutedEventArgs e)
        {
            bool includeFirst = FirstOption.IsChecked.GetValueOrDefault();
            // The second option counts only when it is both checked and enabled, so a checked but
            // disabled box is ignored.
            bool includeSecond = SecondOption.IsChecked.GetValueOrDefault() && SecondOption.IsEnabled;
            if (!includeFirst && !includeSecond)
            {
                ResultText.Foreground = Brush.Parse(StringTable.dgo());
                ResultText.Text = Owner.language == DisplayLanguage.English ? StringTable.ftj() : StringTable.fti();
                // Leaving here does not touch Result, so a capture from an earlier preview is
                // kept.
                return;
            }
            try
            {
                Result = Owner.CaptureImageExport(Dialog, includeFirst, includeSecond);
                ResultText.Foreground = Brush.Parse(StringTable.dgc());
                string text;
                if (Owner.language != DisplayLanguage.English)
                {
                    // The middle word depends on the count: ftm is used when WindowCount is above
                    // 1, dcb for 1 or fewer.
                    text = $"{StringTable.ftk()}{Result.WindowCount}{StringTable.ftl()}{(Result.WindowCount > 1 ? StringTable.ftm() : StringTable.dcb())}{StringTable.LookupString421()}{Result.SizeText}{StringTable.djv()}";
                }
                else
                {
                    text = $"{StringTable.ftn()}{Result.WindowCount}{StringTable.fto()}{(Result.WindowCount > 1 ? StringTable.ftm() : StringTable.dcb())}{StringTable.LookupString421()}{Result.SizeText}{StringTable.djv()}";
                }
                ResultText.Text = text;
            }
            catch (Exception ex)
            {
                ErrorLog.LogError(ex);
                // Cleared so that a failed capture does not leave an older capture to be
                // submitted.
                Result = null;
                ResultText.Foreground = Brush.Parse(StringTable.dgo());
                ResultText.Text = Owner.language == DisplayLanguage.English ? StringTable.ftq() : StringTable.ftp();
            }
        }

        internal void OnClearClick(object sender, RoutedEventArgs e)
        {
            Result = null;
            ResultText.Foreground = Brush.Parse(StringTable.dgp());
            ResultText.Text = Owner.language == DisplayLanguage.English ? StringTable.fts() : StringTable.ftr();
        }

        internal async void OnSubmitClick(object sender, RoutedEventArgs e)
        {
            // The mode is hfu only when index 1 is selected; any other index, including -1 for no
            // selection, gives hft. The name is trimmed and upper-cased, the other two fields are
            // only trimmed, and a null text box falls back to dcb.
            SubmissionForm form = new SubmissionForm(
                ModeCombo.SelectedIndex == 1 ? StringTable.hfu() : StringTable.hft(),
                (NameBox.Text ?? StringTable.dcb()).Trim().ToUpperInvariant(),
                (CodeBox.Text ?? StringTable.dcb()).Trim(),
                (SecretBox.Text ?? StringTable.dcb()).Trim(),
                Owner.language,
                Result);
            string error = Owner.ValidateSubmission(form);
            if (!string.IsNullOrWhiteSpace(error))
            {
                ErrorText.Foreground = Brush.Parse(StringTable.dgo());
                ErrorText.Text = error;
                return;
            }
            // Disabled while the report is sent so a second click cannot start another send; the
            // catch block enables it again.
            SubmitButton.IsEnabled = false;
            ErrorText.Foreground = Brush.Parse(StringTable.ggy());
            ErrorText.Text = Owner.language == DisplayLanguage.English ? StringTable.hfw() : StringTable.hfv();
            try
            {
                await SupportReportSender.SendReportAsync(form);
                // Set before Close so code that reads Succeeded once the dialog has closed sees
                // the result.
                Succeeded = true;
                Dialog.Close();
            }
            catch (Exception ex)
            {
                ErrorLog.LogError(ex);
                SubmitButton.IsEnabled = true;
                ErrorText.Foreground = Brush.Parse(StringTable.dgo());
                // The server message is mapped to localized text by SupportReportSender rather than shown
                // raw.
                ErrorText.Text = SupportReportSender.PickSubjectText(ex.Message, Owner.language);
            }
        }
    }

    private sealed class WindowFilterContext
    {
        public MainWindow Owner;
        public Window Excluded;

        /// <summary>
        /// Accepts a window only when it is neither the owner nor the excluded dialog and
        /// IsWindowUsable also accepts it.
        /// </summary>
        internal bool IsOtherWindow(Window window)
        {
            return window != Owner && window != Excluded && IsWindowUsable(window);
        }
    }

    private sealed class ClosePanelContext
    {
        public MainWindow Owner;
        public TextBlock StatusText;
        public Window Dialog;

        internal Task CloseAsync()
        {
            Dialog.Close();
            return Task.CompletedTask;
        }
    }

    private sealed class OpacityUpdateContext
    {
        public int Level;
        public ClosePanelContext Parent;

        /// <summary>
        /// The percent is saved first and then read back, so both the owner's opacity and the label
        /// come from the store's values rather than from Level directly.
        /// </summary>
        internal Task ApplyOpacity()
        {
            OpacityStore.SaveZoomPercent(Level);
            Parent.Owner.Opacity = OpacityStore.LoadZoomFactor();
            Parent.StatusText.Text = $"{(Parent.Owner.language == DisplayLanguage.English ? StringTable.ftu() : StringTable.ftt())}{StringTable.LookupString592()}{OpacityStore.LoadZoomPercent()}{StringTable.djj()}";
            return Task.CompletedTask;
        }
    }

    private sealed class ChoiceDialogData
    {
        public Window Dialog;

        internal Task CloseAsync()
        {
            Dialog.Close();
            return Task.CompletedTask;
        }
    }

    private sealed class ExitContext
    {
        public Window Dialog;

        internal Task CloseAsync()
        {
            Dialog.Close();
            return Task.CompletedTask;
        }
    }

    private sealed class UrlOpenContext
    {
        public (string, string, string, string) Details;

        internal Task OpenLinkAsync()
        {
            // Only the third element of Details is used here.
            OpenUrl(Details.Item3);
            return Task.CompletedTask;
        }
    }

    private sealed class ButtonBarContext
    {
        public Window Dialog;
        public Canvas ButtonCanvas;
        public MainWindow Owner;
        public TextBlock StatusText;
        public List<(string, Button)> Buttons;

        internal Task CloseAsync()
        {
            Dialog.Close();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each button gets its own ButtonActionContext, so the click handler saves the value
        /// passed in rather than the button's display text.
        /// </summary>
        internal void AddButton(double left, string text, string value)
        {
            ButtonActionContext action = new ButtonActionContext();
            action.Parent = this;
            action.Label = value;
            Button button = AddActionButton(ButtonCanvas, left, 62.0, 112.0, text, new Func<Task>(action.SelectAsync));
            // Set after AddActionButton returns, which replaces the height the button was created
            // with.
            button.Height = 34.0;
            // The value and the button are stored as a pair so RefreshHighlight can compare each
            // button's value with the saved theme.
            Buttons.Add((action.Label, button));
        }

        internal void RefreshHighlight()
        {
            string current = ThemeStore.LoadTheme();
            foreach ((string value, Button button) in Buttons)
            {
                // Compared without regard to case, so a stored value that differs from the loaded
                // theme only in letter case still gets the highlight colour; all other buttons get
                // the plain background.
                button.Background = Brush.Parse(value.Equals(current, StringComparison.OrdinalIgnoreCase) ? StringTable.ftv() : StringTable.dhp());
                button.Foreground = Brush.Parse(StringTable.dhj());
                button.BorderBrush = Brush.Parse(StringTable.dhq());
            }
        }
    }

    private sealed class ButtonActionContext
    {
        public string Label;
        public ButtonBarContext Parent;

        /// <summary>
        /// The theme is saved before RefreshHighlight runs because that method reads the current
        /// theme back from ThemeStore.
        /// </summary>
        internal Task SelectAsync()
        {
            ThemeStore.SaveTheme(Label);
            Parent.Owner.ApplyScaledSize();
            Parent.Owner.SaveLayout();
            Parent.StatusText.Text = string.Concat(Parent.Owner.language == DisplayLanguage.English ? StringTable.ftu() : StringTable.ftt(), StringTable.LookupString592(), ThemeStore.GetThemeLabel(Parent.Owner.language));
            Parent.RefreshHighlight();
            return Task.CompletedTask;
        }
    }

    private sealed class LoginContext
    {
        public MainWindow Owner;
        public bool IsSkipped;
        public TextBox InputBox;
        public string Target;
        public Window Dialog;

        internal Task OpenAuthorizeUrl()
        {
            string languageCode = Owner.language == DisplayLanguage.English ? StringTable.fez() : StringTable.fie();
            // The client ID and the stored identity are escaped with Uri.EscapeDataString before
            // being joined with the fixed parts; the language code is appended as it is.
            OpenUrl(StringTable.ftw() + Uri.EscapeDataString(ClientInfo.ClientId) + StringTable.ftx() + Uri.EscapeDataString(IdentityStore.LoadIdentity()) + StringTable.fty() + languageCode);
            return Task.CompletedTask;
        }

        internal async Task SubmitAsync()
        {
            // When IsSkipped is set, submitting does nothing, so no license is saved and no
            // message is shown.
            if (IsSkipped)
            {
                return;
            }
            LicenseStatus state = LicenseManager.SaveLicense(InputBox.Text ?? StringTable.dcb());
            // Runs right after saving so the owner's connection display reflects the new license
            // before the message appears.
            Owner.UpdateConnectionStatus();
            // An active state reports the owner's connection text, and any other state reports the
            // message from LicenseStatus.
            string message = state.IsActive
                ? (Owner.language == DisplayLanguage.English ? string.Concat(StringTable.hga(), Owner.GetConnectionText(state)) : string.Concat(StringTable.hfz(), Owner.GetConnectionText(state)))
                : (Owner.language == DisplayLanguage.English ? string.Concat(StringTable.hfy(), state.Message) : string.Concat(StringTable.hfx(), state.Message));
            await Owner.ShowMessageAsync(Target, message);
            // The dialog closes only for an active license, so after a failed attempt the input
            // stays open for another try.
            if (state.IsActive)
            {
                Dialog.Close();
            }
        }

        internal Task CloseAsync()
        {
            Dialog.Close();
            return Task.CompletedTask;
        }
    }

    private sealed partial class ContentResizer
    {
        public Window Dialog;
        public bool IsCompact;
        public double ContentWidth;
        public double ContentHeight;
        public string Title;
    }
}
