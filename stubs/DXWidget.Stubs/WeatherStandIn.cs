// Stands in for the weather services of the weather alert (WeatherClient): the forecast
// /ForecastUrl<lat>ForecastUrlLongitude<lon>ForecastUrlEnd and the current observation
// /CurrentUrl<lat>CurrentUrlLongitude<lon>, answered from the entry of weather.json nearest the
// coordinates: "current" (code, temperature, humidity, wind and gust in km/h, precipitation,
// direction) and "hourly" arrays (code, gust, precipitation, instability). The forecast of an entry
// without "hourly" fails (404), while its current observation still answers.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DXWidget.Stubs;

internal sealed class WeatherStandIn(DataFolder data)
{
    private static readonly Regex ForecastPath = new(@"^/ForecastUrl(?<lat>.+?)ForecastUrlLongitude(?<lon>.+?)ForecastUrlEnd$");
    private static readonly Regex CurrentPath = new(@"^/CurrentUrl(?<lat>.+?)CurrentUrlLongitude(?<lon>.+)$");

    public Reply Forecast(string path) => Nearest(ForecastPath, path) is not { } entry || entry["hourly"] is null ? Reply.NotFound : Reply.Json(new JsonObject
    {
        ["ForecastCurrentKey"] = Pick(entry["current"], ("WeatherCodeKey", "code"), ("ForecastTemperatureKey", "temperature"), ("ForecastHumidityKey", "humidity"),
            ("ForecastWindKey", "wind"), ("ForecastGustKey", "gust"), ("ForecastPrecipitationKey", "precipitation"), ("ForecastDirectionKey", "direction")),
        ["ForecastHourlyKey"] = Pick(entry["hourly"], ("WeatherCodeKey", "code"), ("ForecastGustKey", "gust"),
            ("ForecastPrecipitationKey", "precipitation"), ("ForecastInstabilityKey", "instability"))
    });

    /// <summary>Wind in m/s; the next hour is the first hourly entry, a thunder or rain code told as its symbol.</summary>
    public Reply Current(string path)
    {
        if (Nearest(CurrentPath, path) is not { } entry)
            return Reply.NotFound;
        JsonNode? now = entry["current"], hourly = entry["hourly"];
        JsonObject details = Pick(now, ("CurrentTemperatureKey", "temperature"), ("CurrentHumidityKey", "humidity"), ("CurrentDirectionKey", "direction"));
        if (now?["wind"] is { } wind)
            details["CurrentWindKey"] = Math.Round((double)wind / 3.6, 1);
        var nextHour = new JsonObject { ["CurrentDetailsKey"] = new JsonObject { ["NextHourPrecipitationKey"] = hourly?["precipitation"]?[0]?.DeepClone() } };
        int code = (int?)hourly?["code"]?[0] ?? (int?)now?["code"] ?? 0;
        if (code is 95 or 96 or 99 or 65 or 67 or (>= 80 and <= 82))
            nextHour["NextHourSummaryKey"] = new JsonObject { ["SymbolKey"] = code >= 95 ? "ThunderSymbol" : "RainSymbol" };
        var item = new JsonObject { ["CurrentDataKey"] = new JsonObject { ["CurrentInstantKey"] = new JsonObject { ["CurrentDetailsKey"] = details }, ["NextHourKey"] = nextHour } };
        return Reply.Json(new JsonObject { ["CurrentRootKey"] = new JsonObject { ["CurrentSeriesKey"] = new JsonArray(item) } });
    }

    private JsonNode? Nearest(Regex pattern, string path)
    {
        Match match = pattern.Match(path);
        if (!match.Success || data.Read("weather.json") is not JsonArray entries)
            return null;
        double Read(string group) => double.Parse(Uri.UnescapeDataString(match.Groups[group].Value), CultureInfo.InvariantCulture);
        return entries.MinBy(entry => Geo.Km(Read("lat"), Read("lon"), (double)entry!["lat"]!, (double)entry["lon"]!));
    }

    private static JsonObject Pick(JsonNode? source, params (string To, string From)[] names)
    {
        var result = new JsonObject();
        foreach (var (to, from) in names)
            if (source?[from] is { } value)
                result[to] = value.DeepClone();
        return result;
    }
}
