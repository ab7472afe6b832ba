/*
 * Immutable record of one weather fetch: location, unit, daily forecasts, fetch time, attribution.
 */
namespace Signage.Core.Models;

public sealed record WeatherSnapshot(
    ResolvedLocation Location,
    TemperatureUnit Unit,
    IReadOnlyList<DailyForecast> Days,
    DateTimeOffset FetchedUtc,
    string SourceAttribution);
