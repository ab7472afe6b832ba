using Signage.Core.Models;

namespace Signage.Core.Contracts;

/// <summary>
/// Forecast lookup for a resolved location; may return no snapshot.
/// </summary>
public interface IWeatherProvider
{
    /// <summary>
    /// Returns null when no forecast is available; callers must handle that.
    /// </summary>
    Task<WeatherSnapshot?> GetForecastAsync(ResolvedLocation location, TemperatureUnit unit, CancellationToken ct);
}
