using System;
using Avalonia.Controls;

namespace PRIDARIO.DXWidget.Mac;

public partial class MainWindow : Window
{
    private const double EarthRadiusKm = 6371.0;

    /// <summary>
    /// The centre of a Maidenhead locator: a field (two letters A-R), then optional square (two
    /// digits) and subsquare (two letters A-X). Decoding stops at the first pair that is not valid,
    /// so "JN48" gives the centre of that square.
    /// </summary>
    private static (double Latitude, double Longitude) FromMaidenheadGrid(string grid)
    {
        string text = (grid ?? string.Empty).Trim().ToUpperInvariant();
        double longitude = -180.0, latitude = -90.0, width = 360.0, height = 180.0;
        (char First, char Last, int Steps)[] levels = [('A', 'R', 18), ('0', '9', 10), ('A', 'X', 24)];
        for (int level = 0; level < levels.Length && text.Length >= level * 2 + 2; level++)
        {
            char lon = text[level * 2], lat = text[level * 2 + 1];
            var (first, last, steps) = levels[level];
            if (lon < first || lon > last || lat < first || lat > last)
            {
                break;
            }
            width /= steps;
            height /= steps;
            longitude += (lon - first) * width;
            latitude += (lat - first) * height;
        }
        return (latitude + height / 2, longitude + width / 2);
    }

    /// <summary>
    /// The six-character locator (field, square, subsquare) of a position.
    /// </summary>
    private static string ToMaidenheadGrid(double latitude, double longitude)
    {
        double lon = Math.Clamp(longitude + 180.0, 0, 359.999999);
        double lat = Math.Clamp(latitude + 90.0, 0, 179.999999);
        return string.Concat(
            (char)('A' + (int)(lon / 20)), (char)('A' + (int)(lat / 10)),
            (char)('0' + (int)(lon % 20 / 2)), (char)('0' + (int)(lat % 10)),
            (char)('a' + (int)(lon % 2 * 12)), (char)('a' + (int)(lat % 1 * 24)));
    }

    /// <summary>
    /// The initial great-circle bearing from the first point to the second, 0 to 360 degrees.
    /// </summary>
    private static double CalculateBearing(double latitude1, double longitude1, double latitude2, double longitude2)
    {
        double phi1 = DegreesToRadians(latitude1), phi2 = DegreesToRadians(latitude2);
        double deltaLambda = DegreesToRadians(longitude2 - longitude1);
        double y = Math.Sin(deltaLambda) * Math.Cos(phi2);
        double x = Math.Cos(phi1) * Math.Sin(phi2) - Math.Sin(phi1) * Math.Cos(phi2) * Math.Cos(deltaLambda);
        return (Math.Atan2(y, x) * 180.0 / Math.PI + 360.0) % 360.0;
    }

    /// <summary>
    /// The great-circle distance in kilometres (haversine).
    /// </summary>
    private static double CalculateDistance(double latitude1, double longitude1, double latitude2, double longitude2)
    {
        double deltaPhi = DegreesToRadians(latitude2 - latitude1);
        double deltaLambda = DegreesToRadians(longitude2 - longitude1);
        double a = Math.Pow(Math.Sin(deltaPhi / 2), 2)
            + Math.Cos(DegreesToRadians(latitude1)) * Math.Cos(DegreesToRadians(latitude2)) * Math.Pow(Math.Sin(deltaLambda / 2), 2);
        return 2 * EarthRadiusKm * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
    }

    private static double DegreesToRadians(double degrees) => degrees * Math.PI / 180.0;

    /// <summary>
    /// The usable frequency at a place and time: the report's MUF at local noon, falling to half
    /// of it at local midnight (local solar time from the longitude). A MUF that does not parse
    /// gives NaN.
    /// </summary>
    private static FrequencyColor ComputeForecast(SolarData solar, GeoLocation location, DateTime utc)
    {
        double localHour = (utc.TimeOfDay.TotalHours + location.Longitude / 15.0 + 24.0) % 24.0;
        double daylight = 0.75 + 0.25 * Math.Cos((localHour - 12.0) / 12.0 * Math.PI);
        return new FrequencyColor(Math.Round(ParseInvariantDouble(solar.Muf) * daylight, 1), solar.HfColor);
    }
}
