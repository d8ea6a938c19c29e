namespace DxSpots;

/// <summary>
/// The display language. English is 0 and the toggle switches between English and German; the
/// other names are those two values as some files name them. Compact is a mode of its own.
/// </summary>
internal enum DisplayLanguage
{
    English = 0,
    German = 1,
    French = English,
    de = German,
    Japanese = German,
    Fr = German,
    Compact = 2,
}
