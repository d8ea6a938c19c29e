/*
 * Builds three modal dialogs owned by the main window: a submission form, a color preview with
 * palette selectors, and a table of upcoming bands. Each method creates a state object that holds
 * the dialog window and the controls its handlers need, then lays out children on a Canvas at
 * fixed pixel positions. Buttons are bound to methods on that state object, and awaiting
 * ShowDialog keeps the calling method suspended until the dialog closes. Most visible text is
 * chosen from StringTable by testing the language field against zero.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using App.Strings;
using DxSpots;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    /// <summary>
    /// The ConfirmDialogContext carries every control its click handlers work with, plus the
    /// Succeeded and Result fields. The confirmation message at the end is shown only if Succeeded
    /// is true once the modal window has closed.
    /// </summary>
    private async Task ShowSubmissionDialogAsync()
    {
        ConfirmDialogContext dialog = new ConfirmDialogContext();
        dialog.Owner = this;
        // The layout below stays within a 480-pixel width: the widest controls start at left 16
        // and are 444 wide, ending at 460.
        dialog.Dialog = this.CreateDialogWindow((language == 0 ? StringTable.fyz() : StringTable.fyy()), 480, 590, StringTable.fza());
        Canvas canvas = new Canvas
        {
            Background = Brush.Parse(StringTable.dhg())
        };
        dialog.Dialog.Content = canvas;
        MainWindow.AddLabel(canvas, (language == 0 ? StringTable.fzc() : StringTable.fzb()), 16, 16, 448, 44, StringTable.dff(), 12, FontWeight.Normal);
        MainWindow.AddLabel(canvas, StringTable.fzd(), 16, 70, 110, 22, StringTable.ddq(), 12, FontWeight.Bold);
        // The mode selector offers two entries and starts on the first one.
        dialog.ModeCombo = new ComboBox
        {
            Width = 322,
            Height = 30,
            ItemsSource = new string[]
            {
                (language == 0 ? StringTable.fzf() : StringTable.fze()),
                (language == 0 ? StringTable.fzh() : StringTable.fzg())
            },
            SelectedIndex = 0
        };
        Canvas.SetLeft(dialog.ModeCombo, 138);
        Canvas.SetTop(dialog.ModeCombo, 66);
        canvas.Children.Add(dialog.ModeCombo);
        MainWindow.AddLabel(canvas, (language == 0 ? StringTable.fzj() : StringTable.fzi()), 16, 110, 110, 22, StringTable.ddq(), 12, FontWeight.Bold);
        // The name field is pre-filled from IdentityStore.LoadIdentity, while the code and secret
        // fields start from StringTable.dcb.
        dialog.NameBox = MainWindow.CreateTextBox(IdentityStore.LoadIdentity(), 322, 30);
        Canvas.SetLeft(dialog.NameBox, 138);
        Canvas.SetTop(dialog.NameBox, 106);
        canvas.Children.Add(dialog.NameBox);
        MainWindow.AddLabel(canvas, StringTable.fzk(), 16, 150, 110, 22, StringTable.ddq(), 12, FontWeight.Bold);
        dialog.CodeBox = MainWindow.CreateTextBox(StringTable.dcb(), 322, 30);
        Canvas.SetLeft(dialog.CodeBox, 138);
        Canvas.SetTop(dialog.CodeBox, 146);
        canvas.Children.Add(dialog.CodeBox);
        MainWindow.AddLabel(canvas, StringTable.fzl(), 16, 190, 110, 22, StringTable.ddq(), 12, FontWeight.Bold);
        // The secret field spans the full content width and accepts line breaks with wrapping, so
        // multi-line text can be pasted into it.
        dialog.SecretBox = MainWindow.CreateTextBox(StringTable.dcb(), 444, 104);
        dialog.SecretBox.AcceptsReturn = true;
        dialog.SecretBox.TextWrapping = TextWrapping.Wrap;
        Canvas.SetLeft(dialog.SecretBox, 16);
        Canvas.SetTop(dialog.SecretBox, 216);
        canvas.Children.Add(dialog.SecretBox);
        MainWindow.AddLabel(canvas, (language == 0 ? StringTable.fzn() : StringTable.fzm()), 16, 332, 220, 22, StringTable.ddq(), 12, FontWeight.Bold);
        // The new dialog window is passed to CountOtherWindows, and the result is used twice: it
        // is inserted into the second checkbox's text and it decides whether that box can be used.
        int num = this.CountOtherWindows(dialog.Dialog);
        // The first option starts checked whatever num is.
        dialog.FirstOption = new CheckBox
        {
            Content = (language == 0 ? StringTable.LookupString697() : StringTable.LookupString696()),
            IsChecked = new bool?(true),
            Foreground = Brush.Parse(StringTable.dff()),
            Background = Brush.Parse(StringTable.dhg()),
            FontSize = 12
        };
        Canvas.SetLeft(dialog.FirstOption, 16);
        Canvas.SetTop(dialog.FirstOption, 356);
        canvas.Children.Add(dialog.FirstOption);
        // With num at 0 the box starts unchecked and disabled. With num at 3 it starts checked and
        // enabled, and its text contains "3" between the two string fragments.
        dialog.SecondOption = new CheckBox
        {
            Content = ((language == 0) ? StringTable.fzp() : StringTable.fzo()) + num + StringTable.djv(),
            IsChecked = new bool?(num > 0),
            IsEnabled = (num > 0),
            Foreground = Brush.Parse(StringTable.dff()),
            Background = Brush.Parse(StringTable.dhg()),
            FontSize = 12
        };
        Canvas.SetLeft(dialog.SecondOption, 16);
        Canvas.SetTop(dialog.SecondOption, 382);
        canvas.Children.Add(dialog.SecondOption);
        dialog.ResultText = new TextBlock
        {
            Text = (language == 0 ? StringTable.fts() : StringTable.ftr()),
            Width = 244,
            Height = 24,
            Foreground = Brush.Parse(StringTable.dgp()),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        Canvas.SetLeft(dialog.ResultText, 16);
        Canvas.SetTop(dialog.ResultText, 412);
        canvas.Children.Add(dialog.ResultText);
        // The handlers for this button and the next one are attached further down, after Succeeded
        // and Result have been reset.
        Button button = new Button()
        {
            Content = (language == 0 ? StringTable.fzr() : StringTable.fzq()),
            Width = 132,
            Height = 28,
            FontSize = 10,
            FontWeight = FontWeight.Bold
        };
        Button button2 = button;
        Canvas.SetLeft(button2, 266);
        Canvas.SetTop(button2, 408);
        canvas.Children.Add(button2);
        Button button3 = new Button
        {
            Content = StringTable.dhb(),
            Width = 54,
            Height = 28,
            FontSize = 10,
            FontWeight = FontWeight.Bold
        };
        Button button4 = button3;
        Canvas.SetLeft(button4, 406);
        Canvas.SetTop(button4, 408);
        canvas.Children.Add(button4);
        // The footer label joins AppConfig.DisplayVersion and ClientInfo.ShortClientId between
        // language-dependent fragments, within a 46-pixel-high area.
        MainWindow.AddLabel(canvas, (language == 0 ? StringTable.fzv() : StringTable.fzs()) + AppConfig.DisplayVersion + (language == 0 ? StringTable.fzw() : StringTable.fzt()) + ClientInfo.ShortClientId + (language == 0 ? StringTable.fzx() : StringTable.fzu()), 16, 446, 444, 46, StringTable.dgp(), 11, FontWeight.Normal);
        dialog.ErrorText = new TextBlock
        {
            Width = 444,
            Height = 34,
            Foreground = Brush.Parse(StringTable.dgp()),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        Canvas.SetLeft(dialog.ErrorText, 16);
        Canvas.SetTop(dialog.ErrorText, 500);
        canvas.Children.Add(dialog.ErrorText);
        dialog.SubmitButton = new Button
        {
            Content = (language == 0 ? StringTable.deh() : StringTable.deg()),
            Width = 84,
            Height = 26,
            FontSize = 10,
            FontWeight = FontWeight.Bold
        };
        Canvas.SetLeft(dialog.SubmitButton, 286);
        Canvas.SetTop(dialog.SubmitButton, 544);
        canvas.Children.Add(dialog.SubmitButton);
        // The close button goes through AddButton with dialog.CloseAsync, while submit is a Button
        // kept on the context so that its handlers can reach it.
        MainWindow.AddButton(canvas, 376, 544, 84, (language == 0 ? StringTable.fzz() : StringTable.fzy()), new Func<Task>(dialog.CloseAsync));
        // These fields are reset before any handler is attached and before the window is shown, so
        // the check after ShowDialog only sees what happened during this showing.
        dialog.Succeeded = false;
        dialog.Result = null;
        button2.Click += dialog.OnPreviewClick;
        button4.Click += dialog.OnClearClick;
        dialog.SubmitButton.Click += dialog.OnSubmitClick;
        // Execution stays here until the modal window closes, whichever button closed it.
        await dialog.Dialog.ShowDialog(this);
        if (dialog.Succeeded)
        {
            // The follow-up message reuses the dialog's own title.
            await this.ShowMessageAsync((language == 0 ? StringTable.fyz() : StringTable.fyy()), (language == 0 ? StringTable.gab() : StringTable.gaa()));
        }
    }

    /// <summary>
    /// Colors loaded from ColorSettingsSource become state.Profile. They are previewed in a
    /// bordered panel holding the current UTC time and the station identity, and two selectors pass
    /// the chosen palette value to state.SetUtcColor or state.SetCallsignColor. Reset and close are
    /// routed to the same state object.
    /// </summary>
    private async Task ShowColorSettingsDialogAsync()
    {
        AboutDialogState state = new AboutDialogState();
        state.ParentWindow = this;
        state.Profile = ColorSettingsSource.LoadColors();
        state.ActiveWindow = this.CreateDialogWindow((language == 0 ? StringTable.gad() : StringTable.gac()), 520, 286, null);
        Canvas canvas = new Canvas
        {
            Background = Brush.Parse(StringTable.dhy())
        };
        state.ActiveWindow.Content = canvas;
        Border border = new Border
        {
            Width = 484,
            Height = 76,
            Background = Brush.Parse(StringTable.dhy()),
            BorderBrush = Brush.Parse(StringTable.dht()),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8.0)
        };
        // The preview panel is a Border holding a nested canvas, so coordinates inside it are
        // measured from the border's corner rather than from the window.
        Border border2 = border;
        Canvas.SetLeft(border2, 18);
        Canvas.SetTop(border2, 18);
        Canvas canvas2 = new Canvas();
        border2.Child = canvas2;
        canvas.Children.Add(border2);
        // UtcLabel and CallsignLabel are stored on state, where the selector callbacks on that
        // object can reach them. The time is formatted with the invariant culture, so its layout
        // does not depend on the user's locale.
        state.UtcLabel = MainWindow.AddLabel(canvas2, DateTime.UtcNow.ToString(StringTable.dew(), CultureInfo.InvariantCulture), 16, 10, 250, 36, state.Profile.UtcColor, 24, FontWeight.Bold);
        state.CallsignLabel = MainWindow.AddLabel(canvas2, IdentityStore.LoadIdentityOrDefault(), 266, 16, 198, 30, state.Profile.CallsignColor, 18, FontWeight.Bold);
        // The callsign label runs from 266 to 464 inside the 484-wide border, and right alignment
        // keeps the text against the panel's right side.
        state.CallsignLabel.TextAlignment = TextAlignment.Right;
        MainWindow.AddLabel(canvas, (language == 0 ? StringTable.gaf() : StringTable.gae()), 20, 108, 480, 24, StringTable.dfh(), 12, FontWeight.Normal);
        MainWindow.AddSelector(canvas, 20, 150, StringTable.gag(), ColorSettingsSource.ColorPalette, new Action<string>(state.SetUtcColor));
        // The callsign selector draws from AltColorPalette and the UTC selector from ColorPalette.
        // Its caption uses the same fzj/fzi strings as the name label in the submission form.
        MainWindow.AddSelector(canvas, 20, 202, (language == 0 ? StringTable.fzj() : StringTable.fzi()), ColorSettingsSource.AltColorPalette, new Action<string>(state.SetCallsignColor));
        MainWindow.AddActionButton(canvas, 314, 248, 86, (language == 0 ? StringTable.gai() : StringTable.gah()), new Func<Task>(state.ResetColors));
        MainWindow.AddActionButton(canvas, 414, 248, 88, StringTable.LookupString686(), new Func<Task>(state.CloseWindow));
        await state.ActiveWindow.ShowDialog(this);
    }

    /// <summary>
    /// A six-column table is filled from GetUpcomingBands, with a footer text box from
    /// GetFooterTitle below it, then refresh and close buttons bound to the ChannelDialogState.
    /// </summary>
    private async Task ShowUpcomingBandsDialogAsync()
    {
        ChannelDialogState state = new ChannelDialogState();
        state.Owner = this;
        state.HostWindow = this.CreateDialogWindow(StringTable.gaj(), 700, 500, null);
        Canvas canvas = new Canvas
        {
            Background = Brush.Parse(StringTable.dhy())
        };
        state.HostWindow.Content = canvas;
        MainWindow.AddHeader(canvas, StringTable.gak(), (language == 0 ? StringTable.gam() : StringTable.gal()));
        // The column widths 96+104+64+58+154+184 add up to 660, the same width as the footer box.
        // Starting at left 20, that leaves a 20-pixel margin on each side of the 700-wide window.
        MainWindow.AddTable(canvas, 20, 82, new AxisLabel[]
        {
            new AxisLabel((language == 0 ? StringTable.frm() : StringTable.frl()), 96),
            new AxisLabel((language == 0 ? StringTable.gao() : StringTable.gan()), 104),
            new AxisLabel((language == 0 ? StringTable.LookupString594() : StringTable.LookupString593()), 64),
            new AxisLabel(StringTable.frn(), 58),
            new AxisLabel((language == 0 ? StringTable.gaq() : StringTable.gap()), 154),
            new AxisLabel((language == 0 ? StringTable.gas() : StringTable.gar()), 184)
        }, this.GetUpcomingBands(), 32, 8);
        MainWindow.AddTextBox(canvas, this.GetFooterTitle(), 20, 370, 660, 52);
        // Refresh calls state.RefreshAsync. The close label, like the one in the color dialog,
        // comes from StringTable.LookupString686 whatever the language.
        MainWindow.AddActionButton(canvas, 500, 462, 80, (language == 0 ? StringTable.fyx() : StringTable.fyw()), new Func<Task>(state.RefreshAsync));
        MainWindow.AddActionButton(canvas, 600, 462, 80, StringTable.LookupString686(), new Func<Task>(state.CloseWindow));
        await state.HostWindow.ShowDialog(this);
    }
}
