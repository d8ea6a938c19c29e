/*
 * Small nested helper classes of MainWindow hold the state that event handlers and LINQ delegates
 * need: the owner window, a dialog window, filter combo boxes, spot data or rule tables. Each
 * class is built with a parameterless constructor and then has its public fields assigned, and its
 * methods read those fields without null checks, so the fields must be set before any handler
 * fires. Many methods return Task.CompletedTask so that synchronous actions fit the Func<Task>
 * that ActionClickHandler awaits on a button click. Where text is localized, owner.language equal
 * to 0 selects the English string and any other value selects the Japanese one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using App.Strings;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DxSpots;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    private sealed partial class ContestState
    {
        internal void ShowDetails()
        {
            // SelectedIndex is -1 when nothing is selected, and it can also exceed Reports after
            // the list changes, so both bounds are checked before indexing.
            if (ReportList.SelectedIndex < 0 || ReportList.SelectedIndex >= Reports.Count)
            {
                return;
            }

            Contest contest = Reports[ReportList.SelectedIndex];
            // Builds a four-line summary of name, UTC start and end, mode with bands, and the
            // source, and writes it into FilterText.
            FilterText.Text = $"{contest.Name}{Environment.NewLine}UTC: {FormatTimestamp(contest.StartUtc)} -> {FormatTimestamp(contest.EndUtc)}{Environment.NewLine}Mode/Band: {contest.Mode} {contest.Bands}{Environment.NewLine}Source: {Source.Source}";
        }

        /// <summary>
        /// Adapter with the event-handler signature, so every selection change in the list
        /// refreshes the details text.
        /// </summary>
        internal void HandleSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            ShowDetails();
        }

        internal Task OpenRulesLink()
        {
            // An out-of-range selection opens nothing, but a completed task is still returned so
            // the awaiting click handler finishes normally.
            if (ReportList.SelectedIndex >= 0 && ReportList.SelectedIndex < Reports.Count)
            {
                OpenUrl(Reports[ReportList.SelectedIndex].RulesUrl);
            }

            return Task.CompletedTask;
        }

        internal Task OpenSourceLink()
        {
            OpenUrl(Source.SourceUrl);
            return Task.CompletedTask;
        }

        internal Task CloseWindow()
        {
            HostWindow.Close();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The window field must be assigned before CloseWindow runs; the Task return lets the method
    /// be passed as a Func&lt;Task&gt; to a button.
    /// </summary>
    private sealed class CloseHandler
    {
        public Window window;

        public CloseHandler()
        {
        }

        internal Task CloseWindow()
        {
            window.Close();
            return Task.CompletedTask;
        }
    }

    private sealed class CancelHandler
    {
        public Window window;

        public CancelHandler()
        {
        }

        internal Task CancelWindow()
        {
            window.Close();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The owner and window fields are set by whoever opens the dialog; both load methods route
    /// through the owner's message and detail dialogs.
    /// </summary>
    private sealed class TimeSlotsDialogContext
    {
        public MainWindow owner;
        public Window window;

        public TimeSlotsDialogContext()
        {
        }

        internal async Task LoadRowsAsync()
        {
            // The first argument is a short key and the second a longer caption; both are picked
            // as a pair from owner.language.
            await owner.ShowMessageAsync((owner.language == 0) ? "KIDS_DAY" : "KIIDO", (owner.language == 0) ? "Kids day source" : "子供の日ソース");
        }

        internal async Task LoadDetailsAsync()
        {
            // The third argument comes from owner.GetCaptionNine, while the key and title are
            // chosen here by language.
            await owner.ShowDetailDialogAsync((owner.language == 0) ? "HOLIDAYS_ONLY" : "KYUJITSU", (owner.language == 0) ? "Holiday-only setup" : "休日専用セットアップ", owner.GetCaptionNine());
        }

        internal Task CloseWindow()
        {
            window.Close();
            return Task.CompletedTask;
        }

    }

    private sealed class ReloadHandler
    {
        public MainWindow owner;
        public Window window;

        public ReloadHandler()
        {
        }

        internal async Task RefreshAsync()
        {
            await owner.ShowMessageAsync((owner.language == 0) ? "GOLDEN_WEEK" : "GW", (owner.language == 0) ? "Golden Week source" : "ゴールデンウィークソース");
        }

        internal async Task RefreshDetailsAsync()
        {
            // Same pattern as the time-slot context: key and title chosen by language, with the
            // caption text supplied by owner.GetCaptionTen.
            await owner.ShowDetailDialogAsync((owner.language == 0) ? "HOLIDAY_SEQUENCE" : "KYUJITSU_KIKAKU", (owner.language == 0) ? "Holiday sequence Golden Week" : "休日連続企画ゴールデンウィーク", owner.GetCaptionTen());
        }

        internal Task CloseWindow()
        {
            window.Close();
            return Task.CompletedTask;
        }
    }

    private sealed class DialogData
    {
        public MainWindow owner;
        public Window window;

        public DialogData()
        {
        }

        internal async Task LoadAsync()
        {
            await owner.ShowDetailDialogAsync((owner.language == 0) ? "SEASONAL" : "KISETSU", (owner.language == 0) ? "Seasonal enabled" : "季節企画を有効化", owner.GetCaptionThree());
        }

        internal Task CloseWindow()
        {
            window.Close();
            return Task.CompletedTask;
        }

    }

    private sealed class CloseOnlyHandler
    {
        public Window window;

        public CloseOnlyHandler()
        {
        }

        internal Task CloseWindow()
        {
            window.Close();
            return Task.CompletedTask;
        }
    }

    private sealed class ReportDialogData
    {
        public MainWindow owner;
        public Window window;

        public ReportDialogData()
        {
        }

        /// <summary>
        /// row.Source is used twice: StatusDescription of it picks the row's style, and
        /// owner.LocalizeStatus of it fills the seventh of the eight cells; HoursUntil does not
        /// appear among the cells.
        /// </summary>
        internal BandCard BuildRow((string DateUtc, string Time, string Name, string Callsign, string Band, string Mode, int HoursUntil, string Source, string RulesUrl) row)
        {
            return CreateRow(StatusDescription(row.Source), new string[8] { row.DateUtc, row.Time, row.Name, row.Callsign, row.Band, row.Mode, owner.LocalizeStatus(row.Source), row.RulesUrl });
        }

        internal async Task ExportAsync()
        {
            await owner.ImportSettingsAsync();
        }

        internal Task CloseWindow()
        {
            window.Close();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Redraw depends on every combo box plus owner, canvas and outputBox being assigned; query and
    /// options are passed through to owner.BuildRecommendations as they are.
    /// </summary>
    private sealed class FilterHandler
    {
        public AntennaSetup? filter;
        public ComboBox firstFilterBox;
        public ComboBox secondFilterBox;
        public ComboBox thirdFilterBox;
        public ComboBox fourthFilterBox;
        public ComboBox modeFilterBox;
        public MainWindow owner;
        public SolarData? query;
        public WeatherAlert options;
        public Canvas canvas;
        public TextBox outputBox;
        public Window window;
        public EventHandler<SelectionChangedEventArgs>? selectionHandler;

        public FilterHandler()
        {
        }

        internal void ReadFilters()
        {
            FilterHandler handler = this;
            // Each box falls back to a fixed default when it has no selection, so an unselected
            // first box yields "10m" in the new AntennaSetup.
            string text = firstFilterBox.SelectedItem?.ToString() ?? "10m";
            string text2 = secondFilterBox.SelectedItem?.ToString() ?? "CW";
            string text3 = thirdFilterBox.SelectedItem?.ToString() ?? "all";
            string text4 = fourthFilterBox.SelectedItem?.ToString() ?? "MULTI";
            // Only the last fallback is localized, so with no selection it gives "All Kanto" or
            // "全関東" depending on owner.language.
            string text5 = modeFilterBox.SelectedItem?.ToString() ?? (owner.language == 0 ? "All Kanto" : "全関東");
            handler.filter = new AntennaSetup(text, text2, text3, text4, text5);
        }

        internal void Redraw()
        {
            // ReadFilters must run first so the recommendations reflect the current selections
            // rather than the previous filter.
            ReadFilters();
            IReadOnlyList<AntennaRecommendation> recommendations = owner.BuildRecommendations(query, options, filter);
            // The canvas is emptied before AddTable so a redraw replaces the old table instead of
            // drawing over it.
            canvas.Children.Clear();
            // Eight column headers whose widths add up to 720; each recommendation becomes one row
            // through the cached BuildPredictionRow delegate.
            AddTable(canvas, 0.0, 0.0, new AxisLabel[8]
            {
                new AxisLabel(owner.language == 0 ? "Loc" : "場所", 74.0),
                new AxisLabel(owner.language == 0 ? "Qty" : "件数", 54.0),
                new AxisLabel("Avg", 56.0),
                new AxisLabel(owner.language == 0 ? "Best" : "Best", 82.0),
                new AxisLabel("P4", 54.0),
                new AxisLabel(owner.language == 0 ? "Morning" : "朝", 118.0),
                new AxisLabel("Style", 100.0),
                new AxisLabel(owner.language == 0 ? "Nearest event" : "Nearest event", 182.0)
            }, recommendations.Select(DelegateCache.Instance.BuildPredictionRow).ToArray(), 32.0, 6);
            // The text box shows the owner's description of the same recommendations and filter
            // drawn in the table, so the two stay in step.
            outputBox.Text = owner.DescribeRecommendation(recommendations, filter);
        }

        internal Task RedrawAsync()
        {
            Redraw();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Attached to the filter boxes' SelectionChanged events, so any change to a filter
        /// rebuilds the whole table and text.
        /// </summary>
        internal void OnFilterChanged(object? sender, SelectionChangedEventArgs e)
        {
            Redraw();
        }

        internal Task CloseWindow()
        {
            window.Close();
            return Task.CompletedTask;
        }
    }

    private sealed class ActionClickHandler
    {
        public Func<Task> action;

        /// <summary>
        /// async void is needed to match the event-handler signature; an exception thrown by action
        /// surfaces on the UI context instead of being returned to the caller.
        /// </summary>
        internal async void OnClick(object? sender, RoutedEventArgs e)
        {
            await action();
        }
    }

    private sealed class CallbackHolder
    {
        public Action<string> callback;

        public CallbackHolder()
        {
        }
    }

    /// <summary>
    /// Several OptionHandler instances can share one CallbackHolder, so each clicked option reports
    /// its own text through the same callback.
    /// </summary>
    private sealed class OptionHandler
    {
        public string text;
        public CallbackHolder holder;

        public OptionHandler()
        {
        }

        internal void OnClick(object? sender, RoutedEventArgs e)
        {
            holder.callback(text);
        }

    }

    private sealed class ActionHolder
    {
        public Action action;

        public ActionHolder()
        {
        }

        internal void OnClick(object? sender, RoutedEventArgs e)
        {
            action();
        }
    }

    private sealed class PanelLayout
    {
        public double originX;
        public double originY;
        public double scaleX;
        public double scaleY;
        public Func<(double x, double y), Point> projector;

        public PanelLayout()
        {
        }

        /// <summary>
        /// Forwards the stored origin and scale with the point's x and y to ProjectPoint, letting
        /// the method be used as a point-mapping delegate.
        /// </summary>
        internal Point Project((double x, double y) point)
        {
            return ProjectPoint(originX, originY, scaleX, scaleY, point.x, point.y);
        }
    }

    private sealed class DetailDialogCloser
    {
        public Window window;

        public DetailDialogCloser()
        {
        }

        internal Task CloseWindow()
        {
            window.Close();
            return Task.CompletedTask;
        }
    }

    private sealed class EntryMatcher
    {
        public Spot entry;

        public EntryMatcher()
        {
        }

        /// <summary>
        /// Lets IsSameSpot serve as a one-argument predicate for LINQ, comparing each spot with the
        /// captured entry.
        /// </summary>
        internal bool Matches(Spot spot)
        {
            return IsSameSpot(spot, entry);
        }
    }

    private sealed class WorkedLookup
    {
        public DxSpots.BandInfo worked;
        public string prefix;
        public Func<string, bool> predicate;

        public WorkedLookup()
        {
        }

        /// <summary>
        /// A missing key yields null instead of throwing, so callers test the result for null.
        /// </summary>
        internal FilterSet? TryFindWorked(string key)
        {
            FilterSet value;
            return worked.Worked.TryGetValue(key, out value) ? value : null;
        }

        internal bool HasCall(FilterSet candidate)
        {
            // The ??= stores the MatchesPrefix delegate on first use so later calls reuse it; a
            // predicate assigned beforehand is used as it stands.
            return candidate.Calls.Any(predicate ??= MatchesPrefix);
        }

        internal bool MatchesPrefix(string call)
        {
            // The call is upper-cased with the invariant culture and all slashes removed before an
            // ordinal prefix test, so "ja1abc/p" becomes "JA1ABCP" and matches prefix "JA1"; the
            // prefix itself must already be upper case.
            return call.ToUpperInvariant().Replace("/", "", StringComparison.Ordinal).StartsWith(prefix, StringComparison.Ordinal);
        }
    }

    private sealed class FilterState
    {
        public IReadOnlyCollection<string> bands;
        public IReadOnlyCollection<string> modes;
        public MainWindow owner;
        public string timeZone;
        public List<(string Name, BandState Kind)> slots;

        internal bool MatchesBand(Spot spot)
        {
            // An empty band set lets every spot through; otherwise trailing 'm' or 'M' characters
            // are trimmed before EnsureSuffix, so "20m" and "20M" both start from "20", and the
            // lookup ignores case.
            return bands.Count == 0 || bands.Contains(EnsureSuffix(spot.Band.TrimEnd(new char[2] { 'm', 'M' })), StringComparer.OrdinalIgnoreCase);
        }

        internal bool MatchesMode(Spot spot)
        {
            // An empty mode set lets every spot through; otherwise the spot's mode must be in the
            // set, ignoring case.
            return modes.Count == 0 || modes.Contains(spot.Mode, StringComparer.OrdinalIgnoreCase);
        }

        internal int GetScore(Spot spot)
        {
            return ScoreSpotForRegion(spot, timeZone);
        }

        /// <summary>
        /// Slots are reused cyclically through index modulo slots.Count, so slots must not be
        /// empty, or the modulo throws DivideByZeroException.
        /// </summary>
        internal BandCard BuildSlotRow((string Band, string Mode) group, int index)
        {
            (string name, BandState kind) = slots[index % slots.Count];
            // Priority cycles through T2, T3, P8 with the index; index 4 gives 4 % 3 = 1 and so
            // "T3".
            string priority = ((index % 3 == 0) ? "T2" : ((index % 3 == 1) ? "T3" : "P8"));
            string label = (kind == BandState.Open) ? StringTable.LookupString378() : StringTable.LookupString400();
            string item = ((kind == BandState.Open) ? ((owner.language == 0) ? "Kids-day storm" : "こども供の日急伸") : ((owner.language == 0) ? "Seasonal storm" : "季節パイルアップ"));
            string item2 = GetStateCode(kind);
            // The last five cells are left null here and filled in order below before the row is
            // created.
            string[] obj = new string[10] { label, group.Band, group.Mode, EnsureSuffix(name), priority, null, null, null, null, null };
            DateTime utcNow = DateTime.UtcNow;
            // Each row's time is three minutes later than the previous one, so index 2 shows the
            // current UTC time plus 6 minutes.
            utcNow = utcNow.AddMinutes(index * 3);
            obj[5] = utcNow.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            // The score falls by 4 per row from 76, so index 5 gives 56, and index 20 and beyond
            // give zero or negative values.
            obj[6] = (76 - index * 4).ToString(CultureInfo.InvariantCulture);
            obj[7] = "n/a";
            obj[8] = "n/a";
            obj[9] = item;
            return CreateRow(item2, obj);
        }
    }

    private sealed class ExclusionRowBuilder
    {
        public Spot? excluded;
        public DxSpots.BandInfo worked;
        public FilterState factory;

        /// <summary>
        /// Returns true for every spot when excluded is null, and otherwise only for spots that
        /// IsSameSpot pairs with excluded.
        /// </summary>
        internal bool MatchesExclusion(Spot spot)
        {
            // With no excluded spot set, nothing is treated as excluded; a pinned spot is shown alone.
            return excluded == null || IsSameSpot(spot, excluded);
        }

        internal int GetPriority(Spot spot)
        {
            // Orders spots by the rank of their worked status, taken from the owner through the
            // shared FilterState.
            return RankOfStatus(factory.owner.WorkedStatusFor(worked, spot));
        }

        internal BandCard BuildRow(Spot spot)
        {
            // The status is computed once and used both for the row's style and for the localized
            // status cell.
            string text = factory.owner.WorkedStatusFor(worked, spot);
            return CreateRow(StatusDescription(text), new string[10]
            {
                spot.PriorityLabel, spot.Callsign, spot.Entity, spot.Band, spot.Mode, spot.Utc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), spot.Score.ToString(CultureInfo.InvariantCulture), factory.owner.LocalizeStatus(text), factory.owner.BuildSpotterLabel(spot, factory.timeZone), spot.Reason
            });
        }
    }

    private sealed class BandMatcher
    {
        public BandInfo target;

        public BandMatcher()
        {
        }

        internal bool MatchesBand(BandCondition condition)
        {
            // Bands compare equal ignoring case, so "20M" matches "20m".
            return string.Equals(condition.Band, target.Band, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class CandidateBuilder
    {
        public (string Text, string[] Action, string Source, int HoursUntil)[] rules;
        public MainWindow owner;

        public CandidateBuilder()
        {
        }

        /// <summary>
        /// Yields exactly one card: the first rule that matches the score's route, or, when no rule
        /// matches, a fallback entry whose action array holds the call and whose hours value is 0.
        /// </summary>
        internal IEnumerable<BandCard> BuildCandidates((string Call, int Score, string Band, string Mode) score)
        {
            // The context carries this builder and the scored tuple so that MatchesRoute and
            // BuildRouteEntry can run as plain delegates.
            CandidateContext context = new CandidateContext();
            context.Scorer = this;
            context.Location = score;
            return rules.Where(context.MatchesRoute).DefaultIfEmpty(("Other bands/modes", new string[1] { context.Location.Item1 }, (owner.language == 0) ? "Known island edge" : "漁業局", 0)).Take(1).Select(context.BuildRouteEntry);
        }
    }
}
