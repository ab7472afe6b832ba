using System.Net.Http.Headers;

namespace Signage.Cloud.Google;

/// <summary>Thrown when the Google Drive transport cannot complete a request.</summary>
public sealed class GoogleDriveTransportException : Exception
{
    public GoogleDriveTransportException()
    {
    }

    public GoogleDriveTransportException(string message)
        : base(message)
    {
    }

    public GoogleDriveTransportException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// Creates a transport failure with an explicit sign-in flag.
    /// </summary>
    public GoogleDriveTransportException(string message, bool requiresSignIn)
        : base(message)
    {
        RequiresSignIn = requiresSignIn;
    }

    /// <summary>
    /// True when the refused URL was on a Google sign-in host, so the consumer
    /// can show a sign-in message instead of a generic "couldn't reach Google"
    /// failure.
    /// </summary>
    public bool RequiresSignIn { get; }
}

/// <summary>
/// Tuning knobs for <see cref="GoogleDriveTransport"/>. Every bound has a
/// default; callers override individual properties as needed.
/// </summary>
public sealed record GoogleDriveTransportOptions
{
    /// <summary>Per-attempt timeout applied to each request.</summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// 1 + retry budget: transport failures and 429/5xx responses are retried up
    /// to <c>MaxAttempts - 1</c> times with capped backoff. Redirect hops are a
    /// separate bound (<see cref="MaxRedirects"/>) and never consume this budget.
    /// </summary>
    public int MaxAttempts { get; init; } = 3;

    /// <summary>Maximum redirect hops followed per request.</summary>
    public int MaxRedirects { get; init; } = 5;

    /// <summary>
    /// Cap, in bytes, on a buffered response body. Covers both the advertised
    /// Content-Length and the bytes actually read.
    /// </summary>
    public long MaxBufferedBytes { get; init; } = 8 << 20;

    /// <summary>
    /// Per-sleep ceiling on backoff, including a server Retry-After.
    /// </summary>
    public TimeSpan MaxBackoff { get; init; } = TimeSpan.FromSeconds(30);
}

/// <summary>
/// The network choke point for Google Drive: built-in timeout, retries with
/// Retry-After-aware backoff, a manual capped redirect loop that re-walks the
/// host allow-list on every hop, and a capped body reader.
///
/// The caller supplies the <see cref="System.Net.Http.HttpClient"/>; it should
/// not follow redirects itself (see <see cref="GetAsync"/>).
/// </summary>
public sealed class GoogleDriveTransport
{
    /// <summary>User agent sent with every request this transport makes.</summary>
    public const string UserAgentValue = "ObraNia-Signage/0.1";

    /// <summary>Wire name of the Drive resource-key request header.</summary>
    public const string ResourceKeysHeader = "X-Goog-Drive-Resource-Keys";

    private readonly HttpClient _http;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly GoogleDriveTransportOptions _options;

    /// <param name="http">
    /// Shared client; should be configured not to follow redirects so every hop
    /// passes through the allow-list. A following client still works but the
    /// host check then only vets the final response, not intermediate hops.
    /// </param>
    /// <param name="delay">
    /// Delay function; defaults to <see cref="Task.Delay(TimeSpan, CancellationToken)"/>.
    /// Injectable so tests and interactive callers can avoid real sleeps.
    /// </param>
    /// <param name="options">Tuning knobs; defaults from <see cref="GoogleDriveTransportOptions"/>.</param>
    public GoogleDriveTransport(
        HttpClient http,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        GoogleDriveTransportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(http);
        _http = http;
        // The method group binds the (TimeSpan, CancellationToken) overload. Cancelling during a
        // backoff sleep surfaces as OperationCanceledException and is not wrapped.
        _delay = delay ?? Task.Delay;
        _options = options ?? new GoogleDriveTransportOptions();
    }

    /// <summary>Effective buffered-body cap.</summary>
    public long MaxBufferedBytes => _options.MaxBufferedBytes;

    /// <summary>
    /// GETs <paramref name="uri"/> through the transport: redirects are followed
    /// manually with every Location validated against the host allow-list,
    /// transport failures and 429/5xx responses are retried with capped backoff,
    /// and the final response is returned with a live body stream.
    /// </summary>
    /// <param name="uri">
    /// Starting URI; must be an absolute http(s) URI on an allowed Google host.
    /// </param>
    /// <param name="resourceKeyHeader">
    /// Optional Drive resource-key value sent verbatim in the
    /// <c>X-Goog-Drive-Resource-Keys</c> header. Null or empty sends no header.
    /// </param>
    /// <param name="completion">
    /// When the response counts as complete; ResponseHeadersRead leaves the body
    /// to be streamed by the caller.
    /// </param>
    /// <param name="ct">Caller cancellation.</param>
    /// <exception cref="GoogleDriveTransportException">
    /// Too many redirects, allow-list rejection, retries exhausted, missing
    /// Location, or a transport/timeout failure on the last attempt (the original
    /// exception is preserved as the inner exception).
    /// </exception>
    /// <exception cref="OperationCanceledException">
    /// <paramref name="ct"/> was cancelled.
    /// </exception>
    public async Task<HttpResponseMessage> GetAsync(
        Uri uri,
        string? resourceKeyHeader,
        HttpCompletionOption completion,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(uri);

        Uri current = uri;
        // hop counts redirects already followed, so the loop sends up to MaxRedirects + 1
        // requests. With the default of 5, the sixth redirect response throws. With 0, any
        // redirect throws.
        int hop = 0;

        while (hop <= _options.MaxRedirects)
        {
            // This vets the starting URI. On later iterations it re-checks a target the redirect
            // check already accepted.
            if (!GoogleDriveHosts.IsAllowed(current))
            {
                throw new GoogleDriveTransportException(
                    "refused a request to a host outside the Google allow-list: "
                    + UrlRedaction.Redact(current),
                    requiresSignIn: GoogleDriveHosts.IsSignInHost(current));
            }

            // Each hop gets its own full retry budget. In the worst case that is (MaxRedirects +
            // 1) × MaxAttempts requests, which is 18 with the defaults.
            HttpResponseMessage response = await SendWithRetryAsync(
                current, resourceKeyHeader, completion, ct).ConfigureAwait(false);

            // Any non-redirect response is returned undisposed and the caller owns it. This
            // includes error statuses and a 429/5xx left after retries ran out.
            if (!IsRedirect(response.StatusCode))
            {
                return response;
            }

            Uri? location = response.Headers.Location;
            // Location is read before disposal. A redirect's body is never read.
            response.Dispose();

            if (location is null)
            {
                throw new GoogleDriveTransportException(
                    "Google Drive redirected without a location from "
                    + UrlRedaction.Redact(current));
            }

            // RFC allows relative Location values; resolve against the hop that produced them.
            Uri next = location.IsAbsoluteUri ? location : new Uri(current, location);

            // Checking here, before the next send, lets the sign-in flag describe the redirect
            // target itself.
            if (!GoogleDriveHosts.IsAllowed(next))
            {
                throw new GoogleDriveTransportException(
                    "refused a redirect to a host outside the Google allow-list: "
                    + UrlRedaction.Redact(next),
                    requiresSignIn: GoogleDriveHosts.IsSignInHost(next));
            }

            current = next;
            hop++;
        }

        // This is reached after MaxRedirects + 1 consecutive redirects. The message names the
        // starting URI, not the last hop.
        throw new GoogleDriveTransportException(
            "too many redirects starting at " + UrlRedaction.Redact(uri));
    }

    /// <summary>
    /// Reads <paramref name="response"/>'s body into a UTF-8 string, enforcing
    /// <see cref="GoogleDriveTransportOptions.MaxBufferedBytes"/> against the
    /// advertised Content-Length and then against the bytes actually read.
    /// </summary>
    /// <exception cref="GoogleDriveTransportException">The body exceeds the cap.</exception>
    public async Task<string> ReadCappedAsync(HttpResponseMessage response, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(response);

        long cap = _options.MaxBufferedBytes;
        // An oversized advertised length is rejected before any body is read. A missing
        // Content-Length falls through to the streamed count.
        if (response.Content.Headers.ContentLength is long advertised && advertised > cap)
        {
            throw new GoogleDriveTransportException(
                $"Google Drive response of {advertised} bytes exceeds the {cap} byte limit");
        }

        // Only the stream is disposed here. The response stays owned by the caller.
        Stream stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using (stream.ConfigureAwait(false))
        {
            using MemoryStream buffer = new();
            byte[] chunk = new byte[64 * 1024];

            while (true)
            {
                int read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false);
                if (read is 0)
                {
                    break;
                }

                // The check runs before Write, so the buffer never exceeds the cap. A body of
                // exactly cap bytes is accepted.
                if (buffer.Length + read > cap)
                {
                    throw new GoogleDriveTransportException(
                        $"Google Drive response exceeds the {cap} byte limit");
                }

                buffer.Write(chunk, 0, read);
            }

            // The length bound is needed because GetBuffer's array can be longer than the written
            // data. The body is always decoded as UTF-8, whatever charset the response declares.
            return System.Text.Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
        }
    }

    /// <summary>
    /// Sends one request with retries. The caller receives the final response
    /// still alive (its body stream open).
    /// </summary>
    private async Task<HttpResponseMessage> SendWithRetryAsync(
        Uri uri,
        string? resourceKeyHeader,
        HttpCompletionOption completion,
        CancellationToken ct)
    {
        // attempt is 1-based. It feeds both the failure message and the exponent in BackoffFor.
        int attempt = 1;

        // If MaxAttempts is below 1, the loop never runs and nothing is sent.
        while (attempt <= _options.MaxAttempts)
        {
            HttpResponseMessage response;

            // Each attempt gets its own linked timeout source.
            using (CancellationTokenSource timeout =
                       CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // This timeout only covers SendAsync. With ResponseHeadersRead, the later body
                // read falls outside it, because the source is disposed once the send returns.
                timeout.CancelAfter(_options.RequestTimeout);

                using HttpRequestMessage request = new(HttpMethod.Get, uri);
                // The result is ignored. The header value is sent without format validation.
                request.Headers.TryAddWithoutValidation("User-Agent", UserAgentValue);
                // The resource key goes out on every attempt and on every redirect hop that passes
                // the allow-list.
                if (!string.IsNullOrEmpty(resourceKeyHeader))
                {
                    request.Headers.TryAddWithoutValidation(ResourceKeysHeader, resourceKeyHeader);
                }

                // The filter lets caller cancellation propagate unwrapped. Only transport errors
                // and this attempt's own timeout are retried.
                try
                {
                    response = await _http.SendAsync(request, completion, timeout.Token)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (
                    (ex is HttpRequestException or OperationCanceledException)
                    && !ct.IsCancellationRequested)
                {
                    // Transport failure or the per-attempt timeout fired (not caller cancellation).
                    if (attempt >= _options.MaxAttempts)
                    {
                        // The original exception is kept as the inner exception. The URI is
                        // redacted because its query may carry a resourcekey.
                        throw new GoogleDriveTransportException(
                            $"Google Drive request failed after {attempt} attempts: {UrlRedaction.Redact(uri)}",
                            ex);
                    }

                    // A failed send has no Retry-After, so the wait is purely exponential.
                    await _delay(BackoffFor(attempt, retryAfter: null, _options.MaxBackoff), ct).ConfigureAwait(false);
                    attempt++;
                    continue;
                }
            }

            // A 429/5xx on the last attempt is returned as an ordinary response, not thrown, so
            // callers must check the status.
            if (!RetryableStatus(response.StatusCode) || attempt >= _options.MaxAttempts)
            {
                return response;
            }

            // Honour Retry-After, bounded by MaxBackoff.
            TimeSpan backoff = BackoffFor(attempt, response.Headers.RetryAfter, _options.MaxBackoff);
            // Retry-After has already been read. Disposing before the sleep frees the response
            // while waiting.
            response.Dispose();
            await _delay(backoff, ct).ConfigureAwait(false);
            attempt++;
        }

        // This is reachable only when MaxAttempts is below 1. Every in-loop path returns, throws
        // or retries.
        throw new GoogleDriveTransportException(
            $"Google Drive request exhausted retries: {UrlRedaction.Redact(uri)}");
    }

    /// <summary>True for statuses worth retrying: 429 and 5xx.</summary>
    private static bool RetryableStatus(System.Net.HttpStatusCode status) =>
        status is System.Net.HttpStatusCode.TooManyRequests or >= System.Net.HttpStatusCode.InternalServerError;

    /// <summary>True for the redirect statuses this transport follows.</summary>
    private static bool IsRedirect(System.Net.HttpStatusCode status) =>
        status is System.Net.HttpStatusCode.Moved
            or System.Net.HttpStatusCode.Found
            or System.Net.HttpStatusCode.SeeOther
            or System.Net.HttpStatusCode.TemporaryRedirect
            or System.Net.HttpStatusCode.PermanentRedirect;

    /// <summary>
    /// Backoff before retry <paramref name="attempt"/>: the Retry-After value
    /// (delta-seconds or HTTP date), else exponential. Either way the sleep is
    /// bounded by <paramref name="ceiling"/>.
    /// </summary>
    private static TimeSpan BackoffFor(int attempt, RetryConditionHeaderValue? retryAfter, TimeSpan ceiling)
    {
        // A zero or negative delta falls through to the date, then to exponential.
        if (retryAfter?.Delta is TimeSpan delta && delta > TimeSpan.Zero)
        {
            return delta > ceiling ? ceiling : delta;
        }

        if (retryAfter?.Date is DateTimeOffset when)
        {
            // This uses the local clock. A date already past falls through to exponential.
            TimeSpan untilDate = when - DateTimeOffset.UtcNow;
            if (untilDate > TimeSpan.Zero)
            {
                return untilDate > ceiling ? ceiling : untilDate;
            }
        }

        // Attempt 1 waits 1 s, 2 waits 2 s, 3 waits 4 s. From attempt 6 (32 s) the default 30 s
        // ceiling applies.
        TimeSpan exponential = TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
        return exponential > ceiling ? ceiling : exponential;
    }
}
