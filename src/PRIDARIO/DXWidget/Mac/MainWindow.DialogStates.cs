/*
 * Keeps per-dialog state for MainWindow: each nested class holds the controls and data of one
 * dialog, plus the handlers that its buttons, check boxes, timers and list controls call. Fields
 * are public and the constructors are empty, so whoever builds a dialog must assign Owner,
 * HostWindow and the other fields before any handler runs. Many handlers pick English or
 * non-English text from StringTable by Owner.language and pass it to MainWindow helpers such as
 * ShowDetailDialogAsync. Each CloseWindow method closes its HostWindow and returns an already
 * completed Task, so awaiting it finishes at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Strings;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DxSpots;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    private sealed partial class AboutDialogState
    {
        /// <summary>
        /// The with expression builds a new Profile that differs only in UtcColor, and ApplyColors
        /// runs afterwards so the new colour is shown.
        /// </summary>
        internal void SetUtcColor(string color)
        {
            Profile = Profile with { UtcColor = color };
            ApplyColors();
        }

        /// <summary>
        /// Works the same way as SetUtcColor but replaces only CallsignColor.
        /// </summary>
        internal void SetCallsignColor(string color)
        {
            Profile = Profile with { CallsignColor = color };
            ApplyColors();
        }

        /// <summary>
        /// Replaces the whole profile with ColorSettingsSource.Default instead of resetting fields
        /// one by one. Both colours change together, then ApplyColors shows them.
        /// </summary>
        internal Task ResetColors()
        {
            Profile = ColorSettingsSource.Default;
            ApplyColors();
            return Task.CompletedTask;
        }

        internal Task CloseWindow()
        {
            ActiveWindow.Close();
            return Task.CompletedTask;
        }
    }
    /// <summary>
    /// Backs the detail view for one callsign. FindEntry serves lookups from CachedEntries, and
    /// ShowDetails reads Entries, builds HF conditions, then draws them into Chart and SummaryText.
    /// </summary>
    private sealed class DetailLoader
    {
        /// <summary>
        /// Keyed by callsign, so lookups use the dictionary's own key comparer rather than
        /// CallsignMatcher.
        /// </summary>
        public Dictionary<string, (string Callsign, int WorkedCount, string Qth, string Grid)> CachedEntries;

        public MainWindow Owner;

        public (string Callsign, int WorkedCount, string Qth, string Grid)[] Entries;

        public SolarData Filter;

        public WeatherAlert Propagation;

        public string Label;

        public Canvas Chart;

        public TextBlock SummaryText;

        public Window HostWindow;

        public DetailLoader()
        {
        }

        /// <summary>
        /// A cache miss does not fail: it returns the requested callsign with WorkedCount 0 and
        /// language-dependent fallback Qth and Grid text. A null callsign makes TryGetValue throw
        /// ArgumentNullException.
        /// </summary>
        internal (string Callsign, int WorkedCount, string Qth, string Grid) FindEntry(string callsign)
        {
            (string, int, string, string) entry;

            if (!this.CachedEntries.TryGetValue(callsign, out entry))
            {
                return (callsign, 0, this.Owner.language == DisplayLanguage.English ? StringTable.LookupString1769() : StringTable.LookupString1768(), this.Owner.language == DisplayLanguage.English ? StringTable.LookupString1771() : StringTable.LookupString1770());
            }

            return entry;
        }

        internal void ShowDetails(string callsign)
        {
            // The matcher object carries the callsign into the predicate that FirstOrDefault calls
            // for each entry.
            MainWindow.CallsignMatcher matcher = new MainWindow.CallsignMatcher();
            matcher.Callsign = callsign;
            (string Callsign, int WorkedCount, string Qth, string Grid) entry = this.Entries.FirstOrDefault(matcher.MatchesCallsign);
            // When no entry in Entries has this callsign, FirstOrDefault returns the default
            // tuple, so WorkedCount is 0 here. The conditions are computed once and shared by the
            // card and the summary.
            IReadOnlyList<MainWindow.HfCondition> conditions = this.Owner.BuildHfConditions(matcher.Callsign, entry.WorkedCount, this.Filter, this.Propagation, this.Label);
            // The status card is always drawn at a fixed 720 by 380 size, whatever the size of
            // Chart.
            this.Owner.DrawStatusCard(this.Chart, 720d, 380d, matcher.Callsign, conditions, this.Label);
            this.SummaryText.Text = this.Owner.BuildBandSummary(matcher.Callsign, conditions, this.Label);
        }

        /// <summary>
        /// Chooses the title and body strings by language, then adds caption two.
        /// </summary>
        internal async Task LoadAsync()
        {
            await this.Owner.ShowDetailDialogAsync(this.Owner.language == DisplayLanguage.English ? StringTable.LookupString2766() : StringTable.LookupString2765(), this.Owner.language == DisplayLanguage.English ? StringTable.LookupString2768() : StringTable.LookupString2767(), this.Owner.GetCaptionTwo());
        }

        internal Task CloseWindow()
        {
            this.HostWindow.Close();
            return Task.CompletedTask;
        }
    }
    /// <summary>
    /// Compares with string ==, so the match is exact and case-sensitive: "k1abc" does not match
    /// "K1ABC".
    /// </summary>
    private sealed class CallsignMatcher
    {
        public string Callsign;

        public CallsignMatcher()
        {
        }

        internal bool MatchesCallsign((string Callsign, int WorkedCount, string Qth, string Grid) score)
        {
            return score.Callsign == this.Callsign;
        }
    }
    /// <summary>
    /// Pairs one selected entry with the loader. ApplyDetail passes on only the callsign, so
    /// ShowDetails looks up the entry again in Entries.
    /// </summary>
    private sealed class DetailSelector
    {
        public (string Callsign, int WorkedCount, string Qth, string Grid) Selected;

        public MainWindow.DetailLoader DetailLoader;

        public DetailSelector()
        {
        }

        internal void ApplyDetail()
        {
            this.DetailLoader.ShowDetails(this.Selected.Callsign);
        }
    }
    private sealed class FilterPanel
    {
        public MainWindow Owner;

        public Avalonia.Controls.CheckBox AlertToggle;

        public Avalonia.Controls.ComboBox BandSelector;

        public int[] BandIndices;

        public List<Avalonia.Controls.CheckBox> PrimaryChecks;

        public List<Avalonia.Controls.CheckBox> SecondaryChecks;

        public Avalonia.Controls.Window HostWindow;

        public FilterPanel()
        {
        }

        internal void OnToggleChanged(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, and GetValueOrDefault turns an indeterminate (null)
            // state into false.
            this.Owner.SetAlertState(this.AlertToggle.IsChecked.GetValueOrDefault(), true);
        }

        internal void OnBandChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, and the clamp maps it to 0. With four
            // BandIndices, an index of 7 becomes 3. BandIndices must not be empty: its bounds
            // would then be 0 and -1, and Math.Clamp throws.
            int index = Math.Clamp(this.BandSelector.SelectedIndex, 0, this.BandIndices.Length - 1);
            ConfigFileStore.SaveLevel(this.BandIndices[index]);
        }

        internal void ApplyCheckedFilters()
        {
            // Each list keeps only checked boxes, takes their labels and drops blank ones. Both
            // arrays are saved together in one call, so a change in either list rewrites both.
            string[] primary = this.PrimaryChecks.Where(DelegateCache.Instance.IsCheckBoxChecked).Select(DelegateCache.Instance.GetCheckBoxLabel).Where(DelegateCache.Instance.IsNotBlank).ToArray();
            string[] secondary = this.SecondaryChecks.Where(DelegateCache.Instance.IsCheckedOption).Select(DelegateCache.Instance.GetCheckedLabel).Where(DelegateCache.Instance.IsNonBlankText).ToArray();
            FilterPersistence.SaveSettings(primary, secondary);
        }

        internal async Task RefreshSpotsAsync()
        {
            // Only the first spot returned is reported. Any others are ignored.
            IReadOnlyList<Spot> spots = await SpotFeed.FetchSpotsAsync(true);
            string message;

            // Builds one line from the first spot's priority, callsign, entity, band, mode and UTC
            // time. The separators and the time format string come from StringTable.
            if (spots.Count != 0)
            {
                message = $"{spots[0].PriorityLabel}{StringTable.LookupString150()}{spots[0].Callsign}{StringTable.LookupString150()}{spots[0].Entity}{StringTable.LookupString174()}{spots[0].Band}{StringTable.LookupString150()}{spots[0].Mode}{StringTable.LookupString150()}{spots[0].Utc.ToString(StringTable.LookupString379())}{StringTable.LookupString176()}";
            }
            else
            {
                // With an empty feed, a language-dependent notice is shown in place of a spot
                // line.
                message = this.Owner.language == DisplayLanguage.English ? StringTable.LookupString2770() : StringTable.LookupString2769();
            }

            await this.Owner.ShowMessageAsync(StringTable.LookupString2346(), message);
        }

        internal async Task InitializeAsync()
        {
            await this.Owner.ShowListDialogAsync();
        }

        internal async Task ReloadAsync()
        {
            // Same pattern as DetailLoader.LoadAsync, but with its own strings and caption four.
            await this.Owner.ShowDetailDialogAsync(this.Owner.language == DisplayLanguage.English ? StringTable.LookupString2772() : StringTable.LookupString2771(), this.Owner.language == DisplayLanguage.English ? StringTable.LookupString2774() : StringTable.LookupString2773(), this.Owner.GetCaptionFour());
        }

        internal Task CloseWindow()
        {
            this.HostWindow.Close();
            return Task.CompletedTask;
        }
    }
    /// <summary>
    /// Keeps the "all" toggle of FilterPanel in step with the two check lists and saves filters
    /// only when both lists still have a selection.
    /// </summary>
    private sealed class CheckAllHandler
    {
        public Avalonia.Controls.CheckBox AllToggle;

        public MainWindow.FilterPanel Owner;

        public CheckAllHandler()
        {
        }

        internal void OnCheckChanged(object sender, RoutedEventArgs e)
        {
            // If the primary list has no box for which IsEnabledBox holds, including when the list
            // is empty, the all toggle is checked again and nothing is saved.
            if (!this.Owner.PrimaryChecks.Any(DelegateCache.Instance.IsEnabledBox))
            {
                this.AllToggle.IsChecked = true;
                return;
            }

            // The secondary list gets the same test; ApplyCheckedFilters runs only when both lists
            // pass.
            if (!this.Owner.SecondaryChecks.Any(DelegateCache.Instance.IsTicked))
            {
                this.AllToggle.IsChecked = true;
                return;
            }

            this.Owner.ApplyCheckedFilters();
        }
    }
    private sealed class ListDialogContext
    {
        public Avalonia.Controls.ListBox ProfileList;

        public Avalonia.Controls.Window HostWindow;

        public ListDialogContext()
        {
        }

        internal void LoadProfiles()
        {
            // ToArray takes a snapshot, and assigning a new array to ItemsSource is what makes the
            // list show the current calls.
            ProfileList.ItemsSource = CallsignBlocklist.LoadCalls().ToArray();
        }

        internal Task SelectProfile()
        {
            // The as cast gives null when nothing is selected or the item is not a string, and
            // then the method does nothing.
            string selected = ProfileList.SelectedItem as string;

            if (selected is not null)
            {
                CallsignBlocklist.RemoveCall(selected);
                // Reloads after the removal so the list no longer shows the removed call.
                LoadProfiles();
            }

            return Task.CompletedTask;
        }

        internal Task ClearProfiles()
        {
            // Deletes the whole store at once and then reloads, so the list shows whatever
            // LoadCalls returns after deletion.
            CallsignBlocklist.DeleteFile();
            LoadProfiles();
            return Task.CompletedTask;
        }

        internal Task CloseWindow()
        {
            HostWindow.Close();
            return Task.CompletedTask;
        }
    }
    private sealed class AsyncRefreshHandler
    {
        public MainWindow Owner;

        public Avalonia.Controls.Window HostWindow;

        public AsyncRefreshHandler()
        {
        }

        internal async Task RefreshAsync()
        {
            // Same dialog pattern, with caption five.
            await this.Owner.ShowDetailDialogAsync(this.Owner.language == DisplayLanguage.English ? StringTable.LookupString2776() : StringTable.LookupString2775(), this.Owner.language == DisplayLanguage.English ? StringTable.LookupString2778() : StringTable.LookupString2777(), this.Owner.GetCaptionFive());
        }

        internal Task CloseWindow()
        {
            this.HostWindow.Close();
            return Task.CompletedTask;
        }
    }
    /// <summary>
    /// State of the propagation page. Refresh rebuilds the table and both texts from the checked
    /// bands, and RefreshTimer calls it again on each tick until StopTimer runs.
    /// </summary>
    private sealed class PageData
    {
        public List<Avalonia.Controls.CheckBox> Checks;

        public MainWindow Owner;

        public SolarData Filter;

        public GeoLocation Timeframe;

        public Avalonia.Controls.Canvas Chart;

        public TextBlock SummaryText;

        public TextBox DetailText;

        public DispatcherTimer RefreshTimer;

        public Avalonia.Controls.Window HostWindow;

        public PageData()
        {
        }

        internal void Refresh()
        {
            // The selected bands are the tags of the checked boxes.
            string[] bands = this.Checks.Where(DelegateCache.Instance.IsTaggedChecked).Select(DelegateCache.Instance.GetTag).ToArray();
            // Uses the current UTC time on every call, so each timer tick computes fresh paths.
            IReadOnlyList<MainWindow.BandPathReport> reports = this.Owner.BuildPropagationPaths(DateTime.UtcNow, this.Filter, this.Timeframe, bands);
            // Clears the canvas first so each refresh replaces the table instead of drawing over
            // the previous one.
            this.Chart.Children.Clear();
            // Eight columns whose widths add up to 722 (58+68+92+118+78+58+86+164), with one row
            // per report made by BuildRow.
            MainWindow.AddTable(this.Chart, 0d, 0d, new MainWindow.AxisLabel[8]
            {
                new MainWindow.AxisLabel(this.Owner.language == DisplayLanguage.English ? StringTable.LookupString594() : StringTable.LookupString593(), 58d),
                new MainWindow.AxisLabel(StringTable.LookupString1772(), 68d),
                new MainWindow.AxisLabel(this.Owner.language == DisplayLanguage.English ? StringTable.LookupString1774() : StringTable.LookupString1773(), 92d),
                new MainWindow.AxisLabel(StringTable.LookupString717(), 118d),
                new MainWindow.AxisLabel(this.Owner.language == DisplayLanguage.English ? StringTable.LookupString1776() : StringTable.LookupString1775(), 78d),
                new MainWindow.AxisLabel(StringTable.LookupString1777(), 58d),
                new MainWindow.AxisLabel(this.Owner.language == DisplayLanguage.English ? StringTable.LookupString1778() : StringTable.LookupString1778(), 86d),
                new MainWindow.AxisLabel(this.Owner.language == DisplayLanguage.English ? StringTable.LookupString602() : StringTable.LookupString601(), 164d)
            }, reports.Select(DelegateCache.Instance.BuildRow).ToArray<MainWindow.BandCard>(), 32d, 5);
            // Summary and detail texts are built from the same reports list as the table, so all
            // three always agree.
            this.SummaryText.Text = this.Owner.ComposeGridImage(reports);
            this.DetailText.Text = this.Owner.BuildPathReport(reports, this.Timeframe);
        }

        internal void OnTimerTick(object sender, EventArgs e)
        {
            this.Refresh();
        }

        /// <summary>
        /// Matches the EventHandler signature, so it can be attached to an event that should stop
        /// refreshing.
        /// </summary>
        internal void StopTimer(object sender, EventArgs e)
        {
            this.RefreshTimer.Stop();
        }

        internal async Task LoadAsync()
        {
            await this.Owner.ShowDetailDialogAsync(this.Owner.language == DisplayLanguage.English ? StringTable.LookupString2780() : StringTable.LookupString2779(), this.Owner.language == DisplayLanguage.English ? StringTable.LookupString2782() : StringTable.LookupString2781(), this.Owner.GetCaptionSix());
        }

        internal Task CloseWindow()
        {
            this.HostWindow.Close();
            return Task.CompletedTask;
        }
    }
    private sealed class ApplySelectionHandler
    {
        public Avalonia.Controls.CheckBox AllToggle;

        public MainWindow.PageData Panel;

        public ApplySelectionHandler()
        {
        }

        /// <summary>
        /// If no band box is flagged, the all toggle is checked again and the saved bands and table
        /// stay as they were.
        /// </summary>
        internal void OnCheckChanged(object sender, RoutedEventArgs e)
        {
            if (!this.Panel.Checks.Any(DelegateCache.Instance.IsFlagged))
            {
                this.AllToggle.IsChecked = true;
                return;
            }

            // Saves the tagged selection first, then refreshes, so the table shows the bands just
            // stored.
            BandCatalog.SaveBands(this.Panel.Checks.Where(DelegateCache.Instance.IsTaggedCheck).Select(DelegateCache.Instance.GetTagText));
            this.Panel.Refresh();
        }
    }
    private sealed class ChannelDialogState
    {
        public MainWindow Owner;

        public Avalonia.Controls.Window HostWindow;

        public ChannelDialogState()
        {
        }

        internal async Task RefreshAsync()
        {
            // Same dialog pattern, with caption seven.
            await this.Owner.ShowDetailDialogAsync(this.Owner.language == DisplayLanguage.English ? StringTable.LookupString2784() : StringTable.LookupString2783(), this.Owner.language == DisplayLanguage.English ? StringTable.LookupString2786() : StringTable.LookupString2785(), this.Owner.GetCaptionSeven());
        }

        internal Task CloseWindow()
        {
            this.HostWindow.Close();
            return Task.CompletedTask;
        }
    }
    private sealed partial class ContestState
    {
        /// <summary>
        /// Fields for the contest dialog: Reports holds the contest entries, FilterText is the
        /// filter input and ReportList displays the entries.
        /// </summary>
        public Avalonia.Controls.ListBox ReportList;

        public List<Contest> Reports;

        public TextBox FilterText;

        public ContestData Source;

        public Avalonia.Controls.Window HostWindow;

        public ContestState()
        {
        }
    }
}
