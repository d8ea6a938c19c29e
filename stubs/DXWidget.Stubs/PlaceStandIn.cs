// Stands in for the location services (LocationResolver), from places.json: entries with "name",
// "country", "lat", "lon" and an optional "ip" list. The address lookups /hay, /hbe and /hbb answer
// the place whose "ip" list holds the caller's address. The place searches
// /hbh<language>hbi<query>[hbj<country>] and /hbm<query>hbn<language>hbo[hbp<country>] answer the
// places whose name the query holds (case-insensitive); a country filter that is not a two-letter
// code is not applied.
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DXWidget.Stubs;

internal sealed class PlaceStandIn(DataFolder data)
{
    private static readonly Regex ListPath = new(@"^/hbh.*?hbi(?<query>.*?)(?:hbj(?<country>.*))?$");
    private static readonly Regex ResultsPath = new(@"^/hbm(?<query>.*?)hbn.*?hbo(?:hbp(?<country>.*))?$");

    public Reply ByAddress(string path, IPAddress caller)
    {
        string address = (caller.IsIPv4MappedToIPv6 ? caller.MapToIPv4() : caller).ToString();
        if ((data.Read("places.json") as JsonArray)?.OfType<JsonObject>()
                .FirstOrDefault(p => p["ip"] is JsonArray ips && ips.Any(ip => (string?)ip == address)) is not { } place)
            return Reply.NotFound;
        var answer = new JsonObject { ["ffy"] = place["lat"]!.DeepClone(), ["ffz"] = place["lon"]!.DeepClone(), ["ffl"] = Name(place) };
        if (path == "/hbe")
            answer["hbf"] = true;
        if (path == "/hbb")
            answer["hbc"] = $"{answer["ffy"]},{answer["ffz"]}";
        return Reply.Json(answer);
    }

    /// <summary>The search answering a list; the place's type names the address key that holds its name.</summary>
    public Reply SearchList(string path) => Search(ListPath, path, place => new JsonObject
    {
        ["hbk"] = place["lat"]!.DeepClone(), ["hbl"] = place["lon"]!.DeepClone(), ["ffh"] = "ffi",
        ["ffo"] = new JsonObject { ["ffi"] = Name(place), ["fff"] = Country(place) }, ["ffs"] = $"{Name(place)}, {Country(place)}"
    }, list => list);

    public Reply SearchResults(string path) => Search(ResultsPath, path, place => new JsonObject
    {
        ["ffy"] = place["lat"]!.DeepClone(), ["ffz"] = place["lon"]!.DeepClone(), ["fde"] = Name(place), ["fff"] = Country(place)
    }, list => new JsonObject { ["hbq"] = list });

    private Reply Search(Regex pattern, string path, Func<JsonObject, JsonObject> describe, Func<JsonArray, JsonNode> wrap)
    {
        Match match = pattern.Match(path);
        if (!match.Success || data.Read("places.json") is not JsonArray places)
            return Reply.NotFound;
        string query = Uri.UnescapeDataString(match.Groups["query"].Value).Trim();
        string country = Uri.UnescapeDataString(match.Groups["country"].Value);
        IEnumerable<JsonObject> found = places.OfType<JsonObject>()
            .Where(place => country.Length != 2 || Country(place).Equals(country, StringComparison.OrdinalIgnoreCase))
            .Where(place => query.Contains(Name(place), StringComparison.OrdinalIgnoreCase));
        return Reply.Json(wrap(new JsonArray([.. found.Select(describe)])));
    }

    private static string Name(JsonObject place) => (string?)place["name"] ?? "";

    private static string Country(JsonObject place) => (string?)place["country"] ?? "";
}

internal static class Geo
{
    /// <summary>Great-circle distance in km.</summary>
    public static double Km(double lat1, double lon1, double lat2, double lon2)
    {
        double rad = Math.PI / 180;
        double a = Math.Pow(Math.Sin((lat2 - lat1) * rad / 2), 2) + Math.Cos(lat1 * rad) * Math.Cos(lat2 * rad) * Math.Pow(Math.Sin((lon2 - lon1) * rad / 2), 2);
        return 12742 * Math.Asin(Math.Sqrt(a));
    }
}
