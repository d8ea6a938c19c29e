// Stands in for the solar index services of the solar report (ReportBuilder): the JSON series
// /guu /guv (solar flux), /gtx /gvc (K and A index), /gvk /gvl (sunspots), /gwf /gwg (X-ray flux)
// and the XML summary /gvv, all from solar.json: rows with a "time" and any of sfi, sunspots, a,
// k, xray (X-ray flux in W/m²). Rows whose time is still to come are left out; newest last.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace DXWidget.Stubs;

internal sealed class SolarStandIn(DataFolder data)
{
    private List<JsonObject>? Rows() => (data.Read("solar.json") as JsonArray)?.OfType<JsonObject>()
        .Select(row => (Row: row, Time: DateTimeOffset.Parse((string)row["time"]!, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal)))
        .Where(x => x.Time <= DateTimeOffset.UtcNow)
        .OrderBy(x => x.Time)
        .Select(x => x.Row)
        .ToList();

    public Reply Series(params (string Name, string Field)[] columns)
    {
        if (Rows() is not { } rows)
            return Reply.NotFound;
        var series = rows.Select(row => new JsonObject(columns.Where(c => row[c.Field] is not null)
            .Select(c => KeyValuePair.Create<string, JsonNode?>(c.Name, row[c.Field]!.DeepClone()))));
        return Reply.Json(new JsonArray([.. series.Where(item => item.Count > 0)]));
    }

    /// <summary>The newest value of each index; the X-ray flux as its class, e.g. C1.2.</summary>
    public Reply Xml()
    {
        if (Rows() is not { } rows)
            return Reply.NotFound;
        string? Newest(string field) => rows.LastOrDefault(row => row[field] is not null)?[field]?.ToString();
        var summary = new XElement("solar",
            new XElement("gvw", Newest("sfi")), new XElement("gvq", Newest("sunspots")),
            new XElement("gvy", Newest("a")), new XElement("gvz", Newest("k")),
            new XElement("gwa", XrayClass(Newest("xray"))));
        return new Reply(200, summary.ToString(), "application/xml");
    }

    private static string? XrayClass(string? flux)
    {
        if (!double.TryParse(flux, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || value <= 0)
            return null;
        (string letter, double unit) = value >= 1e-4 ? ("X", 1e-4) : value >= 1e-5 ? ("M", 1e-5) : value >= 1e-6 ? ("C", 1e-6) : value >= 1e-7 ? ("B", 1e-7) : ("A", 1e-8);
        return letter + (value / unit).ToString("0.0", CultureInfo.InvariantCulture);
    }
}
