using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using Signage.Core.Constants;
using Signage.Core.Contracts;
using Signage.Core.Models;

namespace Signage.Weather;

/// <summary>
/// NWS-backed <see cref="IWeatherProvider"/>.
///
/// NWS is a two-step lookup:
///   1. GET /points/{lat},{lon}        → its <c>forecast</c> property is a FULL URL
///      (e.g. .../gridpoints/CHS/33,60/forecast) — the grid path is not derivable
///      from the coordinates.
///   2. GET that URL                    → 12-hour periods; fold to daily.
///
/// Identifying User-Agent carrying contact, never a numeric device ID.
/// </summary>
public sealed class NwsWeatherProvider : IWeatherProvider
{
    /// <summary>Identifying contact User-Agent. Never a numeric device ID.</summary>
    public const string UserAgentValue = "ObraNia-Signage/0.1 (support@signage.example)";

    /// <summary>Source attribution carried on every snapshot.</summary>
    public const string SourceAttribution = "National Weather Service (api.weather.gov)";

    /// <summary>API root host.</summary>
    public const string ApiRoot = "https://api.weather.gov";

    /// <summary>Default per-request timeout — bounds how long a slow/hung call can hold open.</summary>
    public static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Cap on how long a single provider-requested backoff may wait. Bounds the blocking delay.</summary>
    public static readonly TimeSpan MaxRetryWait = TimeSpan.FromSeconds(30);

    /// <summary>Bounded attempt count — never retry an unbounded number of times.</summary>
    public const int MaxAttempts = 3;

    private const string ForecastHostSuffix = "weather.gov";

    private readonly HttpClient _http;
    private readonly IClock _clock;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly TimeSpan _requestTimeout;

    public NwsWeatherProvider(
        HttpClient http,
        IClock clock,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        TimeSpan? requestTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(clock);
        _http = http;
        _clock = clock;
        // Injectable delay keeps bounded-retry tests fast and deterministic (no real waiting).
        _delay = delay ?? ((wait, ct) => Task.Delay(wait, ct));
        _requestTimeout = requestTimeout ?? DefaultRequestTimeout;
    }

    /// <inheritdoc />
    public async Task<WeatherSnapshot?> GetForecastAsync(
        ResolvedLocation location, TemperatureUnit unit, CancellationToken ct)
    {
        // This overload drops the cache hint and keeps only the snapshot.
        WeatherFetch? fetch = await GetForecastWithCacheHintAsync(location, unit, ct).ConfigureAwait(false);
        return fetch?.Snapshot;
    }

    /// <inheritdoc />
    public async Task<WeatherFetch?> GetForecastWithCacheHintAsync(
        ResolvedLocation location, TemperatureUnit unit, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(location);

        // Step 1: resolve the per-location forecast URL via /points.
        string pointsUrl = ApiRoot + "/points/" +
            location.Latitude.ToString("0.####", CultureInfo.InvariantCulture) + "," +
            location.Longitude.ToString("0.####", CultureInfo.InvariantCulture);

        // The coordinates use invariant culture and at most four decimals with trailing zeros
        // dropped, so 32.78419 becomes "32.7842" and 32.7 stays "32.7", whatever the machine's
        // decimal separator.
        HttpFetch? pointsFetch = await FetchAsync(pointsUrl, ct).ConfigureAwait(false);
        if (pointsFetch is null) return null;

        string? forecastUrl;
        try
        {
            // A JSON error in the points body means no forecast URL, so the call returns null
            // rather than throwing.
            forecastUrl = NwsForecastParser.ParseForecastUrl(pointsFetch.Body);
        }
        catch (JsonException)
        {
            return null;
        }

        // The forecast URL MUST be an https URL on an NWS host. A redirect, a coerced value, or
        // a parse error here means we are not talking to the real service — refuse rather than
        // following it (data integrity: the snapshot's source attribution is load-bearing).
        if (!Uri.TryCreate(forecastUrl, UriKind.Absolute, out Uri? forecastUri) ||
            forecastUri.Scheme != Uri.UriSchemeHttps ||
            !(forecastUri.Host.Equals(ForecastHostSuffix, StringComparison.OrdinalIgnoreCase) ||
              forecastUri.Host.EndsWith("." + ForecastHostSuffix, StringComparison.OrdinalIgnoreCase)))
        {
            // The leading dot in the suffix test means only weather.gov itself or a subdomain
            // passes. A host such as notweather.gov, which merely ends in the same letters, is
            // rejected.
            return null;
        }

        // Step 2: fetch the forecast from the URL returned by /points (never assumed from coordinates).
        HttpFetch? forecastFetch = await FetchAsync(forecastUri.AbsoluteUri, ct).ConfigureAwait(false);
        if (forecastFetch is null) return null;

        IReadOnlyList<NwsPeriod> periods;
        try
        {
            periods = NwsForecastParser.ParsePeriods(forecastFetch.Body);
        }
        catch (JsonException)
        {
            return null;
        }

        // An empty period list yields no snapshot rather than one with zero days.
        if (periods.Count == 0) return null;

        IReadOnlyList<DailyForecast> days = NwsForecastFolding.Fold(periods, unit, SignageLimits.WeatherForecastDays);
        WeatherSnapshot snapshot = new(
            location,
            unit,
            days,
            _clock.UtcNow,
            SourceAttribution);
        // The cache hint comes from the forecast response, not the points response.
        return new WeatherFetch(snapshot, forecastFetch.NotBeforeUtc);
    }

    /// <summary>
    /// GET with the app User-Agent, bounded retries with backoff on transient failures, honouring
    /// Retry-After where present. A <c>null</c> result means no usable body.
    /// </summary>
    private async Task<HttpFetch?> FetchAsync(string url, CancellationToken ct)
    {
        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            TimeSpan retryAfter;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("User-Agent", UserAgentValue);
                request.Headers.TryAddWithoutValidation("Accept", "application/geo+json");

                // Per-request timeout bounds a slow/hung NWS call so a user request never waits
                // an unbounded time.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(_requestTimeout);

                using HttpResponseMessage response = await _http
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                    .ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    // ResponseHeadersRead returns before the body arrives, so the body read runs
                    // under the same per-request timeout token.
                    string body = await response.Content.ReadAsStringAsync(timeout.Token)
                        .ConfigureAwait(false);
                    return new HttpFetch(body, ComputeNotBefore(response));
                }

                // Only 429 and 5xx are retried. Any other 4xx gives up immediately, without using
                // a further attempt.
                if (!IsRetryable((int)response.StatusCode))
                {
                    return null;
                }

                retryAfter = RetryWait(response, attempt);
            }
            catch (HttpRequestException)
            {
                retryAfter = Backoff(attempt);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Our own request timeout fired — retry like any other transient failure.
                retryAfter = Backoff(attempt);
            }

            // There is no wait after the final attempt. With three attempts there are at most two
            // waits, which by default backoff are 1s and then 2s.
            if (attempt == MaxAttempts)
            {
                return null;
            }

            // A provider-requested (or backoff) wait larger than the cap is not honoured
            // synchronously on this request — give up instead.
            if (retryAfter > MaxRetryWait)
            {
                return null;
            }

            if (retryAfter > TimeSpan.Zero)
            {
                // The wait observes only the caller's token. When the caller cancels, the default
                // delay throws OperationCanceledException, and that propagates out instead of
                // becoming a null result.
                await _delay(retryAfter, ct).ConfigureAwait(false);
            }
        }

        return null;
    }

    private static bool IsRetryable(int statusCode)
        => statusCode == 429 || statusCode >= 500;

    private TimeSpan RetryWait(HttpResponseMessage response, int attempt)
    {
        RetryConditionHeaderValue? retryAfter = response.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delta)
        {
            // A zero or negative Retry-After delta becomes zero, which means retry at once with no
            // delay.
            return delta > TimeSpan.Zero ? delta : TimeSpan.Zero;
        }

        if (retryAfter?.Date is { } date)
        {
            TimeSpan untilRetry = date - _clock.UtcNow;
            // A Retry-After date already in the past also yields zero.
            return untilRetry > TimeSpan.Zero ? untilRetry : TimeSpan.Zero;
        }

        return Backoff(attempt);
    }

    /// <summary>Exponential backoff base (attempt 1 → 1s, 2 → 2s …); the caller caps the wait.</summary>
    private static TimeSpan Backoff(int attempt)
        => TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));

    /// <summary>
    /// Staleness bound from the response's own caching metadata. A positive Cache-Control max-age
    /// (without no-store/no-cache) is measured from the response Date header (or now if missing);
    /// otherwise the Expires header is used, and null when it is absent = no bound.
    /// </summary>
    private DateTimeOffset? ComputeNotBefore(HttpResponseMessage response)
    {
        CacheControlHeaderValue? cacheControl = response.Headers.CacheControl;
        if (cacheControl is not null && !cacheControl.NoStore && !cacheControl.NoCache &&
            cacheControl.MaxAge is { } maxAge && maxAge > TimeSpan.Zero)
        {
            // The cache bound is measured from the server's Date header. For example, Date
            // 12:00:00 with max-age=300 gives 12:05:00.
            DateTimeOffset responseDate = response.Headers.Date ?? _clock.UtcNow;
            return responseDate + maxAge;
        }

        // This is also reached when no-store or no-cache is set, or when max-age is zero; Expires
        // is then returned as sent.
        return response.Content.Headers.Expires;
    }

    private sealed record HttpFetch(string Body, DateTimeOffset? NotBeforeUtc);
}
