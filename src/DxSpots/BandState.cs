namespace DxSpots;

/// <summary>
/// A band's condition. Open, Excellent and Good are one state, as are Marginal, Maybe and Fair;
/// the files name each state by the word they show.
/// </summary>
internal enum BandState
{
    Unknown = 0,
    Good = 1,
    Fair = 2,
    Poor = 3,
    Open = Good,
    Excellent = Good,
    Marginal = Fair,
    Maybe = Fair,
}
