namespace App.Awards;

/// <summary>
/// Units for weather texts: metric by default, otherwise imperial.
/// </summary>
internal enum UnitSystem
{
    Metric,
    Imperial,
}
