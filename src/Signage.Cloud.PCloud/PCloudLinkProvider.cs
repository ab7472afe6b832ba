using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Signage.Core.Contracts;
using Signage.Core.Models;

namespace Signage.Cloud.PCloud;

/// <summary>
/// pCloud provider for a shared link. Unlike Google Drive this needs no
/// account and no token: <c>showpublink</c> and <c>getpublinkdownload</c> are keyed by the share
/// <c>code</c> and run anonymously against the provider's regional endpoint.
/// </summary>
public sealed class PCloudLinkProvider : ICloudFolderProvider, IDisposable
{
    private readonly PCloudApiClient _api;
    private readonly PCloudFileDownloader _downloader;
    private readonly Action<string>? _diagnostics;
    private readonly HttpClient? _ownedClient;
    /// <summary>
    /// Set only after a complete listing. Downloads use it in preference to the region parsed from
    /// the link.
    /// </summary>
    private PCloudRegion? _lastGoodRegion;

    /// <summary>
    /// Constructor over a caller-supplied <see cref="HttpClient"/>, e.g. for tests. The client is
    /// not disposed by this provider.
    /// </summary>
    public PCloudLinkProvider(HttpClient http,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        PCloudTransportOptions? options = null,
        Action<string>? diagnostics = null)
        : this(new PCloudTransport(http, delay, options), diagnostics, ownedClient: null) { }

    private PCloudLinkProvider(PCloudTransport transport, Action<string>? diagnostics, HttpClient? ownedClient)
    {
        _api = new PCloudApiClient(transport);
        _downloader = new PCloudFileDownloader(transport, _api);
        _diagnostics = diagnostics;
        _ownedClient = ownedClient;
    }

    public CloudProviderKind Kind => CloudProviderKind.PCloud;

    public static PCloudLinkProvider CreateDefault(Action<string>? diagnostics = null)
    {
        // Auto-redirect is off so PCloudTransport sees every hop and can check it against the
        // allow-list. The handler is disposed along with the client.
        var http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.All }, disposeHandler: true);
        // Passing the client as owned makes Dispose release it. The public constructor passes
        // null, so a caller-supplied client stays open.
        return new PCloudLinkProvider(new PCloudTransport(http), diagnostics, http);
    }

    public string? LastFailureMessage { get; private set; }

    /// <summary>Resolve off the provider's own parser so the boundary owns file-link rejection once.</summary>
    public Task<CloudFolderRef?> TryResolveFolderAsync(string rawUrl, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Checked before TryParse so that a file link gets this specific message instead of a
        // plain null.
        if (PCloudUrlParser.IsDirectFileLink(rawUrl))
        {
            LastFailureMessage = "That looks like a direct pCloud file link. Paste the shared-folder link instead - the one that opens a folder listing (.../publink/show?code=...).";
            _diagnostics?.Invoke(LastFailureMessage);
            return Task.FromResult<CloudFolderRef?>(null);
        }
        var locator = PCloudUrlParser.TryParse(rawUrl);
        if (locator is null)
            return Task.FromResult<CloudFolderRef?>(null);
        // The share code becomes StableFolderId. LocatorFor later compares it with a fresh parse
        // of ResolvedUri.
        return Task.FromResult<CloudFolderRef?>(new CloudFolderRef(CloudProviderKind.PCloud, rawUrl, locator.Code, null, FolderAccessDescription.AnyoneWithLink, "pCloud folder"));
    }


    /// <summary>No account, so there is nothing to sign in to; the pairing is just the link.</summary>
    public Task SignInInteractiveAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    public async Task<CloudFolderSnapshot> ListChildrenAsync(CloudFolderRef folder, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(folder);
        try
        {
            var listing = await _api.ListFolderAsync(LocatorFor(folder), ct).ConfigureAwait(false);
            if (!listing.IsComplete)
                return Incomplete(folder, listing.FailureMessage ?? PCloudApiClient.LinkNoLongerSharedMessage);
            // A failed listing returns early above, so the region from the last good listing is
            // kept for downloads.
            _lastGoodRegion = listing.WorkingRegion;
            LastFailureMessage = null;
            return new CloudFolderSnapshot(folder, listing.Items, IsComplete: true, DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is PCloudTransportException or HttpRequestException or IOException or OperationCanceledException)
        {
            return Incomplete(folder, "pCloud folder could not be read: " + ex.Message);
        }
    }

    public async Task DownloadToStagingAsync(CloudFolderRef folder, RemoteMediaItem item, string stagingPath, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(item);
        var locator = LocatorFor(folder);
        // Until a listing has succeeded, downloads go to the region parsed from the link.
        var region = _lastGoodRegion ?? locator.PreferredRegion;
        await _downloader.DownloadAsync(locator.Code, region, item.ProviderId, stagingPath, ct).ConfigureAwait(false);
    }

    public void Dispose() => _ownedClient?.Dispose();


    /// <summary>Re-derive the locator from the stored link so region and code match what the user pasted.</summary>
    private static PCloudLinkLocator LocatorFor(CloudFolderRef folder)
    {
        var reparsed = PCloudUrlParser.TryParse(folder.ResolvedUri);
        // If the stored URL no longer parses, or yields a different code, the stored id wins and
        // the region falls back to UnitedStates.
        if (reparsed is null || !string.Equals(reparsed.Code, folder.StableFolderId, StringComparison.Ordinal))
            return new PCloudLinkLocator(folder.StableFolderId, PCloudRegion.UnitedStates);
        return reparsed;
    }

    private CloudFolderSnapshot Incomplete(CloudFolderRef folder, string message)
    {
        LastFailureMessage = message;
        _diagnostics?.Invoke(message);
        // IsComplete false with no items lets callers tell a failed read from a folder that
        // is really empty.
        return new CloudFolderSnapshot(folder, Array.Empty<RemoteMediaItem>(), IsComplete: false, DateTimeOffset.UtcNow);
    }
}
