namespace Signage.Core.Licensing;

/// <summary>
/// Fetches the signed status beacon over HTTPS from the issuer's one beacon endpoint; a failed
/// request throws.
/// </summary>
public sealed class HttpBeaconClient : IBeaconClient
{
    /// <summary>The issuer's beacon endpoint.</summary>
    public const string BeaconEndpoint = "https://licensing.vendor.example/v1/beacon";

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
        using var response = await _http.GetAsync(BeaconEndpoint, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }
}
