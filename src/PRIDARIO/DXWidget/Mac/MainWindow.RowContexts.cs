/*
 * Nested helper classes of MainWindow that carry captured state (the owning window, a band, a
 * time, penalties) into per-item methods. Most turn one input tuple or record into a display row,
 * a rescored record or a filter result; the rest close or drive dialogs. Every public field is
 * assigned by the caller, since none of these classes has a constructor, and must be set before a
 * method runs. Scored builders clamp to fixed ranges and then pick localized text by testing
 * language == 0 against any other value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using App.Strings;
using Core;
using DxSpots;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    /// <summary>
    /// Location.Item1 is compared with a route's band list and Location.Item2 is a base score added
    /// to the route's offset; Scorer supplies the language setting through its owner.
    /// </summary>
    private sealed class CandidateContext
    {
        public (string, int, string, string) Location;
        public CandidateBuilder Scorer;

        /// <summary>
        /// Case-insensitive membership test of Location.Item1 in route.Item2; an empty band list
        /// never matches.
        /// </summary>
        internal bool MatchesRoute((string, string[], string, int) route)
        {
            return route.Item2.Contains(Location.Item1, StringComparer.OrdinalIgnoreCase);
        }

        internal BandCard BuildRouteEntry((string, string[], string, int) route)
        {
            // Example: base 60 plus route offset 25 gives 85, which is the top tier; base 40 plus
            // offset -50 gives -10, which clamps to 0.
            int score = Math.Clamp(Location.Item2 + route.Item4, 0, 100);
            // Three tiers: 76 and up, 55 to 75, and below 55.
            string rating = score >= 76 ? StringTable.LookupString1802() : score >= 55 ? StringTable.LookupString1801() : StringTable.LookupString400();
            // Advice uses the same thresholds as the rating, with one string per language for each
            // tier.
            string advice = score >= 76
                ? (Scorer.owner.language == 0 ? StringTable.LookupString1808() : StringTable.LookupString1807())
                : score >= 55
                    ? (Scorer.owner.language == 0 ? StringTable.LookupString1806() : StringTable.LookupString1805())
                    : (Scorer.owner.language == 0 ? StringTable.LookupString1804() : StringTable.LookupString1803());
            // The row level comes from GetLevelCode(score), while the text columns keep this
            // order: rating, route name, band label, score, route detail, advice.
            return CreateRow(GetLevelCode(score), new[] { rating, route.Item1, FormatBandLabel(Location.Item1), score.ToString(CultureInfo.InvariantCulture), route.Item3, advice });
        }
    }

    /// <summary>
    /// Hour is expected as 0 to 23; any hour outside 9 to 23 falls into the lowest boost.
    /// </summary>
    private sealed class AntennaContext
    {
        public int Hour;
        public double Temperature;
        public MainWindow Owner;

        internal BandCard BuildHourlyEntry((string, string, double) entry)
        {
            // Boost is +2 for hours 9 to 18, +0.6 for 19 to 23, and -1.4 otherwise.
            double boost = Hour >= 9 && Hour <= 18 ? 2d : Hour >= 19 && Hour <= 23 ? 0.6 : -1.4;
            // Example: Temperature 20, entry offset 3 and hour 12 give 25, which reaches the top
            // level at 24; results stay within 3 to 48.
            double value = Math.Clamp(Temperature + entry.Item3 + boost, 3d, 48d);
            string level = value >= 24d
                ? (Owner.language == 0 ? StringTable.LookupString1811() : StringTable.LookupString1810())
                : value >= 14d
                    ? (Owner.language == 0 ? StringTable.LookupString1809() : StringTable.LookupString1707())
                    : (Owner.language == 0 ? StringTable.LookupString354() : StringTable.LookupString353());
            // One entry key gets its own note; otherwise a boost above 1, which only daytime hours
            // produce, chooses the daytime note.
            string note = entry.Item1 == StringTable.LookupString207()
                ? (Owner.language == 0 ? StringTable.LookupString1817() : StringTable.LookupString1816())
                : boost > 1d
                    ? (Owner.language == 0 ? StringTable.LookupString1815() : StringTable.LookupString1814())
                    : (Owner.language == 0 ? StringTable.LookupString1813() : StringTable.LookupString1812());
            // Colour uses the same 24 and 14 thresholds as the level text, so the two always
            // agree.
            string color = value >= 24d ? StringTable.LookupString140() : value >= 14d ? StringTable.LookupString77() : StringTable.LookupString152();
            return CreateRow(color, new[]
            {
                entry.Item2,
                value.ToString(StringTable.LookupString127()) + StringTable.LookupString521(),
                Owner.JoinTopNotes(value),
                level,
                note
            });
        }
    }

    /// <summary>
    /// CountsByBand supplies a per-band score, with DefaultBand.Item2 used when a band is missing.
    /// </summary>
    private sealed class SpotContext
    {
        public Dictionary<string, int> CountsByBand;
        public (string, int, string, string) DefaultBand;
        public MainWindow Owner;
        public DxSpots.BandInfo Propagation;

        internal (string, string, string, string, string, string, int, string, string) BuildSpotRow(Spot spot)
        {
            // The lookup uses the normalized band, while the returned row keeps the raw spot.Band.
            string band = NormalizeSuffix(spot.Band);
            int bandScore = CountsByBand.TryGetValue(band, out int count) ? count : DefaultBand.Item2;
            string worked = Owner.WorkedStatusFor(Propagation, spot);
            // Age is floored at zero, so a timestamp in the future cannot raise the score.
            double ageMinutes = Math.Max(0d, (DateTime.UtcNow - spot.Utc).TotalMinutes);
            // Example: spot score 80 and band score 50 give (160+50)/3 = 70 under integer
            // division; a status rank of 1 adds 10; 30 minutes of age subtracts (int)2.5 = 2,
            // giving 78 before clamping.
            int score = Math.Clamp((spot.Score * 2 + bandScore) / 3 + RankOfStatus(worked) * 10 - (int)(ageMinutes / 12d), 0, 100);
            // Tuple order: formatted UTC time, callsign, entity, frequency text, band, mode,
            // score, worked status, reason.
            return (spot.Utc.ToString(StringTable.LookupString379(), CultureInfo.InvariantCulture), spot.Callsign, spot.Entity, spot.FrequencyText, spot.Band, spot.Mode, score, worked, spot.Reason);
        }
    }

    private sealed class RecommendationContext
    {
        public MainWindow Owner;
        public AntennaSetup Context;

        /// <summary>
        /// The input tuple's band code and base score go to Owner.BuildResult, and its fourth item
        /// passes through unchanged.
        /// </summary>
        internal AntennaRecommendation BuildScoreRow((string, int, string, string) score)
        {
            AntennaCandidate candidate = Owner.BuildResult(Context, score.Item1, score.Item2);
            // Tier text thresholds are 70 and 45, applied to the candidate's computed score rather
            // than the input score.
            return new AntennaRecommendation(
                candidate.Score >= 70
                    ? (Owner.language == 0 ? StringTable.LookupString1756() : StringTable.LookupString1757())
                    : candidate.Score >= 45
                        ? (Owner.language == 0 ? StringTable.LookupString1758() : StringTable.LookupString1759())
                        : (Owner.language == 0 ? StringTable.LookupString1819() : StringTable.LookupString1818()),
                score.Item1 + StringTable.LookupString514(),
                candidate.Score,
                candidate.Angle,
                candidate.HeightLambda,
                candidate.Reach,
                candidate.Test,
                score.Item4,
                candidate.Efficiency,
                candidate.EffectivePower);
        }
    }

    private sealed class ExcludeCodeFilter
    {
        public string Code2;

        /// <summary>
        /// Intended as a per-row predicate that keeps rows whose Code differs from Code2 under
        /// ordinal string equality.
        /// </summary>
        internal bool IsNotCode(AdvisoryRow row)
        {
            return row.Code != Code2;
        }
    }

    private sealed class EntryContext
    {
        public string HomeCode;
        public DateTime Time;
        public double Offset;
        public double Penalty;
        public MainWindow Owner;

        /// <summary>
        /// Builds one advisory row per (code, name) band. HomeCode is treated differently: it gets
        /// a fixed negative shift and a capped score.
        /// </summary>
        internal AdvisoryRow BuildForecastRow((string, string) band)
        {
            // For the home band the shift is fixed at -2; for any other band it is the path score
            // divided by 3.8.
            double shift = band.Item1 == HomeCode ? -2d : ScoreBandPath(HomeCode, band.Item1, Time.Hour, StringTable.LookupString352()) / 3.8;
            // A fixed 0.8 loss applies only when both the band and the home code belong to the two
            // named pairs.
            bool lowBand = (band.Item1 == StringTable.LookupString210() || band.Item1 == StringTable.LookupString209())
                && (HomeCode == StringTable.LookupString207() || HomeCode == StringTable.LookupString205());
            double loss = lowBand ? 0.8 : 0d;
            // Example: Offset 20, shift 5, no loss and Penalty 1 give 24, inside the 3 to 40
            // clamp.
            double value = Math.Clamp(Offset + shift - loss - Penalty, 3d, 40d);
            // Continuing the example: (24-6)*3.2 + 5*5 - 1*4 = 78.6, which rounds to 79.
            int score = Math.Clamp((int)Math.Round((value - 6d) * 3.2 + shift * 5d - Penalty * 4d), 0, 100);
            if (band.Item1 == HomeCode)
            {
                // Capping the home band at 45 keeps it below the two upper tiers, which start at
                // 70 and 48.
                score = Math.Min(score, 45);
            }
            // Four tiers at 70, 48 and 28.
            string level = score >= 70
                ? (Owner.language == 0 ? StringTable.LookupString1811() : StringTable.LookupString1810())
                : score >= 48
                    ? (Owner.language == 0 ? StringTable.LookupString1809() : StringTable.LookupString1707())
                    : score >= 28
                        ? (Owner.language == 0 ? StringTable.LookupString354() : StringTable.LookupString353())
                        : (Owner.language == 0 ? StringTable.LookupString501() : StringTable.LookupString500());
            // Note precedence: home band first, then a shift of 3 or more, then a shift of -1 or
            // less, then the neutral note.
            string note = band.Item1 == HomeCode
                ? (Owner.language == 0 ? StringTable.LookupString1823() : StringTable.LookupString1822())
                : shift >= 3d
                    ? (Owner.language == 0 ? StringTable.LookupString1815() : StringTable.LookupString1814())
                    : shift <= -1d
                        ? (Owner.language == 0 ? StringTable.LookupString1821() : StringTable.LookupString1820())
                        : (Owner.language == 0 ? StringTable.LookupString1813() : StringTable.LookupString1812());
            // JoinTopNotes receives the clamped value, not the score; the score reaches the row
            // only through GetLevelCode.
            return new AdvisoryRow(band.Item1, band.Item2, value, Owner.JoinTopNotes(value), level, note, GetLevelCode(score));
        }
    }

    private sealed class ConditionContext
    {
        public int BaseScore;
        public string PrimaryCode;
        public DateTime Time;
        public string Band;
        public int Penalty;
        public double KIndex;

        internal HfCondition AdjustScore(HfCondition condition)
        {
            // The path score between the primary code and the condition's code, at this hour and
            // band, is added to the shared base before the penalty is subtracted.
            int score = BaseScore + ScoreBandPath(PrimaryCode, condition.Code, Time.Hour, Band) - Penalty;
            if (condition.Code == PrimaryCode)
            {
                // A condition for the primary code itself loses a further 28 points.
                score -= 28;
            }
            // A NaN K index means the index is unknown and must skip the penalty; NaN >= 4
            // would be false anyway, but the explicit check states the rule.
            if (!double.IsNaN(KIndex) && KIndex >= 4d)
            {
                score -= 8;
            }
            // The with expression returns an adjusted copy, so the input condition keeps its
            // original score.
            return condition with { Score = Math.Clamp(score, 0, 100) };
        }
    }

    private sealed class ExcludeScoreCodeFilter
    {
        public string ExcludedCode;

        internal bool IsNotExcluded(HfCondition condition)
        {
            return condition.Code != ExcludedCode;
        }
    }

    private sealed class RowBuildState
    {
        public MainWindow Owner;
        public DxSpots.BandInfo Context;

        /// <summary>
        /// Pairs each spot with its worked status computed against the shared band info, so callers
        /// can sort or group on both.
        /// </summary>
        internal (Spot, string) PairWithText(Spot spot)
        {
            return (spot, Owner.WorkedStatusFor(Context, spot));
        }
    }

    private sealed class RowsContext
    {
        public Window Dialog;

        /// <summary>
        /// Closes the captured dialog and returns an already completed Task, so it can serve as an
        /// asynchronous callback.
        /// </summary>
        internal Task CloseWindow()
        {
            Dialog.Close();
            return Task.CompletedTask;
        }
    }

    private sealed class BandLabelBuilder
    {
        public MainWindow Owner;
        public bool ApplySuffix;
        public string Suffix;

        internal (string, string, string) BuildBandLabels((string, BandState) band)
        {
            string status = band.Item2 switch
            {
                BandState.Open => Owner.language == 0 ? StringTable.LookupString518() : StringTable.LookupString517(),
                BandState.Marginal => Owner.language == 0 ? StringTable.LookupString516() : StringTable.LookupString515(),
                _ => Owner.language == 0 ? StringTable.LookupString520() : StringTable.LookupString519(),
            };
            bool showSuffix = ApplySuffix
                && (band.Item1 == StringTable.LookupString252() || band.Item1 == StringTable.LookupString253() || band.Item1 == StringTable.LookupString254());
            string label = showSuffix
                ? (Owner.language == 0 ? Suffix + StringTable.LookupString1825() : Suffix + StringTable.LookupString1824())
                : Suffix;
            return (band.Item1, status, label);
        }
    }

    private sealed class DialogCloseHandler
    {
        public Window Dialog;

        internal Task CloseWindow()
        {
            Dialog.Close();
            return Task.CompletedTask;
        }
    }

    private sealed class LogWindow
    {
        public Window Dialog;

        internal Task CloseWindow()
        {
            Dialog.Close();
            return Task.CompletedTask;
        }
    }

    private sealed class SettingsDialog
    {
        public CheckBox FirstCheckBox;
        public MainWindow Owner;
        public CheckBox SecondCheckBox;
        public Window Dialog;

        internal void OnFirstCheckToggled(object sender, RoutedEventArgs e)
        {
            // GetValueOrDefault maps an indeterminate (null) check state to false before the flag
            // is written.
            AppOptions.WriteFlag(FirstCheckBox.IsChecked.GetValueOrDefault());
        }

        internal void OnSecondCheckToggled(object sender, RoutedEventArgs e)
        {
            // Passes the second box's state to the owner together with a fixed true argument.
            Owner.SetAlertState(SecondCheckBox.IsChecked.GetValueOrDefault(), true);
        }

        internal async Task ApplyFirstOptionAsync()
        {
            await Owner.ChangeLocationAsync();
        }

        internal async Task ApplySecondOptionAsync()
        {
            await Owner.ShowModeDialogAsync();
        }

        internal async Task ApplyThirdOptionAsync()
        {
            await Owner.ChangeCallsignAsync();
        }

        internal async Task ApplyFourthOptionAsync()
        {
            await Owner.ShowLicenseDialogAsync();
        }

        internal async Task ApplyFifthOptionAsync()
        {
            await Owner.ShowOpacityDialogAsync();
        }

        /// <summary>
        /// The dialog closes first, and the follow-up is posted to the UI dispatcher so it runs
        /// after the current handler returns.
        /// </summary>
        internal Task CloseAndRefresh()
        {
            Dialog.Close();
            Dispatcher.UIThread.Post(RefreshMainWindow);
            return Task.CompletedTask;
        }

        internal void RefreshMainWindow()
        {
            // Calls Owner.ShowAboutDialogAsync.
            Owner.ShowAboutDialogAsync();
        }

        internal async Task ApplySixthOptionAsync()
        {
            await Owner.ShowVersionDialogAsync();
        }

        internal async Task ApplySeventhOptionAsync()
        {
            await Owner.ImportSettingsAsync();
        }

        internal async Task ApplyEighthOptionAsync()
        {
            await Owner.ShowChoiceDialogAsync();
        }

        internal Task CloseDialog()
        {
            Dialog.Close();
            return Task.CompletedTask;
        }
    }

    private sealed partial class OptionsContext
    {
        public TextBlock StatusText;
        public MainWindow Owner;
        public CheckBox ToggleCheckBox;
        public Window Dialog;

        /// <summary>
        /// Writes the status line and colour from the app's global state; an inactive state shows a
        /// single message and returns before any expiry is read.
        /// </summary>
        internal void UpdateStatus()
        {
            if (!AppState.IsActive)
            {
                StatusText.Text = Owner.language == 0 ? StringTable.LookupString1827() : StringTable.LookupString1826();
                StatusText.Foreground = Brush.Parse(StringTable.LookupString141());
                return;
            }
            // ExpiresAt is read as Unix seconds, converted to local time and formatted with the
            // user's current culture.
            string expires = DateTimeOffset.FromUnixTimeSeconds(AppState.ExpiresAt)
                .ToLocalTime()
                .ToString(StringTable.LookupString379(), CultureInfo.CurrentCulture);
            // Note the inverted test: a nonzero language takes the first branch. Each branch joins
            // a prefix, the expiry, a separator, a preview-state phrase and a suffix.
            StatusText.Text = Owner.language != 0
                ? StringTable.LookupString1828() + expires + StringTable.LookupString660()
                    + (AppState.PreviewEnabled ? StringTable.LookupString1830() : StringTable.LookupString1829())
                    + StringTable.LookupString1831()
                : StringTable.LookupString1832() + expires + StringTable.LookupString660()
                    + (AppState.PreviewEnabled ? StringTable.LookupString1834() : StringTable.LookupString1833())
                    + StringTable.LookupString1835();
            // The active state always uses this second brush string, distinct from the one used
            // for the inactive case.
            StatusText.Foreground = Brush.Parse(StringTable.LookupString140());
        }
    }
}
