/*
 * Supplies the event handlers, filters and row builders that MainWindow wires into its windows,
 * dialogs and spot lists. Small handler classes keep a window, key or delegate in fields and
 * expose methods with event-handler signatures, so a subscriber can reach that state without
 * capturing variables. ContentResizer wraps dialog content in a card frame; CardContext and
 * DragContext start window drags; PositionSync restores and saves window positions under a key.
 * GetSummaryRows scores propagation per band from solar indices, time of day and an alert level.
 * LoadSpotsAsync returns up to ten spot cards and falls back to fixed slot cards when none are
 * produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Strings;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using DxSpots;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    private sealed partial class ContentResizer
    {
        /// <summary>
        /// Setting Dialog.Content below raises this handler again, so IsCompact works as a
        /// reentrancy flag that makes the nested call return at once. Content that is already a
        /// card control is left alone, so a frame is never wrapped a second time.
        /// </summary>
        internal void OnContentChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property != ContentControl.ContentProperty)
            {
                return;
            }
            object content = Dialog.Content;
            if (IsCompact || content is not Control control || IsCardControl(control))
            {
                return;
            }
            IsCompact = true;
            Dialog.Width = ContentWidth;
            // The window is 38 units taller than ContentHeight, while BuildCardFrame still gets ContentHeight
            // for the content.
            Dialog.Height = ContentHeight + 38d;
            // Clearing Content first detaches the control from the dialog before BuildCardFrame
            // puts it inside the frame, because an Avalonia control can have only one parent.
            Dialog.Content = null;
            Dialog.Content = BuildCardFrame(Dialog, Title, control, ContentWidth, ContentHeight);
            IsCompact = false;
        }
    }

    private sealed class CardContext
    {
        public Window window;

        /// <summary>
        /// Only a left-button press starts a window move, and marking it handled stops the press
        /// from routing further. Presses with other buttons pass through untouched.
        /// </summary>
        internal void OnClicked(object sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(window).Properties.IsLeftButtonPressed)
            {
                window.BeginMoveDrag(e);
                e.Handled = true;
            }
        }

        internal void OnClicked(object sender, RoutedEventArgs e)
        {
            window.Close();
        }
    }

    private sealed class PositionSync
    {
        public Window window;
        public string key;
        public MainWindow owner;

        /// <summary>
        /// The current size is read first so that ClampToScreen works with it. A position saved
        /// under the key takes priority, and ComputeWindowPosition is used only when nothing is
        /// stored. In both cases the result goes through ClampToScreen before it is applied.
        /// </summary>
        internal void OnLayoutChanged(object sender, EventArgs e)
        {
            int width = GetWindowWidth(window);
            int height = GetWindowHeight(window);
            PixelPoint origin = PositionStore.LoadPosition(key, out PixelPoint saved) ? saved : owner.ComputeWindowPosition(window);
            window.Position = owner.ClampToScreen(origin, width, height);
        }

        /// <summary>
        /// Stores the position under the same key, so the next OnLayoutChanged for that key
        /// restores it.
        /// </summary>
        internal void SavePosition(object sender, EventArgs e)
        {
            PositionStore.SavePosition(key, window.Position);
        }
    }

    private sealed class DragContext
    {
        public Window window;

        internal void OnHeaderPressed(object sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(window).Properties.IsLeftButtonPressed)
            {
                // Only presses within the top 44 units of the window start a drag. For example, Y
                // = 30 moves the window, while Y = 50 is left unhandled so controls lower down
                // still receive the click.
                if (e.GetPosition(window).Y <= 44d)
                {
                    window.BeginMoveDrag(e);
                    e.Handled = true;
                }
            }
        }
    }

    private sealed class AsyncClickHandler
    {
        public Func<Task> handler;

        /// <summary>
        /// Event handlers must return void, so the task from handler is awaited here rather than
        /// handed back to the caller.
        /// </summary>
        internal async void OnClick(object sender, RoutedEventArgs e)
        {
            await handler();
        }
    }

    private sealed class ActionHandler2
    {
        public Action action;

        internal void OnClicked(object sender, RoutedEventArgs e)
        {
            action();
        }
    }

    private sealed class DialogCloser
    {
        public string result;
        public Window window;
        public TextBox textBox;

        /// <summary>
        /// Cancel and Confirm both set result before closing; Confirm falls back to the same string
        /// as Cancel when the text box's Text is null. Dismiss closes without touching result and
        /// keeps whatever value it already held.
        /// </summary>
        internal Task Cancel()
        {
            result = StringTable.LookupString35();
            window.Close();
            return Task.CompletedTask;
        }

        internal Task Confirm()
        {
            result = textBox.Text ?? StringTable.LookupString35();
            window.Close();
            return Task.CompletedTask;
        }

        internal Task Dismiss()
        {
            window.Close();
            return Task.CompletedTask;
        }
    }

    private sealed class MessageDialogCloser
    {
        public Window window;

        internal void OnClose(object sender, RoutedEventArgs e)
        {
            window.Close();
        }
    }

    private sealed class BandFilter
    {
        public MainWindow owner;
        public string band;
        public DxSpots.BandInfo bandInfo;

        /// <summary>
        /// The checks run left to right with short-circuiting, so the blocklist, the daily limit
        /// and the region filter are consulted only for spots scoring at least 82.
        /// </summary>
        internal bool Matches(Spot spot)
        {
            return spot.Score >= 82 && !CallsignBlocklist.IsListed(spot.Callsign) && DailyCallLimiter.IsBelowDailyLimit(spot.Callsign) && MatchesRegionFilter(spot, band);
        }

        /// <summary>
        /// GetPriority ranks the spot's worked status on the stored bandInfo, and GetRank scores it
        /// for the stored band. Both return ints that serve as sort keys.
        /// </summary>
        internal int GetPriority(Spot spot)
        {
            return RankOfStatus(owner.WorkedStatusFor(bandInfo, spot));
        }

        internal int GetRank(Spot spot)
        {
            return ScoreSpotForRegion(spot, band);
        }
    }

    /// <summary>
    /// With no solar data or an empty band list, this yields a single placeholder row with score 0
    /// and stops. Otherwise it yields one (band, score, label, status text) tuple per band
    /// condition, with the highest score first.
    /// </summary>
    private IEnumerable<(string, int, string, string)> GetSummaryRows(SolarData solar, WeatherAlert coordinates, DateTime time)
    {
        if (solar == null || solar.Bands.Count == 0)
        {
            yield return (StringTable.LookupString123(), 0, StringTable.LookupString123(), language != 0 ? StringTable.LookupString1853() : StringTable.LookupString1854());
            yield break;
        }

        double sfi = ParseInvariantDouble(solar.Sfi);
        double kIndex = ParseInvariantDouble(solar.K);
        double aIndex = ParseInvariantDouble(solar.A);
        // Night covers hours 20–23 and 0–5, and greyline covers 17–19 and 5–7. Hour 5 therefore
        // counts as both, hours 6–7 only as greyline, and hours 8–16 as neither.
        int hour = time.Hour;
        bool isNight = hour < 6 || hour >= 20;
        bool isGreyline = (hour >= 17 && hour < 20) || (hour >= 5 && hour < 8);

        string level = coordinates?.Level;
        // The alert level maps to a flat penalty of 55, 45, 18 or 0, which is later subtracted
        // from every band's score.
        int penalty;
        if (level == StringTable.LookupString523())
        {
            penalty = 55;
        }
        else if (level == StringTable.LookupString524())
        {
            penalty = 45;
        }
        else if (level == StringTable.LookupString525())
        {
            penalty = 18;
        }
        else
        {
            penalty = 0;
        }

        var rows = new List<(string, int, string, string)>();
        foreach (BandCondition condition in solar.Bands)
        {
            string band = NormalizeSuffix(condition.Band);
            int score;
            // The base score depends on the state: Good 52, Fair 26, and any other state 6. Terms
            // that depend on the band and the time of day are then added.
            if (condition.State == BandState.Fair)
            {
                score = 26;
            }
            else if (condition.State == BandState.Good)
            {
                score = 52;
            }
            else
            {
                score = 6;
            }
            score += GetBandRank(band, isNight, isGreyline);
            score += GetBandCodeOffset(band, isNight, isGreyline);

            // Each index adjustment is skipped when its value is NaN, so an index that fails to
            // parse has no effect on the score.
            if (!double.IsNaN(sfi) && sfi >= 140d
                && (band == StringTable.LookupString360() || band == StringTable.LookupString49() || band == StringTable.LookupString367()
                    || band == StringTable.LookupString359() || band == StringTable.LookupString50()))
            {
                score += 12;
            }
            if (!double.IsNaN(sfi) && sfi >= 110d
                && (band == StringTable.LookupString358() || band == StringTable.LookupString352()))
            {
                score += 8;
            }

            // K ≥ 5 subtracts 28 and K from 4 up to 5 subtracts 14; A ≥ 30 subtracts 20 and A from
            // 20 up to 30 subtracts 10. For example, Good (52) plus 10 from the band terms gives
            // 62; K = 4.3 brings it to 48, A = 25 to 38, and a penalty of 18 to 20, which falls in
            // the lowest label tier.
            if (!double.IsNaN(kIndex) && kIndex >= 5d)
            {
                score -= 28;
            }
            else if (!double.IsNaN(kIndex) && kIndex >= 4d)
            {
                score -= 14;
            }

            if (!double.IsNaN(aIndex) && aIndex >= 30d)
            {
                score -= 20;
            }
            else if (!double.IsNaN(aIndex) && aIndex >= 20d)
            {
                score -= 10;
            }

            score -= penalty;
            // After the penalty, one band is capped at 58 and two others at 68 by night or
            // greyline and 45 otherwise. For example, 80 on one of those two bands at noon becomes
            // 45. The final clamp keeps every score between 0 and 100.
            if (band == StringTable.LookupString254())
            {
                score = Math.Min(score, 58);
            }
            if (band == StringTable.LookupString252() || band == StringTable.LookupString253())
            {
                score = Math.Min(score, isNight || isGreyline ? 68 : 45);
            }
            score = Math.Clamp(score, 0, 100);

            string label;
            // Label tiers are ≥ 75, ≥ 50, ≥ 25 and below 25, and each tier has a text for each
            // language setting.
            if (score >= 75)
            {
                label = language != 0 ? StringTable.LookupString1855() : StringTable.LookupString1856();
            }
            else if (score >= 50)
            {
                label = language != 0 ? StringTable.LookupString881() : StringTable.LookupString882();
            }
            else if (score >= 25)
            {
                label = language != 0 ? StringTable.LookupString353() : StringTable.LookupString354();
            }
            else
            {
                label = language != 0 ? StringTable.LookupString1768() : StringTable.LookupString1769();
            }

            rows.Add((band, score, label, GetBandStatusText(condition, isNight, isGreyline, penalty)));
        }

        // Rows sort by score descending, with ties ordered by a second key.
        foreach ((string, int, string, string) row in rows
            .OrderByDescending(DelegateCache.Instance.GetScoreNumber)
            .ThenBy(DelegateCache.Instance.GetScoreRegion))
        {
            yield return row;
        }
    }

    private async Task<IReadOnlyList<BandCard>> LoadSpotsAsync(IReadOnlyCollection<string> bands, IReadOnlyCollection<string> modes, string filter)
    {
        // The filter argument is stored in the timeZone field of FilterState.
        var filterState = new FilterState
        {
            bands = bands,
            modes = modes,
            owner = this,
            timeZone = filter
        };
        try
        {
            var builder = new ExclusionRowBuilder
            {
                factory = filterState,
                excluded = secondaryThemePanel
            };
            // The panel value moves into the builder and the field is cleared before any fetch. It
            // is therefore consumed once per call, even if a later step throws.
            secondaryThemePanel = null;
            // The cached spots are used when any exist; the network fetch runs only when the cache
            // is empty.
            IReadOnlyList<Spot> spots = SpotFeed.GetCachedSpots();
            if (spots.Count == 0)
            {
                spots = await SpotFeed.FetchSpotsAsync(false);
            }
            builder.worked = EntryRepository.LoadLog();
            // Spots pass the callsign, band, mode and exclusion filters in turn. They are then
            // ordered by priority, filter score, spot score and time, all descending, and at most
            // 10 become cards.
            BandCard[] cards = PrependPinnedSpot(spots, builder.excluded)
                .Where(DelegateCache.Instance.IsKnownCallsign)
                .Where(filterState.MatchesBand)
                .Where(filterState.MatchesMode)
                .Where(builder.MatchesExclusion)
                .OrderByDescending(builder.GetPriority)
                .ThenByDescending(filterState.GetScore)
                .ThenByDescending(DelegateCache.Instance.ReadScore)
                .ThenByDescending(DelegateCache.Instance.ReadUtc)
                .Take(10)
                .Select(builder.BuildRow)
                .ToArray();
            // An empty result falls through to the slot fallback below, just as a logged exception
            // does.
            if (cards.Length != 0)
            {
                return cards;
            }
        }
        catch (Exception ex)
        {
            ErrorLog.LogError(ex);
        }

        // When no labelled block passes the filter, one Fair slot is added, so BuildSlotRow always
        // has at least one slot to work with. The eight fixed pairs are then turned into fallback
        // cards.
        filterState.slots = CollectLabelledBlocks().Where(DelegateCache.Instance.GetItemRegion).ToList();
        if (filterState.slots.Count == 0)
        {
            filterState.slots.Add((StringTable.LookupString352(), BandState.Fair));
        }
        return new (string, string)[]
        {
            (StringTable.LookupString1121(), StringTable.LookupString1857()),
            (StringTable.LookupString398(), StringTable.LookupString399()),
            (StringTable.LookupString1858(), StringTable.LookupString1859()),
            (StringTable.LookupString391(), StringTable.LookupString1860()),
            (StringTable.LookupString1861(), StringTable.LookupString1862()),
            (StringTable.LookupString1270(), StringTable.LookupString1863()),
            (StringTable.LookupString1864(), StringTable.LookupString1865()),
            (StringTable.LookupString1324(), StringTable.LookupString1325())
        }.Select(filterState.BuildSlotRow).ToArray();
    }

    /// <summary>
    /// Each language branch yields six four-string rows. The second and third columns use the same
    /// lookups in both branches, and only the first row also shares its first column.
    /// </summary>
    private IEnumerable<(string, string, string, string)> GetLabelRows()
    {
        if (language == 0)
        {
            yield return (StringTable.LookupString241(), StringTable.LookupString1866(), StringTable.LookupString1867(), StringTable.LookupString1868());
            yield return (StringTable.LookupString1869(), StringTable.LookupString1870(), StringTable.LookupString1871(), StringTable.LookupString1872());
            yield return (StringTable.LookupString1873(), StringTable.LookupString1874(), StringTable.LookupString1875(), StringTable.LookupString1876());
            yield return (StringTable.LookupString1877(), StringTable.LookupString1878(), StringTable.LookupString1879(), StringTable.LookupString1880());
            yield return (StringTable.LookupString1881(), StringTable.LookupString1882(), StringTable.LookupString1883(), StringTable.LookupString1884());
            yield return (StringTable.LookupString1885(), StringTable.LookupString1886(), StringTable.LookupString1887(), StringTable.LookupString1888());
            yield break;
        }

        yield return (StringTable.LookupString241(), StringTable.LookupString1866(), StringTable.LookupString1867(), StringTable.LookupString1889());
        yield return (StringTable.LookupString1890(), StringTable.LookupString1870(), StringTable.LookupString1871(), StringTable.LookupString1891());
        yield return (StringTable.LookupString1892(), StringTable.LookupString1874(), StringTable.LookupString1875(), StringTable.LookupString1893());
        yield return (StringTable.LookupString830(), StringTable.LookupString1878(), StringTable.LookupString1879(), StringTable.LookupString1894());
        yield return (StringTable.LookupString827(), StringTable.LookupString1882(), StringTable.LookupString1883(), StringTable.LookupString1895());
        yield return (StringTable.LookupString1896(), StringTable.LookupString1886(), StringTable.LookupString1887(), StringTable.LookupString1897());
    }
}
