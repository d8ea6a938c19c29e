/*
 * Collects small helpers for MainWindow that each take one item, such as a spot, band condition,
 * check box, text block, tuple or group, and return a test result, a sort key, a display string or
 * a table row, plus a few handlers that open a URL from StringTable. Band and priority tests
 * compare against StringTable entries, and the row builders format values into string arrays that
 * MainWindow.CreateRow turns into a BandCard with a color. Three small holder classes keep the
 * owner window, a dialog and an entry or outcome in public fields. Their methods use those fields,
 * so each field must be assigned before a method is called.
 */
namespace PRIDARIO.DXWidget.Mac;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using App.Strings;
using Avalonia.Controls;
using DxSpots;

public partial class MainWindow : Window
{
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Band tests use string ==, which is ordinal and case-sensitive, so a band whose text
        /// differs only in case from the table entry does not match.
        /// </summary>
        internal bool IsFirstBand(BandCondition x)
        {
            return x.Band == StringTable.doo();
        }

        internal bool IsSecondBand(BandCondition x)
        {
            return x.Band == StringTable.dcp();
        }

        internal bool IsThirdBand(BandCondition x)
        {
            return x.Band == StringTable.dcq();
        }

        internal int GetScore(Spot x)
        {
            return x.Score;
        }

        internal DateTime GetUtc(Spot x)
        {
            return x.Utc;
        }

        /// <summary>
        /// OpenUrl runs synchronously and a completed task is returned, so a caller awaiting this
        /// continues as soon as OpenUrl returns.
        /// </summary>
        internal Task ShowHelpAsync()
        {
            MainWindow.OpenUrl(StringTable.fqb());
            return Task.CompletedTask;
        }

        internal bool IsHighlighted(TextBlock x)
        {
            // The as cast yields null when the parent is missing or is not a Border, and that
            // returns false. Otherwise the brush hex text is searched for the fqc entry as a
            // case-insensitive substring, the same test ParseBandTag uses to pick Excellent.
            Border? border = x.Parent as Border;
            return border != null && MainWindow.BrushToHex(border.Background).Contains(StringTable.fqc(), StringComparison.OrdinalIgnoreCase);
        }

        internal string GetTextOrDefault(TextBlock x)
        {
            // A null Text is replaced by the dcb table entry, so the result is never null.
            return x.Text ?? StringTable.dcb();
        }

        internal bool HasText(string x)
        {
            // IsNullOrWhiteSpace is false for null, empty and all-space strings, so only strings
            // with a visible character pass.
            return !String.IsNullOrWhiteSpace(x);
        }

        /// <summary>
        /// Returns true when the band differs from dfl, the same entry ParseBandTag substitutes for
        /// a TextBlock with null Text.
        /// </summary>
        internal bool GetItemRegion((string Band, int Score, string Evidence, string Detail) score)
        {
            return score.Band != StringTable.dfl();
        }

        internal string GetItemScore((string Band, int Score, string Evidence, string Detail) score)
        {
            return score.Band;
        }

        internal bool IsCheckBoxChecked(CheckBox x)
        {
            // IsChecked is a nullable bool, so comparing with true treats both unchecked (false)
            // and indeterminate (null) as not checked.
            return x.IsChecked == true;
        }

        internal string GetCheckBoxLabel(CheckBox x)
        {
            // Null Content falls back to the dcb entry. Non-string content yields whatever its
            // ToString returns.
            return x.Content?.ToString() ?? StringTable.dcb();
        }

        internal bool IsNotBlank(string x)
        {
            return !String.IsNullOrWhiteSpace(x);
        }

        internal bool IsCheckedOption(CheckBox x)
        {
            return x.IsChecked == true;
        }

        internal string GetCheckedLabel(CheckBox x)
        {
            return x.Content?.ToString() ?? StringTable.dcb();
        }

        internal bool IsNonBlankText(string x)
        {
            return !String.IsNullOrWhiteSpace(x);
        }

        internal bool IsEnabledBox(CheckBox x)
        {
            return x.IsChecked == true;
        }

        internal bool IsTicked(CheckBox x)
        {
            return x.IsChecked == true;
        }

        internal bool IsTaggedChecked(CheckBox x)
        {
            // Both conditions must hold. GetTag casts Tag to string without a check, so it should
            // only be applied to boxes that pass this test.
            return x.IsChecked == true && x.Tag is string;
        }

        internal string GetTag(CheckBox x)
        {
            return (string)x.Tag!;
        }

        internal MainWindow.BandCard BuildRow(MainWindow.BandPathReport x)
        {
            // Builds eight columns in this order. Short path gets the fqd suffix and long path
            // does not, although both use the dno format. Distance uses the doc format followed by
            // the dod suffix.
            return MainWindow.CreateRow(
                x.Color,
                new string[]
                {
                    x.Band,
                    x.Frequency,
                    x.Call,
                    x.Entity,
                    x.ShortPath.ToString(StringTable.dno()) + StringTable.fqd(),
                    x.LongPath.ToString(StringTable.dno()),
                    x.DistanceKm.ToString(StringTable.doc()) + StringTable.dod(),
                    x.Window
                });
        }

        internal bool IsFlagged(CheckBox x)
        {
            return x.IsChecked == true;
        }

        internal bool IsTaggedCheck(CheckBox x)
        {
            return x.IsChecked == true && x.Tag is string;
        }

        internal string GetTagText(CheckBox x)
        {
            return (string)x.Tag!;
        }

        internal string DescribePeriod(Contest x)
        {
            // Produces start, fqe, end, then name and mode, each preceded by the fqf separator.
            // Both timestamps go through FormatTimestamp.
            return $"{MainWindow.FormatTimestamp(x.StartUtc)}{StringTable.fqe()}{MainWindow.FormatTimestamp(x.EndUtc)}{StringTable.fqf()}{x.Name}{StringTable.fqf()}{x.Mode}";
        }

        internal MainWindow.BandCard BuildReportRow(MainWindow.AdvisoryRow x)
        {
            // Five columns. MufMhz is rendered through FormatOptionalValue rather than a direct
            // ToString.
            return MainWindow.CreateRow(x.Color, new string[] { x.Name, MainWindow.FormatOptionalValue(x.MufMhz), x.Bands, x.Priority, x.Reason });
        }

        internal MainWindow.BandCard BuildPredictionRow(MainWindow.AntennaRecommendation x)
        {
            string color;
            // Two priority values map to dgc and two to ddr. Any other value maps to dgo,
            // including a null Priority, because == against a string is false for null. For
            // example, a Priority equal to fqj gives ddr.
            if (x.Priority == StringTable.fqg() ||
                x.Priority == StringTable.fqh())
            {
                color = StringTable.dgc();
            }
            else if (x.Priority == StringTable.fqi() ||
                x.Priority == StringTable.fqj())
            {
                color = StringTable.ddr();
            }
            else
            {
                color = StringTable.dgo();
            }
            return MainWindow.CreateRow(
               color,
               new string[]
               {
                   x.Priority,
                   x.Band,
                   x.Score.ToString(CultureInfo.InvariantCulture),
                   x.Angle,
                   x.HeightLambda,
                   x.Reach,
                   x.Test,
                   x.Why
               });
        }

        internal double GetWidth(MainWindow.AxisLabel x)
        {
            return x.Width;
        }

        internal int GetRankScore(MainWindow.HfCondition x)
        {
            return x.Score;
        }

        internal bool HasFilter(FilterSet x)
        {
            // The only filter rejected is a null one.
            return x != null;
        }

        internal bool IsKnownCallsign(Spot x)
        {
            // True when the callsign is not on CallsignBlocklist. After CloseAndClearAsync adds a
            // call, spots from that call fail this test.
            return !CallsignBlocklist.IsListed(x.Callsign);
        }

        internal int ReadScore(Spot x)
        {
            return x.Score;
        }

        internal DateTime ReadUtc(Spot x)
        {
            return x.Utc;
        }

        /// <summary>
        /// Several names here, such as GetItemRegion, GetItemScore, GetBandText, GetScoreLabel and
        /// GetScoreCount, are overloads with different return types. The tuple or item type of the
        /// argument decides which body runs.
        /// </summary>
        internal bool GetItemRegion((string Name, BandState State) band)
        {
            return band.State != BandState.Unknown;
        }

        internal bool IsColorHighlight(MainWindow.BandPathReport x)
        {
            // Unlike the band tests, this color match ignores case.
            return x.Color.Equals(StringTable.dgc(), StringComparison.OrdinalIgnoreCase);
        }

        internal bool GetBandText((string Band, int Score, string Evidence, string Detail) score)
        {
            // The threshold is strict: a score of 20 gives false and 21 gives true.
            return score.Score > 20;
        }

        internal bool GetItemScore((string Name, BandState State) band)
        {
            return band.State != BandState.Unknown;
        }

        internal string GetBandText((string Name, BandState State) band)
        {
            return MainWindow.EnsureSuffix(band.Name);
        }

        internal bool GetScoreLabel((string Name, BandState State) band)
        {
            // True for every state except Excellent, Unknown included.
            return band.State != BandState.Excellent;
        }

        internal string GetScoreLabel((string Band, int Score, string Evidence, string Detail) score)
        {
            return score.Band;
        }

        internal int GetScoreCount((string Band, int Score, string Evidence, string Detail) score)
        {
            return score.Score;
        }

        internal bool IsNotUnknownCallsign(Spot x)
        {
            return !CallsignBlocklist.IsListed(x.Callsign);
        }

        internal int GetItemRegion((string Color, string Short, string Long, string Distance, string Az, string Local, int Score, string DxBand, string OrigBand) row)
        {
            // Rows are ranked by RankOfStatus applied to DxBand, while the two overloads below key
            // on Score.
            return MainWindow.RankOfStatus(row.DxBand);
        }

        internal int GetItemScore((string Color, string Short, string Long, string Distance, string Az, string Local, int Score, string DxBand, string OrigBand) row)
        {
            return row.Score;
        }

        internal int GetBandText((string Color, string Short, string Long, string Distance, string Az, string Local, int Score, string DxBand, string OrigBand) row)
        {
            return row.Score;
        }

        internal bool HasScoreName((string Band, int Score, string Evidence, string Detail) score)
        {
            return score.Band != StringTable.dfl();
        }

        internal int GetPrioritySort(MainWindow.AdvisoryRow x)
        {
            return x.PrioritySort;
        }

        internal double GetMufMhz(MainWindow.AdvisoryRow x)
        {
            return x.MufMhz;
        }

        internal int GetRawScore(MainWindow.HfCondition x)
        {
            return x.Score;
        }

        internal int GetDisplayScore(MainWindow.HfCondition x)
        {
            return x.Score;
        }

        internal string FormatRank(MainWindow.HfCondition x)
        {
            return $"{x.Name}{StringTable.dgm()}{x.Score}{StringTable.dio()}";
        }

        internal bool IsActiveTargetBand(BandCondition x)
        {
            // Excellent is required first and the band must be one of four entries. doo and dcp
            // are the same entries IsFirstBand and IsSecondBand match, so a non-excellent band
            // never passes whatever its name.
            return x.State == BandState.Excellent && (x.Band == StringTable.doo() || (x.Band == StringTable.dcp() || x.Band == StringTable.dov()) || x.Band == StringTable.don());
        }

        internal bool IsActiveLowBand(BandCondition x)
        {
            return x.State == BandState.Excellent && (x.Band == StringTable.dog() || x.Band == StringTable.dom());
        }

        internal bool IsActiveAltBand(BandCondition x)
        {
            return x.State == BandState.Excellent && (x.Band == StringTable.dkn() || x.Band == StringTable.dko());
        }

        internal int GetScoreNumber((string Band, int Score, string Evidence, string Detail) item)
        {
            return item.Score;
        }

        internal int GetScoreRegion((string Band, int Score, string Evidence, string Detail) item)
        {
            return MainWindow.GetBandNumber(item.Band);
        }

        internal bool IsNumericChar(char x)
        {
            // Char.IsDigit accepts Unicode decimal digits beyond ASCII 0–9. Both '.' and ','
            // count, so decimal text in either separator style is kept.
            return Char.IsDigit(x) || x == '.' || x == ',';
        }

        internal string FormatScore((string Band, int Score, string Evidence, string Detail) score)
        {
            return $"{MainWindow.FormatBandLabel(score.Band)}{StringTable.dgm()}{score.Score}{StringTable.dio()}";
        }

        internal int GetItemRegion((Spot Spot, string Block) item)
        {
            return MainWindow.RankOfStatus(item.Block);
        }

        internal int GetItemScore((Spot Spot, string Block) item)
        {
            return item.Spot.Score;
        }

        internal BandCondition GetScoreCount((string Name, BandState State) band)
        {
            // The name is passed through NormalizeSuffix, and dcb is used as the third constructor
            // argument.
            return new BandCondition(MainWindow.NormalizeSuffix(band.Name), band.State, StringTable.dcb());
        }

        internal (string Band, BandState State) ParseBandTag(TextBlock x)
        {
            // Null text becomes dfl, and a parent that is not a Border gives dcb as the fill.
            string band = x.Text ?? StringTable.dfl();
            string fill = x.Parent is Border border ? MainWindow.BrushToHex(border.Background) : StringTable.dcb();
            // fqc is tested before fqk, so a fill containing both yields Excellent. A fill
            // containing neither yields Unknown.
            BandState state = fill.Contains(StringTable.fqc(), StringComparison.OrdinalIgnoreCase) ? BandState.Excellent :
                fill.Contains(StringTable.fqk(), StringComparison.OrdinalIgnoreCase) ? BandState.Poor : BandState.Unknown;
            return (band, state);
        }

        internal Task ShowWarningAsync()
        {
            // ShowWarningAsync and ShowErrorAsync open the same fql entry.
            MainWindow.OpenUrl(StringTable.fql());
            return Task.CompletedTask;
        }

        internal Task ShowErrorAsync()
        {
            MainWindow.OpenUrl(StringTable.fql());
            return Task.CompletedTask;
        }

        internal bool IsInvalid(FeedResult x)
        {
            return !x.Ok;
        }

        internal bool IsSeparatorChar(char x)
        {
            // Letters, digits, '-' and '/' are part of a token, and anything else separates. For
            // example, a space or comma gives true, and '/' gives false.
            return !(Char.IsLetterOrDigit(x) || x == '-' || x == '/');
        }

        internal IEnumerable<string> GetBands(FilterSet x)
        {
            return x.Bands;
        }

        internal IEnumerable<string> GetModes(FilterSet x)
        {
            return x.Modes;
        }

        internal bool IsNonBlankValue(string x)
        {
            return !String.IsNullOrWhiteSpace(x);
        }

        internal string NormalizeKey(string x)
        {
            // Trim removes outer whitespace and ToUpperInvariant uppercases independent of
            // culture, so " ab1 " becomes "AB1".
            return x.Trim().ToUpperInvariant();
        }

        internal int CountGroup(IGrouping<string, string> x)
        {
            // Enumerable.Count enumerates the group each time it is called. FormatGroup therefore
            // counts again rather than reusing this result.
            return Enumerable.Count(x);
        }

        internal string GetGroupKey(IGrouping<string, string> x)
        {
            return x.Key;
        }

        internal string FormatGroup(IGrouping<string, string> x)
        {
            return $"{x.Key}{StringTable.fqm()}{Enumerable.Count(x)}{StringTable.djv()}";
        }

        internal bool HasNonBlankInput(string x)
        {
            return !String.IsNullOrWhiteSpace(x);
        }

        internal string NormalizeInput(string x)
        {
            return x.Trim().ToUpperInvariant();
        }

        internal int CountGroupItems(IGrouping<string, string> x)
        {
            return Enumerable.Count(x);
        }

        internal string ReadGroupKey(IGrouping<string, string> x)
        {
            return x.Key;
        }

        internal string FormatGroupLabel(IGrouping<string, string> x)
        {
            return $"{x.Key}{StringTable.fqm()}{Enumerable.Count(x)}{StringTable.djv()}";
        }

        /// <summary>
        /// These notices return void, so callers cannot await them. Each opens a different table
        /// entry through OpenUrl.
        /// </summary>
        internal void ShowRestartNotice()
        {
            MainWindow.OpenUrl(StringTable.fqn());
        }

        internal void ShowSaveNotice()
        {
            MainWindow.OpenUrl(StringTable.fqo());
        }

        internal void ShowLoadNotice()
        {
            MainWindow.OpenUrl(StringTable.fqp());
        }

        internal void ShowClearNotice()
        {
            MainWindow.OpenUrl(StringTable.fqq());
        }

        internal void ShowAboutNotice()
        {
            MainWindow.OpenUrl(StringTable.fqa());
        }

        internal Task ShowExitAsync()
        {
            MainWindow.OpenUrl(StringTable.fqr());
            return Task.CompletedTask;
        }

        internal async Task StartResetAsync()
        {
            // The copy is awaited, so any exception from CopyTextAsync surfaces in the task this
            // method returns.
            await MainWindow.CopyTextAsync(ClientInfo.ClientId);
        }
    }

    /// <summary>
    /// Entry, Dialog and Owner are public fields set by the creator. Each method dereferences them,
    /// so all the fields it uses must be assigned before it runs.
    /// </summary>
    private sealed class CloseDialogHandler
    {
        public Spot Entry;

        public Window Dialog;

        public MainWindow Owner;

        internal Task CloseAndClearAsync()
        {
            // The callsign is added to the blocklist before the dialog closes, and the spot is not
            // passed to SelectSpotAsync.
            CallsignBlocklist.AddCall(this.Entry.Callsign);
            this.Dialog.Close();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The dialog closes first, and only then is the entry passed to SelectSpotAsync. So
        /// any window that the response handling opens is not stacked on top of this dialog.
        /// </summary>
        internal async Task CloseAsync()
        {
            this.Dialog.Close();
            // Selection is awaited, so the returned task finishes only after SelectSpotAsync
            // completes.
            await this.Owner.SelectSpotAsync(this.Entry);
        }

        internal Task CloseDialogAsync()
        {
            // This only closes the dialog. The entry is neither blocked nor selected.
            this.Dialog.Close();
            return Task.CompletedTask;
        }
    }

    private sealed class MessageDispatchClosure
    {
        public MainWindow Owner;

        public ActivationResult Outcome;

        /// <summary>
        /// Being async void, this returns to its caller at the first await that does not finish
        /// synchronously. No task is available to observe completion or errors.
        /// </summary>
        internal async void ShowResult()
        {
            this.Owner.UpdateConnectionStatus();
            // The connection status is refreshed before the message appears. On failure the title
            // depends on language. For example, Success false with language 1 uses hcy, and
            // success always uses hda.
            await this.Owner.ShowMessageAsync(this.Outcome.Success ? StringTable.hda() : this.Owner.language == 0 ? StringTable.hcz() : StringTable.hcy(), this.Outcome.Message);
        }
    }

    private sealed partial class AsyncCommands
    {
        /// <summary>
        /// Holds the owning MainWindow and a dialog Window in public fields, assigned by whoever
        /// creates the instance.
        /// </summary>
        public MainWindow Owner;

        public Window Dialog;
    }
}
