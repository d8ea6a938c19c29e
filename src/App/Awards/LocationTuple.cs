namespace App.Awards;

/// <summary>
/// The saved location as written to its file: the property names are the keys that
/// LocationResolver reads back (Constants.ffy, ffz and ffl).
/// </summary>
internal sealed record LocationTuple<T1, T2, T3>(T1 ffy, T2 ffz, T3 ffl);
