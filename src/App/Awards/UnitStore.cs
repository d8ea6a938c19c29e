/*
 * Holds the temperature and distance unit choices in a JSON file and uses them to format numbers
 * and to rewrite measurements found in free text. LoadUnits reduces each stored value to one of
 * two choices, defaulting to Celsius and metric. Every formatting method calls LoadUnits again, so
 * a saved change takes effect on the next call. ConvertUnitsInText runs two regular-expression
 * passes, temperatures first and then distances over the already rewritten text. Each match is
 * converted through Celsius or kilometres before being written in the chosen unit.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace App.Awards;

internal static class UnitStore
{
    public static (string TemperatureUnit, string DistanceUnit) LoadUnits()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return (Constants.TemperatureCelsius(), Constants.DistanceMetric());
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(_filePath));
            var root = doc.RootElement;
            // Stored values are trimmed and lowercased before comparison. Any value other than
            // Fahrenheit or imperial becomes Celsius or metric, so a hand-edited file cannot
            // produce a third unit.
            var temperature = root.TryGetProperty(Constants.TemperatureUnitKey(), out var temperatureElement)
                ? temperatureElement.ToString().Trim().ToLowerInvariant()
                : Constants.TemperatureCelsius();
            var distance = root.TryGetProperty(Constants.DistanceUnitKey(), out var distanceElement)
                ? distanceElement.ToString().Trim().ToLowerInvariant()
                : Constants.DistanceMetric();

            return (
                temperature == Constants.TemperatureFahrenheit() ? Constants.TemperatureFahrenheit() : Constants.TemperatureCelsius(),
                distance == Constants.DistanceImperial() ? Constants.DistanceImperial() : Constants.DistanceMetric());
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
            return (Constants.TemperatureCelsius(), Constants.DistanceMetric());
        }
    }

    public static void SaveUnits(string temperatureUnit, string distanceUnit)
    {
        try
        {
            Directory.CreateDirectory(AppLog.LogFolder);
            // Input is compared ignoring case, and the matching constant is written. Any casing of
            // the Fahrenheit or imperial value is therefore stored in one form, and anything else
            // is stored as Celsius or metric.
            var payload = new Dictionary<string, object>
            {
                [Constants.TemperatureUnitKey()] = temperatureUnit.Equals(Constants.TemperatureFahrenheit(), StringComparison.OrdinalIgnoreCase) ? Constants.TemperatureFahrenheit() : Constants.TemperatureCelsius(),
                [Constants.DistanceUnitKey()] = distanceUnit.Equals(Constants.DistanceImperial(), StringComparison.OrdinalIgnoreCase) ? Constants.DistanceImperial() : Constants.DistanceMetric()
            };

            File.WriteAllText(_filePath, JsonSerializer.Serialize(payload, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
        }
        catch (Exception ex)
        {
            ConditionsCache.LogError(ex);
        }
    }

    public static string FormatUnitLabel(DisplayLanguage language)
    {
        var units = LoadUnits();
        var temperatureSuffix = units.TemperatureUnit == Constants.TemperatureFahrenheit() ? Constants.FahrenheitSuffix() : Constants.CelsiusSuffix();
        var distanceSuffix = units.DistanceUnit == Constants.DistanceImperial() ? Constants.DistanceImperial() : Constants.KilometerSuffix();
        var label = language == DisplayLanguage.English ? Constants.UnitsLabelEnglish() : Constants.UnitsLabelGerman();
        return $"{label}{Constants.UnitsLabelSeparator()}{temperatureSuffix}{Constants.UnitSeparator()}{distanceSuffix}";
    }

    public static string FormatTemperature(double celsius)
    {
        var fahrenheit = LoadUnits().TemperatureUnit == Constants.TemperatureFahrenheit();
        var suffix = fahrenheit ? Constants.FahrenheitSuffix() : Constants.CelsiusSuffix();

        // NaN yields the missing-value marker directly followed by the suffix, without the value
        // separator.
        if (double.IsNaN(celsius))
        {
            return Constants.MissingValue() + suffix;
        }

        // Example: 20 °C with Fahrenheit selected gives 20 * 9 / 5 + 32 = 68 before one-decimal
        // formatting.
        var value = fahrenheit ? (celsius * 9 / 5 + 32) : celsius;
        return $"{value.ToString(Constants.OneDecimalFormat())}{Constants.ValueUnitSeparator()}{suffix}";
    }

    public static string FormatDistance(double km)
    {
        var imperial = LoadUnits().DistanceUnit == Constants.DistanceImperial();
        // One kilometre is 0.621371 miles, so 10 km with imperial selected becomes 6.21371 before
        // formatting.
        var value = imperial ? (km * 0.621371) : km;
        return $"{value.ToString(Constants.OneDecimalFormat())}{Constants.ValueUnitSeparator()}{(imperial ? Constants.DistanceImperial() : Constants.KilometerSuffix())}";
    }

    public static string ConvertUnitsInText(string? value)
    {
        // Null, empty or whitespace input is returned as it came, without reading the unit file.
        if (string.IsNullOrWhiteSpace(value))
        {
            return value!;
        }

        // The units are read once here and shared by both replacement passes.
        var units = LoadUnits();

        var updated = Regex.Replace(
            value,
            Constants.TemperaturePattern(),
            match =>
            {
                // Commas become dots before invariant parsing, so "21,5" reads as 21.5; a value
                // that still fails to parse leaves the match unchanged.
                if (!double.TryParse(match.Groups[Constants.ValueGroupName()].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var raw))
                {
                    return match.Value;
                }

                // A Fahrenheit match is first brought to Celsius, for example 68 gives (68 - 32) *
                // 5 / 9 = 20. It is then written in whichever unit is selected.
                var celsius = match.Groups[Constants.UnitGroupName()].Value.Equals(Constants.FahrenheitUnitText(), StringComparison.OrdinalIgnoreCase)
                    ? (raw - 32) * 5 / 9
                    : raw;

                return units.TemperatureUnit == Constants.TemperatureFahrenheit()
                    ? $"{(celsius * 9 / 5 + 32).ToString(Constants.OneDecimalFormat())}{Constants.FahrenheitResultSuffix()}"
                    : $"{celsius.ToString(Constants.OneDecimalFormat())}{Constants.CelsiusResultSuffix()}";
            },
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        return Regex.Replace(
            updated,
            Constants.DistancePattern(),
            match =>
            {
                if (!double.TryParse(match.Groups[Constants.ValueGroupName()].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var raw))
                {
                    return match.Value;
                }

                // A mile match is divided by 0.621371 to get kilometres, so 5 becomes about 8.05,
                // before it is converted to the selected unit.
                var km = match.Groups[Constants.UnitGroupName()].Value.Equals(Constants.DistanceImperial(), StringComparison.OrdinalIgnoreCase)
                    ? raw / 0.621371
                    : raw;

                return units.DistanceUnit == Constants.DistanceImperial()
                    ? $"{(km * 0.621371).ToString(Constants.OneDecimalFormat())}{Constants.MileResultSuffix()}"
                    : $"{km.ToString(Constants.OneDecimalFormat())}{Constants.KilometerResultSuffix()}";
            },
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static readonly string _filePath = Path.Combine(AppLog.LogFolder, Constants.UnitsFileName());
}
