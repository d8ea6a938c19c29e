/*
 * Declares private immutable records nested in the main window that group per-band path figures
 * and antenna setup, candidate and recommendation values, compared by value rather than by
 * reference.
 */
using Avalonia.Controls;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    private sealed record BandTriple(string Call, string Entity, string Grid);
    private sealed record BandPathReport(string Band, string Frequency, string Call, string Entity, int ShortPath, int LongPath, int DistanceKm, string Window, string Color);
    private sealed record AntennaSetup(string Antenna, string Height, string Power, string Mode, string Site);
    private sealed record AntennaRecommendation(string Priority, string Band, int Score, string Angle, string HeightLambda, string Reach, string Test, string Why, int Efficiency, int EffectivePower);
    /// <summary>
    /// Carries the recommendation's fields except Priority, Band and Why, though its positional
    /// order puts Reach and Test before HeightLambda.
    /// </summary>
    private sealed record AntennaCandidate(int Score, string Angle, string Reach, string Test, string HeightLambda, int Efficiency, int EffectivePower);
}
