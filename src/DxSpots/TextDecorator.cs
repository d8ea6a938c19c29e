/*
 * Wraps a value between two table strings, and in Compact mode swaps two particular table values
 * for substitutes; other modes and other values pass through unchanged.
 */
using App.Strings;

namespace DxSpots;

static class TextDecorator
{
    public static string Decorate(DisplayLanguage mode, string value, string extra)
    {
        return StringTable.LookupString929() + value + StringTable.LookupString930();
    }

    public static string ResolveValue(DisplayLanguage mode, string value)
    {
        // Any mode other than Compact returns the value untouched.
        if (mode != DisplayLanguage.Compact)
            return value;

        if (value == StringTable.LookupString524())
            return StringTable.LookupString931();

        if (value == StringTable.LookupString685())
            return StringTable.LookupString400();

        return value;
    }
}
