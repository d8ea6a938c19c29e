/*
 * Pairs a band collection with a mode collection, as BandModeStore.LoadSettings builds them. It
 * keeps the given references without copying or checking them.
 */
using System.Collections.Generic;

namespace App.Awards;

internal sealed class BandModeFilter
{
    private readonly IReadOnlyCollection<string> bands;
    private readonly IReadOnlyCollection<string> modes;

    public BandModeFilter(IReadOnlyCollection<string> bands, IReadOnlyCollection<string> modes)
    {
        this.bands = bands;
        this.modes = modes;
    }

    public IReadOnlyCollection<string> Bands => bands;

    public IReadOnlyCollection<string> Modes => modes;
}
