namespace Signage.Core.Licensing;

/// <summary>
/// Fetches the signed status beacon over HTTPS from the issuer's one beacon endpoint. The body is read
/// up to <see cref="MaxBeaconBytes"/>; anything longer, and any failed request, throws.
/// </summary>
public sealed class HttpBeaconClient : IBeaconClient
{
    /// <summary>The issuer's beacon endpoint.</summary>
    public const string BeaconEndpoint = "https://licensing.vendor.example/v1/beacon";

    /// <summary>The longest beacon body read.</summary>
    public const int MaxBeaconBytes = 64 * 1024;

    private readonly HttpClient _http;

    /// <summary>Fetches through <paramref name="http"/>.</summary>
    public HttpBeaconClient(HttpClient http)
    {
        ArgumentNullException.ThrowIfNull(http);
        _http = http;
    }

    /// <inheritdoc />
    public async Task<string> FetchAsync(CancellationToken ct)
    {
        using var response = await _http.GetAsync(BeaconEndpoint, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var buffer = new byte[MaxBeaconBytes + 1];
        var total = 0;
        int read;
        while (total < buffer.Length && (read = await body.ReadAsync(buffer.AsMemory(total), ct).ConfigureAwait(false)) > 0)
        {
            total += read;
        }
        if (total > MaxBeaconBytes)
        {
            throw new InvalidDataException("The beacon is larger than " + MaxBeaconBytes + " bytes.");
        }
        return System.Text.Encoding.UTF8.GetString(buffer, 0, total);
    }
}
