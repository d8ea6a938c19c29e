/*
 * Builds the main window's localized text, its canvas cards and an image export of captured
 * windows. Each text method picks one of two StringTable variants depending on whether `language`
 * is zero. Most of them read the current Text of label controls and fall back to the
 * StringTable.LookupString123() placeholder when a Text is null, so they reflect whatever the
 * window is showing. BuildCurrentInfo and BuildSelectedSpot take ConditionsCache values first and
 * only rebuild records from those labels when the cache returns null. CaptureImageExport gathers
 * bitmaps, composes them into one image, and disposes every bitmap in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using App.Strings;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using DxSpots;

namespace PRIDARIO.DXWidget.Mac
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each field falls back in order: first the value on `item`, then the matching label's
        /// text, then the placeholder. For example, with a null item and a null FrequencyText.Text,
        /// the MUF slot shows the placeholder.
        /// </summary>
        private string FormatClipboardText(SolarData? item = null, WeatherAlert? location = null)
        {
            if (language != 0)
            {
                // When `location` is given, this is its resolved Level, separator 150, then
                // Horizon. Otherwise it is the first line of hourLabelFour, or the placeholder if
                // that Text is null. Both branches build it the same way; only the surrounding
                // strings (614/616 here, 617/618 below) differ.
                var germanLocation = location is not null
                    ? TextDecorator.ResolveValue(language, location.Level) + StringTable.LookupString150() + location.Horizon
                    : hourLabelFour.Text?.Split('\n').FirstOrDefault() ?? StringTable.LookupString123();
                return $"{StringTable.LookupString614()}{item?.Muf ?? FrequencyText.Text ?? StringTable.LookupString123()}{StringTable.LookupString615()}{item?.HfSummary ?? matchLabelEight.Text ?? StringTable.LookupString123()}{StringTable.LookupString608()}{item?.Sfi ?? dateText.Text ?? StringTable.LookupString123()}{StringTable.LookupString609()}{item?.K ?? kIndexBlock.Text ?? StringTable.LookupString123()}{StringTable.LookupString616()}{germanLocation}{StringTable.LookupString168()}";
            }

            var englishLocation = location is not null
                ? TextDecorator.ResolveValue(language, location.Level) + StringTable.LookupString150() + location.Horizon
                : hourLabelFour.Text?.Split('\n').FirstOrDefault() ?? StringTable.LookupString123();
            return $"{StringTable.LookupString617()}{item?.Muf ?? FrequencyText.Text ?? StringTable.LookupString123()}{StringTable.LookupString615()}{item?.HfSummary ?? matchLabelEight.Text ?? StringTable.LookupString123()}{StringTable.LookupString608()}{item?.Sfi ?? dateText.Text ?? StringTable.LookupString123()}{StringTable.LookupString609()}{item?.K ?? kIndexBlock.Text ?? StringTable.LookupString123()}{StringTable.LookupString618()}{englishLocation}{StringTable.LookupString168()}";
        }

        private string FormatStatusLine()
        {
            // JoinVisibleLabels runs twice per call here, once directly and once inside
            // GetCallsignPrefix.
            if (language != 0)
                return $"{StringTable.LookupString619()}{GetCallsignPrefix()}{StringTable.LookupString620()}{JoinVisibleLabels()}{StringTable.LookupString621()}{FrequencyText.Text ?? StringTable.LookupString123()}{StringTable.LookupString622()}{matchLabelEight.Text ?? StringTable.LookupString123()}{StringTable.LookupString623()}{kIndexBlock.Text ?? StringTable.LookupString123()}{StringTable.LookupString624()}{matchLabelSix.Text ?? StringTable.LookupString123()}{StringTable.LookupString625()}";
            return $"{StringTable.LookupString626()}{GetCallsignPrefix()}{StringTable.LookupString627()}{JoinVisibleLabels()}{StringTable.LookupString621()}{FrequencyText.Text ?? StringTable.LookupString123()}{StringTable.LookupString622()}{matchLabelEight.Text ?? StringTable.LookupString123()}{StringTable.LookupString623()}{kIndexBlock.Text ?? StringTable.LookupString123()}{StringTable.LookupString624()}{matchLabelSix.Text ?? StringTable.LookupString123()}{StringTable.LookupString628()}";
        }

        private string GetModeLabel()
        {
            return language != 0 ? StringTable.LookupString629() : StringTable.LookupString630();
        }

        private string BuildConditionsSummaryText(SolarData item, WeatherAlert location)
        {
            // GetSummaryRows is evaluated for the current UTC time, and at most four rows are
            // kept. For example, six rows give the first four joined with separator 150, and zero
            // rows give the placeholder.
            var rows = GetSummaryRows(item, location, DateTime.UtcNow).Take(4).ToArray();
            var top = rows.Length == 0 ? StringTable.LookupString123() : string.Join(StringTable.LookupString150(), rows.Select(DelegateCache.Instance.FormatScore));
            // The log is loaded again on every call and is used only for the QsoSummary part of
            // the text.
            var info = EntryRepository.LoadLog();
            // Unlike FormatClipboardText, a null location gives the placeholder here rather than
            // falling back to the hourLabelFour text.
            var locationText = location is null ? StringTable.LookupString123() : TextDecorator.ResolveValue(language, location.Level) + StringTable.LookupString150() + location.Horizon;
            if (language != 0)
                return $"{StringTable.LookupString631()}{top}{StringTable.LookupString632()}{QsoSummary(info)}{StringTable.LookupString633()}{locationText}{StringTable.LookupString634()}";
            return $"{StringTable.LookupString635()}{top}{StringTable.LookupString632()}{QsoSummary(info)}{StringTable.LookupString636()}{locationText}{StringTable.LookupString637()}";
        }

        /// <summary>
        /// A null SelectedItem is replaced by StringTable entry 44 or 56; a non-null item is
        /// inserted through string interpolation.
        /// </summary>
        private string FormatSelectionSummary()
        {
            if (language != 0)
                return $"{StringTable.LookupString638()}{primaryChoiceBox.SelectedItem ?? StringTable.LookupString44()}{StringTable.LookupString150()}{secondaryChoiceBox.SelectedItem ?? StringTable.LookupString56()}{StringTable.LookupString639()}";
            return $"{StringTable.LookupString640()}{primaryChoiceBox.SelectedItem ?? StringTable.LookupString44()}{StringTable.LookupString150()}{secondaryChoiceBox.SelectedItem ?? StringTable.LookupString56()}{StringTable.LookupString641()}";
        }

        private string GetHeaderTitle()
        {
            return language != 0 ? StringTable.LookupString642() : StringTable.LookupString643();
        }

        private string GetFooterTitle()
        {
            return language != 0 ? StringTable.LookupString644() : StringTable.LookupString645();
        }

        /// <summary>
        /// Three bands, with the checks nested by threshold. A score of 70 or more uses 651/652; a
        /// score from 40 to 69 uses 649/650; a score below 40 also adds matchLabelTwo. For example,
        /// 69 lands in the middle band, 70 in the top band and 39 in the lowest.
        /// </summary>
        private string FormatRangeLabel(int score)
        {
            if (score < 70)
            {
                if (score < 40)
                {
                    if (language != 0)
                        return $"{StringTable.LookupString646()}{kIndexBlock.Text ?? StringTable.LookupString123()}{StringTable.LookupString647()}{matchLabelTwo.Text ?? StringTable.LookupString123()}{StringTable.LookupString168()}";
                    return $"{StringTable.LookupString648()}{kIndexBlock.Text ?? StringTable.LookupString123()}{StringTable.LookupString647()}{matchLabelTwo.Text ?? StringTable.LookupString123()}{StringTable.LookupString168()}";
                }
                if (language != 0)
                    return StringTable.LookupString649() + (kIndexBlock.Text ?? StringTable.LookupString123()) + StringTable.LookupString168();
                return StringTable.LookupString650() + (kIndexBlock.Text ?? StringTable.LookupString123()) + StringTable.LookupString168();
            }
            if (language != 0)
                return StringTable.LookupString651() + (kIndexBlock.Text ?? StringTable.LookupString123()) + StringTable.LookupString168();
            return StringTable.LookupString652() + (kIndexBlock.Text ?? StringTable.LookupString123()) + StringTable.LookupString168();
        }

        private string GetHintText()
        {
            return language != 0 ? StringTable.LookupString653() : StringTable.LookupString654();
        }

        private string GetStatusHint()
        {
            return language != 0 ? StringTable.LookupString655() : StringTable.LookupString656();
        }

        /// <summary>
        /// The result always ends with QsoSummary of the supplied BandInfo, whether or not any
        /// spots exist.
        /// </summary>
        private string DescribeNearestSpot(IReadOnlyList<Spot> spots, DxSpots.BandInfo info)
        {
            var state = new RowBuildState { Owner = this, Context = info };
            if (spots.Count == 0)
            {
                if (language != 0)
                    return StringTable.LookupString657() + QsoSummary(state.Context);
                return StringTable.LookupString658() + QsoSummary(state.Context);
            }

            // Each spot is paired with extra data by RowBuildState, then ranked by region and then
            // by score, both descending. LINQ ordering is stable, so when both keys tie, the
            // earlier spot in the list wins. Item1 is the Spot, and Item2 goes through
            // LocalizeStatus.
            var best = spots
                .Select(state.PairWithText)
                .OrderByDescending(DelegateCache.Instance.GetItemRegion)
                .ThenByDescending(DelegateCache.Instance.GetItemScore)
                .First();
            if (language != 0)
                return $"{StringTable.LookupString659()}{best.Item1.Callsign}{StringTable.LookupString150()}{best.Item1.Entity}{StringTable.LookupString421()}{best.Item1.Band}{StringTable.LookupString150()}{best.Item1.Mode}{StringTable.LookupString421()}{LocalizeStatus(best.Item2)}{StringTable.LookupString660()}{QsoSummary(state.Context)}";
            return $"{StringTable.LookupString661()}{best.Item1.Callsign}{StringTable.LookupString150()}{best.Item1.Entity}{StringTable.LookupString421()}{best.Item1.Band}{StringTable.LookupString150()}{best.Item1.Mode}{StringTable.LookupString421()}{LocalizeStatus(best.Item2)}{StringTable.LookupString660()}{QsoSummary(state.Context)}";
        }

        private string GetCaptionOne()
        {
            return language != 0 ? StringTable.LookupString662() : StringTable.LookupString663();
        }

        private string GetCaptionTwo()
        {
            return language != 0 ? StringTable.LookupString664() : StringTable.LookupString665();
        }

        private string GetCaptionThree()
        {
            return language != 0 ? StringTable.LookupString666() : StringTable.LookupString667();
        }

        private string GetCaptionFour()
        {
            return language != 0 ? StringTable.LookupString668() : StringTable.LookupString669();
        }

        private string GetCaptionFive()
        {
            return language != 0 ? StringTable.LookupString670() : StringTable.LookupString671();
        }

        private string GetCaptionSix()
        {
            return language != 0 ? StringTable.LookupString672() : StringTable.LookupString673();
        }

        private string GetCaptionSeven()
        {
            return language != 0 ? StringTable.LookupString674() : StringTable.LookupString675();
        }

        private string GetCaptionEight()
        {
            return language != 0 ? StringTable.LookupString676() : StringTable.LookupString677();
        }

        private string GetCaptionNine()
        {
            return language != 0 ? StringTable.LookupString678() : StringTable.LookupString679();
        }

        private string GetCaptionTen()
        {
            return language != 0 ? StringTable.LookupString680() : StringTable.LookupString681();
        }

        private Task WriteRowsAsync(string title, IReadOnlyList<(string, string, string)> rows)
        {
            // Forwards directly to ShowRowsDialogAsync; the returned task is the dialog's own.
            return ShowRowsDialogAsync(title, rows);
        }

        /// <summary>
        /// Draws a fixed 32-unit-high strip at (x, y) on `canvas`, with three single-line columns
        /// at offsets 8, 124 and 252. The note column takes whatever width is left: for a width of
        /// 400 it gets 400 - 262 = 138.
        /// </summary>
        private static void DrawSummaryCard(Canvas canvas, double x, double y, double width, string title, string value, string note)
        {
            var panel = new Border { Width = width, Height = 32, Background = Brush.Parse(StringTable.LookupString682()) };
            Canvas.SetLeft(panel, x);
            Canvas.SetTop(panel, y);
            var content = new Canvas();
            panel.Child = content;
            canvas.Children.Add(panel);

            AddLabel(content, title, 8, 6, 110, 18, StringTable.LookupString117(), 11, FontWeight.Bold);
            AddLabel(content, value, 124, 6, 120, 18, StringTable.LookupString140(), 11, FontWeight.Bold);
            AddLabel(content, note, 252, 6, width - 262, 18, StringTable.LookupString119(), 10, FontWeight.Normal);
        }

        /// <summary>
        /// The `color` string is used for both the border and the value text. The title sits at y 4
        /// in an 8-point font, and the value sits below it at y 17.
        /// </summary>
        private static void DrawHeaderBox(Canvas canvas, double x, double y, double width, string title, string value, string color)
        {
            var panel = new Border
            {
                Width = width,
                Height = 36,
                Background = Brush.Parse(StringTable.LookupString682()),
                BorderBrush = Brush.Parse(color),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8)
            };
            Canvas.SetLeft(panel, x);
            Canvas.SetTop(panel, y);
            var content = new Canvas();
            panel.Child = content;
            canvas.Children.Add(panel);
            AddLabel(content, title, 10, 4, width - 20, 12, StringTable.LookupString119(), 8, FontWeight.Bold);
            AddLabel(content, value, 10, 17, width - 20, 16, color, 10, FontWeight.Bold);
        }

        /// <summary>
        /// The accent bar is inset 10 units top and bottom, so its height is height - 20. The body
        /// label starts at y 38 with height - 48. For example, a height of 120 gives a 100-unit bar
        /// and a 72-unit body.
        /// </summary>
        private static void DrawDetailCard(Canvas canvas, double x, double y, double width, double height, string title, string body, string color)
        {
            var panel = new Border
            {
                Width = width,
                Height = height,
                Background = Brush.Parse(StringTable.LookupString682()),
                BorderBrush = Brush.Parse(StringTable.LookupString183()),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8)
            };
            Canvas.SetLeft(panel, x);
            Canvas.SetTop(panel, y);
            var content = new Canvas();
            panel.Child = content;
            canvas.Children.Add(panel);

            var accent = new Border
            {
                Width = 5,
                Height = height - 20,
                Background = Brush.Parse(color),
                CornerRadius = new CornerRadius(4)
            };
            Canvas.SetLeft(accent, 12);
            Canvas.SetTop(accent, 10);
            content.Children.Add(accent);

            AddLabel(content, title, 28, 12, width - 44, 22, color, 13, FontWeight.Bold);
            AddLabel(content, body, 28, 38, width - 44, height - 48, StringTable.LookupString117(), 10.5, FontWeight.Normal);
        }

        private SolarData? BuildCurrentInfo()
        {
            // A cached SolarData is returned as is; none of the labels are read in that case.
            var cached = ConditionsCache.LoadSolarConditions();
            if (cached is not null) return cached;

            // One condition entry is produced per block from CollectLabelledBlocks, in the same
            // order; null is returned if the array comes out empty.
            var conditions = CollectLabelledBlocks().Select(DelegateCache.Instance.GetScoreCount).ToArray();
            if (conditions.Length == 0) return null;

            // The arguments are positional, so their order must match the SolarData constructor.
            // The color comes from matchLabelEight's foreground with the ordinal replacement of
            // 683 by 226 applied. The timestamp uses local time formatted with pattern 379 in the
            // invariant culture.
            return new SolarData(
                dateText.Text ?? StringTable.LookupString123(),
                countdownText.Text ?? StringTable.LookupString123(),
                matchLabelTwo.Text ?? StringTable.LookupString123(),
                kIndexBlock.Text ?? StringTable.LookupString123(),
                matchLabelSix.Text ?? StringTable.LookupString123(),
                matchLabelEight.Text ?? StringTable.LookupString123(),
                BrushToHex(matchLabelEight.Foreground).Replace(StringTable.LookupString683(), StringTable.LookupString226(), StringComparison.Ordinal),
                timeZoneText.Text ?? StringTable.LookupString123(),
                matchLabelOne.Text ?? StringTable.LookupString123(),
                matchLabelThree.Text ?? StringTable.LookupString123(),
                matchLabelFive.Text ?? StringTable.LookupString123(),
                matchLabelSeven.Text ?? StringTable.LookupString123(),
                StringTable.LookupString684(),
                DateTime.Now.ToString(StringTable.LookupString379(), CultureInfo.InvariantCulture),
                FrequencyText.Text ?? StringTable.LookupString123(),
                conditions);
        }

        private WeatherAlert BuildSelectedSpot()
        {
            // A cached WeatherAlert takes precedence over rebuilding one from hourLabelFour.
            var cached = ConditionsCache.LoadWeatherSummary();
            if (cached is not null) return cached;

            // The color is taken from the label's foreground with the same ordinal replacement
            // used in BuildCurrentInfo; a blank result is replaced by 140 below.
            var color = BrushToHex(hourLabelFour.Foreground).Replace(StringTable.LookupString683(), StringTable.LookupString226(), StringComparison.Ordinal);
            var text = hourLabelFour.Text ?? StringTable.LookupString35();
            // The checks are case-insensitive and the first match wins. Text containing 524 maps
            // to 524; otherwise text containing 525 or 685 maps to 525; anything else maps to 686.
            var state = text.Contains(StringTable.LookupString524(), StringComparison.OrdinalIgnoreCase)
                ? StringTable.LookupString524()
                : text.Contains(StringTable.LookupString525(), StringComparison.OrdinalIgnoreCase) || text.Contains(StringTable.LookupString685(), StringComparison.OrdinalIgnoreCase)
                    ? StringTable.LookupString525()
                    : StringTable.LookupString686();
            // Lines are split on '\n'. Text with no newline yields the placeholder for the second
            // line.
            var firstLine = text.Split('\n').FirstOrDefault() ?? StringTable.LookupString123();
            var secondLine = text.Split('\n').Skip(1).FirstOrDefault() ?? StringTable.LookupString123();
            return new WeatherAlert(state, string.IsNullOrWhiteSpace(color) ? StringTable.LookupString140() : color, firstLine, secondLine, StringTable.LookupString123(), hourLabelTwo.Text ?? StringTable.LookupString123(), StringTable.LookupString35());
        }

        private static string NormalizeSuffix(string value)
        {
            // Two pairs of aliases map to canonical values 50 and 49. Any other input is trimmed
            // and loses every trailing 'm' or 'M', so " 160M " becomes "160".
            var trimmed = value.Trim();
            if (trimmed == StringTable.LookupString687() || trimmed == StringTable.LookupString50())
                return StringTable.LookupString50();
            if (trimmed == StringTable.LookupString688() || trimmed == StringTable.LookupString49())
                return StringTable.LookupString49();
            return trimmed.TrimEnd('m', 'M');
        }

        private IReadOnlyList<(string, string, string)> GetTableRows(string suffix, bool applySuffix = false)
        {
            // The suffix and the applySuffix flag travel to the builder, which produces one row
            // per labelled block.
            var builder = new BandLabelBuilder { Owner = this, ApplySuffix = applySuffix, Suffix = suffix };
            return CollectLabelledBlocks().Select(builder.BuildBandLabels).ToArray();
        }

        private IReadOnlyList<(string, BandState)> CollectLabelledBlocks()
        {
            // This fixed list of twelve blocks sets the order of results for every caller,
            // including BuildCurrentInfo's condition array and GetTableRows.
            return new TextBlock[]
            {
                scoreLabelOne, scoreLabelTwo, scoreLabelThree, scoreLabelFour,
                venueLabelOne, venueLabelTwo, venueLabelThree,
                dayLabelOne, dayLabelTwo, dayLabelThree, dayLabelFour,
                hourLabelOne
            }.Select(DelegateCache.Instance.ParseBandTag).ToArray();
        }

        private string GetCallsignPrefix()
        {
            // A value equal to the placeholder means no visible labels, which selects the text
            // without a label list.
            var labels = JoinVisibleLabels();
            if (labels != StringTable.LookupString123())
                return language != 0 ? StringTable.LookupString689() + labels : StringTable.LookupString571() + labels;
            return language != 0 ? StringTable.LookupString690() : StringTable.LookupString691();
        }



        private static string GetVersionTitle()
        {
            // The version strings are the same for every language; only AppConfig.DisplayVersion
            // is inserted between fixed text.
            return StringTable.LookupString692() + AppConfig.DisplayVersion + StringTable.LookupString693();
        }

        private static string GetVersionFooter()
        {
            return StringTable.LookupString694() + AppConfig.DisplayVersion + StringTable.LookupString695();
        }





        private static TextBox CreateTextBox(string text, double width, double height)
        {
            // Colors and the 12-point font size are fixed; only the text and the size come from
            // the caller.
            return new TextBox { Text = text, Width = width, Height = height, Background = Brush.Parse(StringTable.LookupString181()), Foreground = Brush.Parse(StringTable.LookupString182()), FontSize = 12 };
        }

        private ImageExport CaptureImageExport(Window window, bool includeOwn, bool includeOthers)
        {
            // The list is declared outside the try block so that the finally block can dispose
            // every bitmap captured so far, including when a later capture or the composition
            // throws.
            var snapshots = new List<CapturedWindow>();
            try
            {
                // The window's own capture is taken from dragSurfaceBorder and named with 697 when
                // language is zero, otherwise 696.
                if (includeOwn)
                    snapshots.Add(CaptureVisual(language == 0 ? StringTable.LookupString697() : StringTable.LookupString696(), dragSurfaceBorder));

                if (includeOthers)
                    foreach (var other in ListOtherWindows(window))
                        snapshots.Add(CaptureWindowItem(other));

                // Asking for neither the own window nor other windows, or finding no other
                // windows, ends with this exception.
                if (snapshots.Count == 0)
                    throw new InvalidOperationException(StringTable.LookupString698());

                var bytes = ComposeGridImage(snapshots);
                // The composed image must be non-empty and at most 3 * 1024 * 1024 = 3,145,728
                // bytes.
                if (bytes.Length == 0 || bytes.Length > 3 * 1024 * 1024)
                    throw new InvalidOperationException(StringTable.LookupString699());

                // The export keeps only the composed bytes and the snapshot count, so the bitmaps
                // can be disposed after this point.
                return new ImageExport(StringTable.LookupString700(), bytes, snapshots.Count);
            }
            finally
            {
                foreach (var item in snapshots) item.Bitmap.Dispose();
            }
        }

        private CapturedWindow CaptureWindowItem(Window window)
        {
            // A blank or whitespace title is replaced by a localized default; any other title is
            // trimmed.
            var name = string.IsNullOrWhiteSpace(window.Title) ? (language == 0 ? StringTable.LookupString702() : StringTable.LookupString701()) : window.Title.Trim();
            // The window's Content is captured when it is a Visual; otherwise the whole window is
            // captured.
            var visual = window.Content as Visual ?? window;
            return CaptureVisual(name, visual);
        }
    }
}
