/*
 * Selects the unit in which weather forecasts are requested.
 */
namespace Signage.Core.Models;

public enum TemperatureUnit
{
    Fahrenheit,
    Celsius,
}
