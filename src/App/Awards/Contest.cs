/*
 * One contest's name, UTC start and end, mode, bands and rules link.
 */
using System;

namespace App.Awards {
	internal sealed record Contest(string Name, DateTimeOffset StartUtc, DateTimeOffset EndUtc, string Mode, string Bands, string RulesUrl);
}
