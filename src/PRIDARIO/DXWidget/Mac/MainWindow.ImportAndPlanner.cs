/*
 * Imports a log file the user picks and builds three modal dialogs: an antenna planner, a notice
 * and a report. The import reads the file as text, records its display name, parses it with
 * EntryRepository.ParseAdif, stamps the result with source and UTC time, saves it, and writes
 * summary rows. Each dialog creates a small handler object, makes a window with
 * CreateDialogWindow, lays out controls on a Canvas at fixed pixel positions, wires buttons to
 * handler methods, and awaits ShowDialog with this window as owner. Text shown is English or
 * other-language depending on the language field.
 */
using App.Strings;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DxSpots;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns early without changes when the platform cannot open files or the user cancels the
    /// picker.
    /// </summary>
    private async Task ImportSettingsAsync()
    {
        // Some storage providers cannot show an open dialog, so a message is shown instead of
        // calling OpenFilePickerAsync.
        if (!StorageProvider.CanOpen)
        {
            await ShowMessageAsync(StringTable.LookupString1923(), language == DisplayLanguage.English ? StringTable.LookupString1925() : StringTable.LookupString1924());
            return;
        }
        // The custom type filter is listed first and FilePickerFileTypes.All second, so users can
        // still pick files that do not match the patterns.
        FilePickerFileType fileType = new(StringTable.LookupString1923())
        {
            Patterns = [StringTable.LookupString1926(), StringTable.LookupString1927()],
            MimeTypes = [StringTable.LookupString1928(), StringTable.LookupString1929()],
            AppleUniformTypeIdentifiers = [StringTable.LookupString1930(), StringTable.LookupString1931()]
        };
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new()
        {
            Title = language == DisplayLanguage.English ? StringTable.LookupString1933() : StringTable.LookupString1932(),
            AllowMultiple = false,
            FileTypeFilter = [fileType, FilePickerFileTypes.All]
        });
        // With AllowMultiple false the list has at most one entry, and it is empty when the picker
        // is dismissed.
        IStorageFile? file = files.FirstOrDefault();
        if (file == null) return;
        string source;
        // Passing true to StreamReader lets a byte order mark in the file override the UTF-8
        // default.
        await using (Stream stream = await file.OpenReadAsync())
        {
            using (StreamReader reader = new(stream, Encoding.UTF8, true))
            {
                source = await reader.ReadToEndAsync();
            }
        }
        // TryGetLocalPath returns null when the file has no local path, and the plain file name is
        // used then.
        string displayName = file.TryGetLocalPath() ?? file.Name;
        // The name is saved before parsing, so it stays saved even if ParseAdif throws.
        TextFileStore.SaveText(displayName);
        DxSpots.BandInfo ioConfig = EntryRepository.ParseAdif(source);
        // Source and UpdatedUtc are set before SaveLog so the stored record carries them.
        ioConfig.Source = displayName;
        ioConfig.UpdatedUtc = DateTime.UtcNow;
        EntryRepository.SaveLog(ioConfig);
        IReadOnlyList<(string label, string value, string unit)> rows = BuildSummaryRows(ioConfig);
        await WriteRowsAsync(language == DisplayLanguage.English ? StringTable.LookupString1935() : StringTable.LookupString1934(), rows);
    }

    private async Task ShowAntennaPlannerAsync()
    {
        // The handler holds the window, the controls and the current AntennaSetup, so RedrawAsync,
        // OnFilterChanged and CloseWindow can reach them after this method returns.
        FilterHandler handler = new();
        handler.owner = this;
        handler.query = BuildCurrentInfo();
        handler.options = BuildSelectedSpot();
        // The initial setup uses the same strings as the preselected item of each combo box below
        // (index 0, 1, 3, 0 and 1), so the first Redraw agrees with what the boxes show.
        handler.filter = new AntennaSetup(StringTable.LookupString1782(), StringTable.LookupString1783(), StringTable.LookupString1784(), StringTable.LookupString1123(), language == DisplayLanguage.English ? StringTable.LookupString1786() : StringTable.LookupString1785());
        handler.window = CreateDialogWindow(language == DisplayLanguage.English ? StringTable.LookupString1937() : StringTable.LookupString1936(), 760, 560, null);
        Canvas content = new() { Background = Brush.Parse(StringTable.LookupString188()) };
        handler.window.Content = content;
        AddHeader(content, language == DisplayLanguage.English ? StringTable.LookupString1939() : StringTable.LookupString1938(), language == DisplayLanguage.English ? StringTable.LookupString1941() : StringTable.LookupString1940());
        AddLabel(content, language == DisplayLanguage.English ? StringTable.LookupString1943() : StringTable.LookupString1942(), 20, 70, 80, 20, StringTable.LookupString201(), 10, FontWeight.Bold);
        handler.firstFilterBox = AddComboBox(content, 20, 92, 122, [StringTable.LookupString1782(), StringTable.LookupString429(), StringTable.LookupString428(), StringTable.LookupString427(), StringTable.LookupString430(), StringTable.LookupString431(), StringTable.LookupString432()], 0);
        AddLabel(content, language == DisplayLanguage.English ? StringTable.LookupString1945() : StringTable.LookupString1944(), 190, 70, 80, 20, StringTable.LookupString201(), 10, FontWeight.Bold);
        handler.secondFilterBox = AddComboBox(content, 158, 92, 122, [StringTable.LookupString1946(), StringTable.LookupString1783(), StringTable.LookupString1947(), StringTable.LookupString1948(), StringTable.LookupString1949()], 1);
        AddLabel(content, language == DisplayLanguage.English ? StringTable.LookupString1951() : StringTable.LookupString1950(), 320, 70, 80, 20, StringTable.LookupString201(), 10, FontWeight.Bold);
        handler.thirdFilterBox = AddComboBox(content, 296, 92, 122, [StringTable.LookupString1952(), StringTable.LookupString1953(), StringTable.LookupString1954(), StringTable.LookupString1784(), StringTable.LookupString1955(), StringTable.LookupString1956()], 3);
        AddLabel(content, StringTable.LookupString1957(), 450, 70, 80, 20, StringTable.LookupString201(), 10, FontWeight.Bold);
        handler.fourthFilterBox = AddComboBox(content, 434, 92, 122, [StringTable.LookupString1123(), StringTable.LookupString471(), StringTable.LookupString472(), StringTable.LookupString470()], 0);
        AddLabel(content, language == DisplayLanguage.English ? StringTable.LookupString1959() : StringTable.LookupString1958(), 580, 70, 80, 20, StringTable.LookupString201(), 10, FontWeight.Bold);
        // The mode list is chosen by language, and index 1 selects the entry that the initial
        // setup's last argument uses in that language.
        handler.modeFilterBox = AddComboBox(content, 572, 92, 122, language == DisplayLanguage.English
            ? new[] { StringTable.LookupString433(), StringTable.LookupString1786(), StringTable.LookupString437(), StringTable.LookupString435() }
            : new[] { StringTable.LookupString434(), StringTable.LookupString1785(), StringTable.LookupString438(), StringTable.LookupString436() }, 1);
        // The drawing canvas is placed 20 pixels from the left and 150 from the top, below the
        // label row at 70 and the combo boxes at 92.
        handler.canvas = new() { Width = 720, Height = 240 };
        Canvas.SetLeft(handler.canvas, 20);
        Canvas.SetTop(handler.canvas, 150);
        content.Children.Add(handler.canvas);
        handler.outputBox = AddTextBox(content, StringTable.LookupString35(), 20, 372, 720, 90);
        AddActionButton(content, 610, 120, 90, language == DisplayLanguage.English ? StringTable.LookupString1961() : StringTable.LookupString1960(), handler.RedrawAsync);
        // All five boxes share one handler, and it is attached only after each box has its
        // preselected index, so creating the boxes does not trigger a redraw.
        foreach (ComboBox comboBox in new[] { handler.firstFilterBox, handler.secondFilterBox, handler.thirdFilterBox, handler.fourthFilterBox, handler.modeFilterBox })
        {
            comboBox.SelectionChanged += handler.OnFilterChanged;
        }
        // Draws the initial state once, because no selection change has fired yet.
        handler.Redraw();
        AddLabel(content, language == DisplayLanguage.English ? StringTable.LookupString1963() : StringTable.LookupString1962(), 20, 482, 560, 34, StringTable.LookupString201(), 11, FontWeight.Normal);
        AddActionButton(content, 660, 518, 80, StringTable.LookupString686(), handler.CloseWindow);
        // The task completes only when the dialog is closed.
        await handler.window.ShowDialog(this);
    }

    /// <summary>
    /// Shows the text from GetCaptionEight in a text box, with one button that closes the window
    /// through the handler.
    /// </summary>
    private async Task ShowNoticeDialogAsync()
    {
        CancelHandler handler = new();
        handler.window = CreateDialogWindow(language == DisplayLanguage.English ? StringTable.LookupString1965() : StringTable.LookupString1964(), 690, 500, null);
        Canvas content = new() { Background = Brush.Parse(StringTable.LookupString188()) };
        handler.window.Content = content;
        AddLabel(content, language == DisplayLanguage.English ? StringTable.LookupString1967() : StringTable.LookupString1966(), 20, 18, 640, 30, StringTable.LookupString1968(), 20, FontWeight.Bold);
        AddTextBox(content, GetCaptionEight(), 22, 62, 646, 376);
        AddActionButton(content, 572, 456, 96, StringTable.LookupString686(), handler.CancelWindow);
        await handler.window.ShowDialog(this);
    }

    /// <summary>
    /// The location is awaited before the window is created, so the dialog appears only once
    /// FetchLocationAsync completes.
    /// </summary>
    private async Task ShowReportDialogAsync()
    {
        CloseHandler handler = new();
        GeoLocation location = await FetchLocationAsync();
        // The score is computed once and reused for the color, the compass, the cards and the
        // range text, so all of them show the same value.
        int score = ComputeScore();
        string scoreColor = FormatScoreColor(score);
        handler.window = CreateDialogWindow(language == DisplayLanguage.English ? StringTable.LookupString1970() : StringTable.LookupString1969(), 590, 486, null);
        Canvas content = new() { Background = Brush.Parse(StringTable.LookupString188()) };
        handler.window.Content = content;
        AddLabel(content, StringTable.LookupString1971(), 18, 14, 300, 28, StringTable.LookupString1968(), 21, FontWeight.Bold);
        AddLabel(content, language == DisplayLanguage.English ? StringTable.LookupString1973() : StringTable.LookupString1972(), 20, 48, 540, 38, StringTable.LookupString119(), 12, FontWeight.Normal);
        DrawCompass(content, 20, 96, 250, score, location, language == DisplayLanguage.English);
        // Falls back to the same default string when the kIndexBlock or matchLabelTwo text is
        // null.
        DrawInfoCard(content, 292, 98, StringTable.LookupString1974(), kIndexBlock.Text ?? StringTable.LookupString123(), scoreColor);
        DrawInfoCard(content, 292, 154, StringTable.LookupString909(), matchLabelTwo.Text ?? StringTable.LookupString123(), scoreColor);
        // The card text is the score followed by a suffix string, for example 42 plus that suffix.
        DrawInfoCard(content, 292, 210, language == DisplayLanguage.English ? StringTable.LookupString1976() : StringTable.LookupString1975(), $"{score}{StringTable.LookupString225()}", scoreColor);
        DrawInfoCard(content, 292, 266, StringTable.LookupString1977(), GetKpLabel(score), scoreColor);
        DrawInfoCard(content, 292, 322, language == DisplayLanguage.English ? StringTable.LookupString1979() : StringTable.LookupString1978(), GetKpDetailText(score), scoreColor);
        AddTextBox(content, FormatRangeLabel(score), 20, 392, 540, 42);
        // This button opens the notice dialog while the report is still open.
        AddActionButton(content, 390, 448, 80, language == DisplayLanguage.English ? StringTable.LookupString1981() : StringTable.LookupString1980(), ShowNoticeDialogAsync);
        AddActionButton(content, 480, 448, 80, StringTable.LookupString686(), handler.CloseWindow);
        await handler.window.ShowDialog(this);
    }
}
