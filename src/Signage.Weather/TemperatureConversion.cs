using Signage.Core.Models;

namespace Signage.Weather;

/// <summary>
/// Conversion between °F and °C for the temperature-unit setting.
/// °C = (°F - 32) × 5⁄9 and °F = °C × 9⁄5 + 32, both rounded half-away-from-zero to whole
/// degrees.
/// </summary>
public static class TemperatureConversion
{
    /// <summary>
    /// Converts <paramref name="value"/> (in <paramref name="sourceUnitCode"/>) to
    /// <paramref name="target"/>. A null value passes through as null; a null or unrecognised
    /// source unit code is not convertible and returns null.
    /// </summary>
    public static double? Convert(double? value, string? sourceUnitCode, TemperatureUnit target)
    {
        if (value is not { } temperature)
        {
            return null;
        }

        // The code is trimmed and upper-cased, so " f " is accepted, but "°F" is not recognised
        // and yields null.
        if (Normalize(sourceUnitCode) is not { } source)
        {
            return null;
        }

        if (source == target)
        {
            // The same unit returns the value unrounded, so 71.6 °F requested in °F stays 71.6.
            return temperature;
        }

        // 71 °F gives (71 − 32) × 5⁄9 = 21.67, which rounds to 22 °C. 22 °C gives 71.6, which
        // rounds to 72 °F. A midpoint rounds away from zero: 27.5 °F gives −2.5, which rounds to
        // −3 °C.
        return target == TemperatureUnit.Celsius
            ? Math.Round((temperature - 32.0) * 5.0 / 9.0, MidpointRounding.AwayFromZero)
            : Math.Round(temperature * 9.0 / 5.0 + 32.0, MidpointRounding.AwayFromZero);
    }

    /// <summary>Maps a unit code ("F"/"C") onto the domain enum; anything else is unrecognised.</summary>
    private static TemperatureUnit? Normalize(string? code)
        => code?.Trim().ToUpperInvariant() switch
        {
            "F" => TemperatureUnit.Fahrenheit,
            "C" => TemperatureUnit.Celsius,
            _ => null,
        };
}
