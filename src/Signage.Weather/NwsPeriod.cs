namespace Signage.Weather;

/// <summary>
/// One period of an NWS forecast (api.weather.gov/gridpoints/.../forecast, GeoJSON): a
/// day or night with its wording. Temperature and precipitation chance are null when
/// the source omitted them; wind follows NWS's own text (direction +
/// speed); the icon is NWS's own URL, carried as given for the fold to turn into its
/// condition key.
/// </summary>
public sealed record NwsPeriod(
    string? Name,
    DateTimeOffset StartTime,
    DateTimeOffset EndTime,
    bool IsDaytime,
    double? Temperature,
    string? TemperatureUnitCode,
    string? ShortForecast,
    string? Icon,
    string? DetailedForecast,
    string? WindSpeed = null,
    string? WindDirection = null,
    int? PrecipChancePercent = null);
