/*
 * Holds a solar and HF propagation snapshot: flux, sunspot, A, K and X-ray values with their state
 * strings, a source, an update time, a MUF value and per-band statuses. ComputeConditionScore
 * turns flux and sunspot text into a clamped score. CreateDefault fills every field from
 * constants, stamped with the local time, as a placeholder until fetched data replaces it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace App.Awards;

/// <summary>SFI・SN・A・Kと短波バンド状態</summary>
internal sealed record PropagationReport(
    string Sfi,
    string SunspotNumber,
    string A,
    string K,
    string Xray,
    string HfSummary,
    string HfColor,
    string SfiState,
    string SnState,
    string AState,
    string KState,
    string XrayState,
    string Source,
    string Updated,
    string Muf,
    IReadOnlyList<BandStatus> Bands) {
    /// <summary>広域指標から昼側の大まかな経路品質を推定する</summary>
    public static string ComputeConditionScore(string solarFlux, string sunspots) {
        // Unparseable text becomes NaN, so each index can be missing on its own.
        var flux = ParseNumber(solarFlux);
        var spots = ParseNumber(sunspots);
        // Only when both indices fail to parse is no score produced.
        if (double.IsNaN(flux) && double.IsNaN(spots)) return Constants.dgu();
        double score = 14;

        // Each index adds a bounded amount to a base of 14. For flux 150 and spots 56:
        // (150-70)/5.5 ≈ 14.55 (within -5..18), and 56/28 = 2 (within 0..8), so the score is 14 +
        // 14.55 + 2 ≈ 30.55.
        if (!double.IsNaN(flux)) score += Math.Clamp((flux - 70) / 5.5, -5, 18);
        if (!double.IsNaN(spots)) score += Math.Clamp(spots / 28, 0, 8);
        // The total is clamped to 8..48 and formatted with the invariant culture, so the decimal
        // separator does not follow the user's locale.
        return Math.Clamp(score, 8, 48).ToString(Constants.dgy(), CultureInfo.InvariantCulture);
    }

    /// <summary>ネットワーク取得前に表示するローカル推定</summary>
    public static PropagationReport CreateDefault(DisplayLanguage language) => new(
        Constants.epn(),
        Constants.epo(),
        Constants.epp(),
        Constants.epq(),
        Constants.epr(),
        language == DisplayLanguage.Japanese ? Constants.ept() : Constants.eps(),
        Constants.epu(),
        Constants.dhz(),
        Constants.dhz(),
        Constants.dib(),
        Constants.dib(),
        Constants.did(),
        Constants.epv(),
        DateTime.Now.ToString(Constants.dqq(), CultureInfo.InvariantCulture),
        Constants.epw(),
        [
            new BandStatus(Constants.dlt(), BandState.Maybe, Constants.ddk()),
            new BandStatus(Constants.dlu(), BandState.Maybe, Constants.ddk()),
            new BandStatus(Constants.dlw(), BandState.Maybe, Constants.ddk()),
            new BandStatus(Constants.dpp(), BandState.Maybe, Constants.ddk()),
            new BandStatus(Constants.dpx(), BandState.Open, Constants.ddk())
        ]);

    /// <summary>
    /// One constant is replaced with another before parsing with invariant float rules. Any failure
    /// yields NaN rather than throwing.
    /// </summary>
    private static double ParseNumber(string text) => double.TryParse(text.Replace(Constants.dim(), Constants.din()), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN;
}
