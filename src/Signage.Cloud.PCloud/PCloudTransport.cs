/*
 * Sends every pCloud GET and reads its body under fixed limits. GetAsync follows redirects one hop
 * at a time and checks each target against the host allow-list. For each hop it calls
 * SendWithRetryAsync, which retries network failures, timeouts, 429 and 5xx responses, waiting for
 * the time BackoffFor computes. GetAsync returns the first non-redirect response, whatever its
 * status, and the caller must dispose it. ReadCappedAsync then turns that body into a UTF-8 string
 * of at most MaxBufferedBytes.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Signage.Core.Contracts;

namespace Signage.Cloud.PCloud;


/// <summary>Raised when a pCloud request is refused, fails or exceeds a limit.</summary>
public sealed class PCloudTransportException : Exception
{
    public PCloudTransportException() { }

    public PCloudTransportException(string message) : base(message) { }

    public PCloudTransportException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>Tunable limits for the pCloud transport.</summary>
public sealed record PCloudTransportOptions
{
    /// <summary>
    /// Applies to each attempt separately, because a new linked token gets CancelAfter on every
    /// attempt. A call with several attempts and redirects can therefore take much longer than this
    /// in total.
    /// </summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Counts the first try, so 3 means up to two retries. A value below 1 skips the retry loop and
    /// throws the "exhausted retries" exception.
    /// </summary>
    public int MaxAttempts { get; init; } = 3;
    /// <summary>
    /// The hop loop runs from 0 to MaxRedirects inclusive, so 5 allows six requests: five redirects
    /// are followed, and a sixth redirect throws.
    /// </summary>
    public int MaxRedirects { get; init; } = 5;
    /// <summary>
    /// 8 MiB, that is 8,388,608 bytes, used by ReadCappedAsync for both the declared length and the
    /// bytes actually read.
    /// </summary>
    public long MaxBufferedBytes { get; init; } = 8 * 1024 * 1024;
    /// <summary>
    /// Caps both a server's Retry-After wait and the exponential wait.
    /// </summary>
    public TimeSpan MaxBackoff { get; init; } = TimeSpan.FromSeconds(30);
}

/// <summary>
/// Shared HTTP plumbing for every pCloud request: the host allow-list checks each hop, redirects
/// are walked by hand, transient failures retry with exponential backoff, and a declared length
/// that exceeds the byte limit is refused before the body is read.
/// </summary>
public sealed class PCloudTransport
{
    public const string UserAgentValue = "ObraNia-Signage/0.1";

    private readonly HttpClient _http;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly PCloudTransportOptions _options;

    public PCloudTransport(HttpClient http, Func<TimeSpan, CancellationToken, Task>? delay = null, PCloudTransportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(http);
        _http = http;
        // A supplied delay replaces Task.Delay for every backoff wait.
        _delay = delay ?? Task.Delay;
        _options = options ?? new PCloudTransportOptions();
    }

    public long MaxBufferedBytes => _options.MaxBufferedBytes;

    /// <summary>
    /// GET with manual redirect handling: every hop is re-checked against the allow-list, HTTPS
    /// downgrades are refused implicitly (the allow-list is HTTPS-only), and a runaway redirect
    /// chain fails closed.
    /// </summary>
    public async Task<HttpResponseMessage> GetAsync(Uri uri, HttpCompletionOption completion, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(uri);
        var current = uri;
        for (var hop = 0; hop <= _options.MaxRedirects; hop++)
        {
            if (!PCloudHosts.IsAllowed(current))
                throw new PCloudTransportException("refused a request to a host outside the pCloud allow-list: " + UrlRedaction.Redact(current));

            // Each hop gets its own retry budget, so one redirect chain can issue up to
            // MaxAttempts requests per hop.
            var response = await SendWithRetryAsync(current, completion, ct).ConfigureAwait(false);
            if (!IsRedirect(response.StatusCode))
                return response;

            var location = response.Headers.Location;
            // Each intermediate response is disposed here, so only the final response reaches the
            // caller.
            response.Dispose();
            if (location is null)
                throw new PCloudTransportException("pCloud redirected without a location from " + UrlRedaction.Redact(current));
            var next = location.IsAbsoluteUri ? location : new Uri(current, location);
            if (!PCloudHosts.IsAllowed(next))
                throw new PCloudTransportException("refused a redirect to a host outside the pCloud allow-list: " + UrlRedaction.Redact(next));
            current = next;
        }
        throw new PCloudTransportException("too many redirects starting at " + UrlRedaction.Redact(uri));
    }

    /// <summary>Read a response body while it is still capped; never returns bytes past the limit.</summary>
    public async Task<string> ReadCappedAsync(HttpResponseMessage response, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(response);
        var cap = _options.MaxBufferedBytes;
        // A missing Content-Length, as with a chunked body, skips this check, and the read loop
        // enforces the cap instead.
        if (response.Content.Headers.ContentLength is { } declared && declared > cap)
            throw new PCloudTransportException($"pCloud response of {declared} bytes exceeds the {cap} byte limit");
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[64 * 1024];
        while (true)
        {
            var read = await stream.ReadAsync(chunk.AsMemory(), ct).ConfigureAwait(false);
            if (read == 0)
                break;
            // The check runs before the write, so the buffer never exceeds the cap. With 10 bytes
            // of room left, a 64 KiB read throws.
            if (buffer.Length + read > cap)
                throw new PCloudTransportException($"pCloud response exceeds the {cap} byte limit");
            buffer.Write(chunk, 0, read);
        }
        // GetBuffer avoids a copy, but only the first Length bytes of it are valid.
        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    private async Task<HttpResponseMessage> SendWithRetryAsync(Uri uri, HttpCompletionOption completion, CancellationToken ct)
    {
        for (var attempt = 1; attempt <= _options.MaxAttempts; attempt++)
        {
            HttpResponseMessage response;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(_options.RequestTimeout);
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                request.Headers.TryAddWithoutValidation("User-Agent", UserAgentValue);
                try
                {
                    response = await _http.SendAsync(request, completion, timeout.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when ((ex is HttpRequestException or OperationCanceledException) && !ct.IsCancellationRequested)
                {
                    if (attempt >= _options.MaxAttempts)
                        throw new PCloudTransportException($"pCloud request failed after {attempt} attempts: {UrlRedaction.Redact(uri)}", ex);
                    // No response exists here, so there is no Retry-After and the wait is purely
                    // exponential.
                    await _delay(BackoffFor(attempt, null, _options.MaxBackoff), ct).ConfigureAwait(false);
                    continue;
                }
            }

            // On the last attempt a 429 or 5xx response is returned rather than thrown, and the
            // caller inspects its status.
            if (!ShouldRetry(response.StatusCode) || attempt >= _options.MaxAttempts)
                return response;
            var delay = BackoffFor(attempt, response.Headers.RetryAfter, _options.MaxBackoff);
            response.Dispose();
            await _delay(delay, ct).ConfigureAwait(false);
        }
        // Reached only when MaxAttempts is below 1.
        throw new PCloudTransportException("pCloud request exhausted retries: " + UrlRedaction.Redact(uri));
    }

    /// <summary>
    /// Other 4xx statuses are returned at once without retry.
    /// </summary>
    private static bool ShouldRetry(HttpStatusCode status) =>
        status == HttpStatusCode.TooManyRequests || (int)status >= 500;

    /// <summary>
    /// Covers 301, 302, 303, 307 and 308. A 300 or 304 is returned to the caller as is.
    /// </summary>
    private static bool IsRedirect(HttpStatusCode status) =>
        status is HttpStatusCode.Moved or HttpStatusCode.Redirect or HttpStatusCode.RedirectMethod
            or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect;

    /// <summary>
    /// A positive Retry-After delta wins, then a future Retry-After date, and otherwise the wait is
    /// 2^(attempt-1) seconds, each capped. Attempt 3 waits 4 s, while attempt 6 would be 32 s but
    /// is capped at 30.
    /// </summary>
    private static TimeSpan BackoffFor(int attempt, RetryConditionHeaderValue? retryAfter, TimeSpan ceiling)
    {
        if (retryAfter?.Delta is { } delta && delta > TimeSpan.Zero)
            return delta > ceiling ? ceiling : delta;
        if (retryAfter?.Date is { } date)
        {
            var wait = date - DateTimeOffset.UtcNow;
            if (wait > TimeSpan.Zero)
                return wait > ceiling ? ceiling : wait;
        }
        var exponential = TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
        return exponential > ceiling ? ceiling : exponential;
    }
}
