// Stands in for the contest calendar (ContestFetcher, /gwz): the contests of contests.json
// ("source", "sourceUrl", "contests" with name, start, end, mode, bands, url) whose end is still to
// come, soonest first, with the time of the answer.
using System.Globalization;
using System.Text.Json.Nodes;

namespace DXWidget.Stubs;

internal sealed class ContestStandIn(DataFolder data)
{
    public Reply Upcoming()
    {
        if (data.Read("contests.json") is not JsonObject calendar)
            return Reply.NotFound;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        var contests = (calendar["contests"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(contest => Date(contest["end"]) > now)
            .OrderBy(contest => Date(contest["start"]))
            .Select(contest => new JsonObject
            {
                ["fde"] = contest["name"]?.DeepClone(), ["fdf"] = contest["start"]?.DeepClone(), ["fdg"] = contest["end"]?.DeepClone(),
                ["mode"] = contest["mode"]?.DeepClone(), ["fdi"] = contest["bands"]?.DeepClone(), ["fdj"] = contest["url"]?.DeepClone()
            });
        return Reply.Json(new JsonObject
        {
            ["fcy"] = calendar["source"]?.DeepClone(),
            ["fda"] = calendar["sourceUrl"]?.DeepClone(),
            ["fdc"] = now.ToString("o", CultureInfo.InvariantCulture),
            ["fdd"] = new JsonArray([.. contests])
        });
    }

    private static DateTimeOffset Date(JsonNode? value) =>
        DateTimeOffset.TryParse((string?)value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date) ? date : DateTimeOffset.MinValue;
}
