/*
 * Builds and refreshes the window's Avalonia controls, laying each one out at absolute coordinates
 * on a Canvas. Colors come from StringTable strings or hex literals and are turned into brushes
 * with Brush.Parse. The Add* helpers create a control, position it with Canvas.SetLeft/SetTop,
 * attach it to the given canvas and, for most of them, return it so callers can update it later.
 * Button clicks are wired through small holder objects that carry the caller's delegate. The
 * instance methods read the window's label fields and its current language to build status and
 * source text.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using App.Strings;
using DxSpots;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    /// <summary>
    /// With no condition, only the colors change: the parent chip, if it is a Border, gets the
    /// empty background and the text turns muted, while the text keeps whatever it already showed.
    /// With a condition, the chip color follows the band state and the text shows the band name in
    /// dark text.
    /// </summary>
    private static void UpdateAlertText(TextBlock text, BandCondition? condition)
    {
        if (condition is null)
        {
            if (text.Parent is Border emptyBorder)
            {
                emptyBorder.Background = Brush.Parse(StringTable.BandChipEmptyBackground());
            }

            text.Foreground = Brush.Parse(StringTable.MutedText());

            return;
        }

        // Any state other than Good or Fair falls to the poor background, including any state
        // added later.
        var background = condition.State switch
        {
            BandState.Good => StringTable.BandGoodBackground(),
            BandState.Fair => StringTable.AccentColor(),
            _ => StringTable.BandPoorBackground()
        };

        if (text.Parent is Border border)
        {
            border.Background = Brush.Parse(background);
        }

        text.Text = condition.Band;
        text.Foreground = Brush.Parse(StringTable.DarkText());
    }

    /// <summary>
    /// One brush parsed from the alert's color tints both hour labels three and four. Label three's
    /// text is not set here, only its color.
    /// </summary>
    private void ShowWeather(WeatherAlert weather)
    {
        var color = Brush.Parse(weather.Color);
        hourLabelTwo.Text = weather.WeatherLine;
        // The line reads, in order: the level localized through TextDecorator for the current
        // language, a separator, the summary, the horizon prefix and value, a detail separator,
        // then the details.
        hourLabelFour.Text = $"{TextDecorator.ResolveValue(language, weather.Level)}{StringTable.ListSeparator()}{weather.Summary}{StringTable.StatusHorizonPrefix()}{weather.Horizon}{StringTable.StatusDetailSeparator()}{weather.Details}";
        hourLabelFour.Foreground = color;
        hourLabelThree.Foreground = color;
    }

    /// <summary>
    /// The stored theme scale is shrunk by 0.88 and then kept within 0.7 to 1.24. For example, 1.0
    /// gives 0.88, 0.5 gives 0.44 and is raised to 0.7, and 1.5 gives 1.32 and is cut to 1.24.
    /// </summary>
    private static double ComputeFontScale()
    {
        return Math.Clamp(ThemeStore.LoadThemeScale() * 0.88, 0.7, 1.24);
    }

    /// <summary>
    /// The labels are checked in this fixed order, from score to venue to day to hour. Take(5)
    /// comes after both filters, so up to five highlighted labels that have text are joined, and
    /// empty ones do not use up a slot.
    /// </summary>
    private string JoinVisibleLabels()
    {
        var parts = new[]
            {
                scoreLabelOne, scoreLabelTwo, scoreLabelThree, scoreLabelFour,
                venueLabelOne, venueLabelTwo, venueLabelThree,
                dayLabelOne, dayLabelTwo, dayLabelThree, dayLabelFour,
                hourLabelOne
            }
            .Where(DelegateCache.Instance.IsHighlighted)
            .Select(DelegateCache.Instance.GetTextOrDefault)
            .Where(DelegateCache.Instance.HasText)
            .Take(5)
            .ToArray();

        if (parts.Length != 0)
        {
            return string.Join(StringTable.ListSeparator(), parts);
        }

        // When no label qualifies, the not-available text is shown instead of an empty string.
        return StringTable.NotAvailable();
    }

    /// <summary>
    /// A null brush or any non-solid brush, such as a gradient, has no single color and yields the
    /// empty string. A solid brush yields its color's string form in upper case, using invariant
    /// casing rules.
    /// </summary>
    private static string BrushToHex(IBrush brush)
    {
        if (brush is not ISolidColorBrush solid)
        {
            return StringTable.Empty();
        }

        return solid.Color.ToString().ToUpperInvariant();
    }

    /// <summary>
    /// The card is 54 high and holds its own Canvas, so the two labels are placed relative to the
    /// card and not the outer canvas. The title sits at y 7 and the value at y 25, each inset 10 on
    /// both sides, hence width - 20.
    /// </summary>
    private static void AddInfoCard(Canvas canvas, double left, double top, double width, string title, string value)
    {
        var card = new Border
        {
            Width = width,
            Height = 54,
            Background = Brush.Parse(StringTable.CardBackground())
        };
        var content = new Canvas();
        card.Child = content;
        Canvas.SetLeft(card, left);
        Canvas.SetTop(card, top);
        canvas.Children.Add(card);

        AddLabel(content, title, 10, 7, width - 20, 16, StringTable.AccentColor(), 9, FontWeight.Bold);
        AddLabel(content, value, 10, 25, width - 20, 20, StringTable.LightText(), 12, FontWeight.Normal);
    }

    /// <summary>
    /// The colors default to fixed hex values unless the caller passes its own. The button is 26
    /// high, while the command buttons below are 28 high and take their colors from StringTable.
    /// </summary>
    private static Button AddActionButton(Canvas canvas, double left, double top, double width, string text, Func<Task> onClick,
        string background = "#0C372C", string foreground = "#DFFFF0", string border = "#3AAA86")
    {
        var handler = new ActionHandler { Callback = onClick };
        var button = new Button
        {
            Content = text,
            Width = width,
            Height = 26,
            Background = Brush.Parse(background),
            Foreground = Brush.Parse(foreground),
            BorderBrush = Brush.Parse(border),
            BorderThickness = new Thickness(1),
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Padding = new Thickness(2, 0)
        };
        Canvas.SetLeft(button, left);
        Canvas.SetTop(button, top);
        button.Click += handler.OnClick;
        canvas.Children.Add(button);
        return button;
    }

    /// <summary>
    /// A GeneratedAtUtc of DateTimeOffset.MinValue means no time is known, so the generated part is
    /// left empty. Otherwise it is the prefix, the UTC time formatted with the invariant culture,
    /// and the suffix. Any non-default language selects the localized source suffix.
    /// </summary>
    private string DescribeSnapshot(ContestData snapshot)
    {
        var generated = snapshot.GeneratedAtUtc == DateTimeOffset.MinValue
            ? StringTable.Empty()
            : StringTable.GeneratedAtPrefix()
              + snapshot.GeneratedAtUtc.UtcDateTime.ToString(StringTable.TimestampFormat(), CultureInfo.InvariantCulture)
              + StringTable.GeneratedAtSuffix();

        if (language != default)
        {
            return snapshot.Source + generated + StringTable.LocalizedSourceSuffix();
        }

        return snapshot.Source + generated + StringTable.SourceSuffix();
    }

    /// <summary>
    /// Uses the same MinValue marker for "no time". It returns the not-available text rather than
    /// an empty string, and formats in UTC with the invariant culture so the output does not depend
    /// on the machine's locale.
    /// </summary>
    private static string FormatTimestamp(DateTimeOffset timestamp)
    {
        if (timestamp != DateTimeOffset.MinValue)
        {
            return timestamp.UtcDateTime.ToString(StringTable.TimestampFormat(), CultureInfo.InvariantCulture);
        }

        return StringTable.NotAvailable();
    }

    /// <summary>
    /// The color comes first here so that any number of cells can follow as params, while BandCard
    /// takes the cells first.
    /// </summary>
    private static BandCard CreateRow(string color, params string[] cells)
    {
        return new BandCard(cells, color);
    }

    /// <summary>
    /// The title and subtitle use fixed offsets and widths, so the header expects a canvas at least
    /// about 710 wide.
    /// </summary>
    private static void AddHeader(Canvas canvas, string title, string subtitle)
    {
        AddLabel(canvas, title, 18, 14, 520, 28, StringTable.AccentColor(), 21, FontWeight.Bold);
        AddLabel(canvas, subtitle, 20, 46, 690, 34, StringTable.SubtitleColor(), 12, FontWeight.Normal);
    }

    /// <summary>
    /// Text wraps inside a fixed width and height box. Most of the other helpers build their labels
    /// through this method.
    /// </summary>
    private static TextBlock AddLabel(Canvas canvas, string text, double left, double top, double width, double height,
        string color, double fontSize, FontWeight weight)
    {
        var label = new TextBlock
        {
            Text = text,
            Width = width,
            Height = height,
            Foreground = Brush.Parse(color),
            FontSize = fontSize,
            FontWeight = weight,
            TextWrapping = TextWrapping.Wrap
        };
        Canvas.SetLeft(label, left);
        Canvas.SetTop(label, top);
        canvas.Children.Add(label);

        return label;
    }

    private static Button AddCommandButton(Canvas canvas, double left, double top, double width, string text, Func<Task> onClick)
    {
        var handler = new ActionClickHandler { action = onClick };
        var button = new Button
        {
            Content = text,
            Width = width,
            Height = 28,
            Background = Brush.Parse(StringTable.ButtonBackground()),
            Foreground = Brush.Parse(StringTable.LightText()),
            BorderBrush = Brush.Parse(StringTable.ButtonBorder()),
            BorderThickness = new Thickness(1),
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Padding = new Thickness(2, 0)
        };
        Canvas.SetLeft(button, left);
        Canvas.SetTop(button, top);
        button.Click += handler.OnClick;
        canvas.Children.Add(button);

        return button;
    }

    /// <summary>
    /// A read-only, multi-line monospace box. AcceptsReturn lets text containing line breaks
    /// display over several lines.
    /// </summary>
    private static TextBox AddTextBox(Canvas canvas, string text, double left, double top, double width, double height)
    {
        var textBox = new TextBox
        {
            Text = text,
            Width = width,
            Height = height,
            AcceptsReturn = true,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            Background = Brush.Parse(StringTable.InputBackground()),
            Foreground = Brush.Parse(StringTable.InputForeground()),
            BorderBrush = Brush.Parse(StringTable.InputBorder()),
            FontFamily = new FontFamily(StringTable.MonospaceFont()),
            FontSize = 10
        };
        Canvas.SetLeft(textBox, left);
        Canvas.SetTop(textBox, top);
        canvas.Children.Add(textBox);

        return textBox;
    }

    /// <summary>
    /// The table is as wide as the sum of its column widths. For columns 80 and 120 that gives 200,
    /// and the second column's text starts at x 86 with width 108. The header is 28 high and rows
    /// start directly below it. Only the first maxRows rows are drawn.
    /// </summary>
    private static void AddTable(Canvas canvas, double left, double top, IReadOnlyList<AxisLabel> columns,
        IReadOnlyList<BandCard> rows, double rowHeight, int maxRows)
    {
        var tableWidth = columns.Sum(DelegateCache.Instance.GetWidth);
        var header = new Border
        {
            Width = tableWidth,
            Height = 28,
            Background = Brush.Parse(StringTable.TableHeaderBackground()),
            BorderBrush = Brush.Parse(StringTable.InputBorder()),
            BorderThickness = new Thickness(1)
        };
        Canvas.SetLeft(header, left);
        Canvas.SetTop(header, top);
        var headerCanvas = new Canvas();
        header.Child = headerCanvas;
        canvas.Children.Add(header);

        double x = 0;
        foreach (var column in columns)
        {
            AddLabel(headerCanvas, column.Title, x + 6, 6, column.Width - 12, 16, StringTable.TableHeaderText(), 9, FontWeight.Bold);
            x += column.Width;
        }

        var rowTop = top + 28;
        foreach (var row in rows.Take(maxRows))
        {
            var rowBorder = new Border
            {
                Width = tableWidth,
                Height = rowHeight,
                Background = Brush.Parse(StringTable.InputBackground()),
                BorderBrush = Brush.Parse(StringTable.TableRowBorder()),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            Canvas.SetLeft(rowBorder, left);
            Canvas.SetTop(rowBorder, rowTop);
            var rowCanvas = new Canvas();
            rowBorder.Child = rowCanvas;
            canvas.Children.Add(rowBorder);

            x = 0;
            for (var i = 0; i < columns.Count; i++)
            {
                // A row with fewer cells than columns shows empty text in the missing columns, and
                // cells beyond the column count are ignored.
                var cell = i < row.Cells.Count ? row.Cells[i] : StringTable.Empty();
                // Column 0 uses the primary text color at size 10. The other columns use the row's
                // color at 9.5. Columns 0 and 1 are bold.
                AddLabel(rowCanvas, cell, x + 6, 6, columns[i].Width - 12, rowHeight - 8,
                    i == 0 ? StringTable.PrimaryText() : row.Color,
                    i == 0 ? 10 : 9.5,
                    i <= 1 ? FontWeight.Bold : FontWeight.Normal);
                x += columns[i].Width;
            }

            // Rows stack with no gap. With rowHeight 24, the third row starts at top + 28 + 48.
            rowTop += rowHeight;
        }
    }

    /// <summary>
    /// The caption takes 120 width. The color swatches start at left + 132 and are spaced 42 apart,
    /// which is 32 wide plus a gap of 10, so swatch 2 sits at left + 216. Every swatch's handler
    /// shares the one CallbackHolder and carries its own color string, which must be parseable by
    /// Brush.Parse.
    /// </summary>
    private static void AddSelector(Canvas canvas, double left, double top, string label, IReadOnlyList<string> colors,
        Action<string> onSelected)
    {
        var holder = new CallbackHolder { callback = onSelected };
        AddLabel(canvas, label, left, top + 4, 120, 22, StringTable.PrimaryText(), 11, FontWeight.Bold);
        for (var i = 0; i < colors.Count; i++)
        {
            var option = new OptionHandler { holder = holder, text = colors[i] };
            var button = new Button
            {
                Width = 32,
                Height = 30,
                Content = StringTable.Empty(),
                Background = Brush.Parse(option.text),
                BorderBrush = Brush.Parse(StringTable.LightText()),
                BorderThickness = new Thickness(1)
            };
            Canvas.SetLeft(button, left + 132 + i * 42);
            Canvas.SetTop(button, top);
            button.Click += option.OnClick;
            canvas.Children.Add(button);
        }
    }

    private static ComboBox AddComboBox(Canvas canvas, double left, double top, double width, IReadOnlyList<string> items,
        int selectedIndex)
    {
        var comboBox = new ComboBox
        {
            ItemsSource = items,
            SelectedIndex = Math.Clamp(selectedIndex, 0, Math.Max(0, items.Count - 1)),
            Width = width,
            Height = 30,
            Background = Brush.Parse(StringTable.InputBackground()),
            Foreground = Brush.Parse(StringTable.InputForeground()),
            FontSize = 10
        };
        Canvas.SetLeft(comboBox, left);
        Canvas.SetTop(comboBox, top);
        canvas.Children.Add(comboBox);

        return comboBox;
    }

    private static CheckBox AddCheckBox(Canvas canvas, double left, double top, string text, bool isChecked)
    {
        var checkBox = new CheckBox
        {
            Content = text,
            IsChecked = isChecked,
            Width = 74,
            Height = 24,
            Foreground = Brush.Parse(StringTable.PrimaryText()),
            Background = Brush.Parse(StringTable.CheckBoxBackground()),
            FontSize = 10
        };
        Canvas.SetLeft(checkBox, left);
        Canvas.SetTop(checkBox, top);
        canvas.Children.Add(checkBox);

        return checkBox;
    }

    /// <summary>
    /// A rounded chip 24 high whose TextBlock fills the chip and centers bold dark text. Unlike the
    /// other helpers, it returns nothing.
    /// </summary>
    private static void AddText(Canvas canvas, double left, double top, double width, string text, string background)
    {
        var chip = new Border
        {
            Width = width,
            Height = 24,
            Background = Brush.Parse(background),
            CornerRadius = new CornerRadius(6)
        };
        Canvas.SetLeft(chip, left);
        Canvas.SetTop(chip, top);
        chip.Child = new TextBlock
        {
            Text = text,
            Width = width,
            Height = 24,
            Foreground = Brush.Parse(StringTable.DarkText()),
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        canvas.Children.Add(chip);
    }

    /// <summary>
    /// The tuple's first item is the band name, formatted for the label, and the second is a score.
    /// The score picks the background through PickLevelText and picks the border: 75 and above uses
    /// the accent color, 50 to 74 the fair border, and below 50 the poor border. A score of 60 gets
    /// the fair border. The third and fourth items are not read here.
    /// </summary>
    private static Button AddBandButton(Canvas canvas, double left, double top, (string, int, string, string) band, Action onClick)
    {
        var holder = new ActionHolder { action = onClick };
        var button = new Button
        {
            Content = FormatBandLabel(band.Item1),
            Width = 54,
            Height = 28,
            Background = Brush.Parse(PickLevelText(band.Item2)),
            Foreground = Brush.Parse(StringTable.LightText()),
            BorderBrush = Brush.Parse(band.Item2 >= 75
                ? StringTable.AccentColor()
                : band.Item2 >= 50 ? StringTable.BandFairBorder() : StringTable.BandPoorBorder()),
            BorderThickness = new Thickness(1),
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Padding = new Thickness(2, 0)
        };
        Canvas.SetLeft(button, left);
        Canvas.SetTop(button, top);
        button.Click += holder.OnClick;
        canvas.Children.Add(button);

        return button;
    }
}
