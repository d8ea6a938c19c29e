/*
 * A fetched contest calendar: source name, source link, UTC generation time and contests.
 */
using System;
using System.Collections.Generic;

namespace App.Awards {
	internal sealed record ContestList(string Source, string SourceUrl, DateTimeOffset GeneratedAtUtc, IReadOnlyList<Contest> Contests);
}
