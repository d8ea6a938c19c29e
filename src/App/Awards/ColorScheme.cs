/*
 * Immutable record pairing the color text for UTC with the color text for callsign.
 */
namespace App.Awards;

internal sealed record ColorScheme(string UtcColor, string CallsignColor);
