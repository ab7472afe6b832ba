/*
 * Derives cache flags from the last fetch time, the clock's current time and an optional backoff
 * deadline, telling callers whether weather data exists, is fresh, is stale or should be fetched
 * again now.
 */
using System.Diagnostics.CodeAnalysis;
using Signage.Core.Constants;
using Signage.Core.Contracts;

namespace Signage.Weather;

[ExcludeFromCodeCoverage]
public sealed record WeatherCacheState(
    bool HasData,
    TimeSpan? Age,
    bool IsFresh,
    bool NeedsRefresh,
    bool IsStale)
{
    public static WeatherCacheState Evaluate(DateTimeOffset? lastFetchedUtc, IClock clock, DateTimeOffset? notBeforeUtc = null)
    {
        ArgumentNullException.ThrowIfNull(clock);

        var now = clock.UtcNow;

        if (lastFetchedUtc is not { } fetchedUtc)
        {
            // With no fetch yet, a refresh is requested even during backoff, and the state counts
            // as stale.
            return new WeatherCacheState(false, null, false, true, true);
        }

        var age = now - fetchedUtc;
        var isFresh = age < SignageLimits.WeatherRefreshInterval;
        var isStale = age > SignageLimits.WeatherStaleAfter;
        var inBackoff = notBeforeUtc is { } notBefore && now < notBefore;
        // Backoff holds back only NeedsRefresh, while IsStale still reports old data.
        return new WeatherCacheState(HasData: true, Age: age, IsFresh: isFresh, NeedsRefresh: !isFresh && !inBackoff, IsStale: isStale);
    }
}
