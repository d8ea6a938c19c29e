/*
 * Declares the small immutable records the main window passes around for axis labels, band cards,
 * HF condition boxes, advisory rows, tiles and band frequencies. Only AdvisoryRow computes
 * anything: a numeric rank taken from its Priority text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace PRIDARIO.DXWidget.Mac;


public partial class MainWindow : Window
{
    private readonly partial record struct FrequencyColor;

    private sealed record AxisLabel(string Title, double Width);

    private sealed record BandCard(IReadOnlyList<string> Cells, string Color);

    private sealed record HfCondition(string Code, string Name, double X, double Y, double Width, double Height, int Score);

    private sealed record AdvisoryRow(string Code, string Name, double MufMhz, string Bands, string Priority, string Reason, string Color)
    {
        /// <summary>
        /// Tests run in order and are case-insensitive substring matches, so the first hit wins:
        /// "EPIC 10M" ranks 3, not 2, and text matching none ranks 1.
        /// </summary>
        public int PrioritySort => Priority.Contains("BAND UP", StringComparison.OrdinalIgnoreCase) || Priority.Contains("BANDUP", StringComparison.OrdinalIgnoreCase) ? 4 :
            Priority.Contains("EPIC", StringComparison.OrdinalIgnoreCase) || Priority.Contains("64M", StringComparison.OrdinalIgnoreCase) ? 3 :
            Priority.Contains("10M", StringComparison.OrdinalIgnoreCase) || Priority.Contains("10 M", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
    }
    /// <summary>
    /// Bundles a tile's display text and advice with the advisory rows behind it.
    /// </summary>
    private sealed record TileModel(string TileText, string BandAdvice, IReadOnlyList<AdvisoryRow> Rows);
    private sealed record BandInfo(string Band, string Frequency);
}
