using System.Net;
using Signage.Core.Contracts;
using Signage.Core.Models;

namespace Signage.Cloud.Google;

// The Google Drive "Share → Anyone with the link → Viewer" provider. No OAuth app, no
// redirect, no setup page and no client secret — the link itself is the entire credential.
//
// `StableFolderId` is the Drive folder id from the link, and the link's `resourcekey`, when
// present, rides in `ResourceKey`.
public sealed class GoogleDriveLinkProvider : ICloudFolderProvider, IDisposable
{
    // The public folder page a share link resolves to. The listing endpoint is owned by
    // `GoogleDriveFolderListingClient`.
    public const string FolderPageEndpoint = "https://drive.google.com/drive/folders";

    private readonly GoogleDriveTransport _transport;
    private readonly GoogleDriveFolderListingClient _listing;
    private readonly GoogleDriveFileDownloader _downloader;
    private readonly Action<string>? _diagnostics;

    // Disposable only when CreateDefault built the client; injected clients belong to their
    // owner.
    private readonly HttpClient? _ownedClient;

    // The candidate key that most recently opened the listing, reused for downloads.
    private string? _lastGoodKey;

    public GoogleDriveLinkProvider(
        HttpClient http,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        GoogleDriveTransportOptions? options = null,
        Action<string>? diagnostics = null)
        : this(new GoogleDriveTransport(http, delay, options), diagnostics)
    {
    }

    private GoogleDriveLinkProvider(
        GoogleDriveTransport transport,
        Action<string>? diagnostics,
        HttpClient? ownedClient = null)
    {
        // The listing client and the downloader share this one transport, and so the same
        // HttpClient.
        _transport = transport;
        _listing = new GoogleDriveFolderListingClient(transport);
        _downloader = new GoogleDriveFileDownloader(transport);
        _diagnostics = diagnostics;
        _ownedClient = ownedClient;
    }

    public CloudProviderKind Kind => CloudProviderKind.GoogleDrive;

    // Set by `ListChildrenAsync`: the reason the last listing was incomplete, cleared when a
    // listing succeeds.
    public string? LastFailureMessage { get; private set; }

    // No cookies and no automatic redirects: a redirect is returned to the caller as the
    // outcome it is. There is no embedded client id or secret, which is what lets a fresh
    // install work with nothing but the link.
    public static GoogleDriveLinkProvider CreateDefault(Action<string>? diagnostics = null)
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            // Following a redirect to some other host would put bytes through a path nobody
            // validated, so redirects are left to `GoogleDriveTransport`.
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.All,
        });

        // Only this path hands over the client as owned, so Dispose releases it. A client passed
        // to the public constructor is left open.
        return new GoogleDriveLinkProvider(new GoogleDriveTransport(client), diagnostics, client);
    }

    // Parse-only on purpose: the folder-page fetch and key scrape happen in
    // `ListChildrenAsync`, so resolving a link costs no network round trip.
    public Task<CloudFolderRef?> TryResolveFolderAsync(string rawUrl, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        GoogleFolderLocator? locator = GoogleDriveUrlParser.TryParse(rawUrl);
        if (locator is null)
        {
            return Task.FromResult<CloudFolderRef?>(null);
        }

        // ResolvedUri keeps the raw link exactly as given. MaskedDisplay is a fixed label that
        // carries neither the folder id nor the resource key.
        var folder = new CloudFolderRef(
            CloudProviderKind.GoogleDrive,
            ResolvedUri: rawUrl,
            StableFolderId: locator.FolderId,
            ResourceKey: locator.ResourceKey,
            Access: FolderAccessDescription.AnyoneWithLink,
            MaskedDisplay: "Google Drive folder");

        return Task.FromResult<CloudFolderRef?>(folder);
    }

    // There is no credential to obtain, so there is no sign-in flow to run. Returns a
    // completed task rather than throwing.
    public Task SignInInteractiveAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    // Every branch that fails returns an *incomplete* snapshot carrying a reason — an empty
    // complete listing here would drive the local-file delete path and erase the whole
    // library. Completeness follows Google's own `incompleteSearch` flag on each page: a
    // truncated listing reads exactly like "the operator deleted files", so it is never taken
    // at face value.
    public async Task<CloudFolderSnapshot> ListChildrenAsync(CloudFolderRef folder, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(folder);

        // The locator is rebuilt from the stored ref on every call, so listing needs nothing kept
        // from resolving.
        var locator = new GoogleFolderLocator(folder.StableFolderId, folder.ResourceKey);

        try
        {
            (PageKeyExtraction extraction, bool requiresSharingFix) = await ScrapeKeysAsync(locator, ct).ConfigureAwait(false);
            // A missing key keeps the sharing-fix flag from the page fetch, so a 403 or 404 page
            // still asks for a sharing change.
            if (!extraction.Found)
            {
                return Incomplete(folder, extraction.FailureReason ?? GoogleDrivePageKeyExtractor.KeyNotFoundMessage, requiresSharingFix);
            }

            GoogleDriveListing listing = await _listing.ListFilesAsync(locator, extraction.Keys, ct).ConfigureAwait(false);
            if (!listing.IsComplete)
            {
                return Incomplete(folder, listing.FailureMessage ?? "Google Drive listing was incomplete");
            }

            // The working key is remembered only after a complete listing. A failed listing leaves
            // the previous key in place.
            _lastGoodKey = listing.WorkingKey;
            LastFailureMessage = null;
            return new CloudFolderSnapshot(folder, listing.Items, IsComplete: true, DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // This catch must stay ahead of the general catch below, which also matches
            // OperationCanceledException. Otherwise a caller's cancellation would turn into an
            // incomplete snapshot.
            throw;
        }

        // A transport failure carries whether it calls for a sign-in, which is passed on as
        // the snapshot's sharing-fix flag.
        catch (GoogleDriveTransportException ex)
        {
            return Incomplete(folder, "Google Drive folder could not be read: " + ex.Message, ex.RequiresSignIn);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        {
            // OperationCanceledException without a triggered caller token is the transport's own
            // read timeout, reported as an incomplete refresh rather than a cancellation.
            return Incomplete(folder, "Google Drive folder could not be read: " + ex.Message);
        }
    }

    // Downloads with the key the last listing resolved; only when no listing has succeeded
    // yet in this process is the folder page fetched for a key.
    public async Task DownloadToStagingAsync(CloudFolderRef folder, RemoteMediaItem item, string stagingPath, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(item);

        var locator = new GoogleFolderLocator(folder.StableFolderId, folder.ResourceKey);

        // A remembered key is used without fetching the page again. It stays until a later
        // complete listing replaces it.
        if (_lastGoodKey is not { } apiKey)
        {
            (PageKeyExtraction extraction, _) = await ScrapeKeysAsync(locator, ct).ConfigureAwait(false);
            if (!extraction.Found)
            {
                // Unlike listing, a missing key here throws instead of returning a reason.
                throw new GoogleDriveTransportException(extraction.FailureReason ?? GoogleDrivePageKeyExtractor.KeyNotFoundMessage);
            }

            // Without a remembered key, the first scraped candidate is used without a listing
            // check. It is not stored, so the next download scrapes the page again.
            apiKey = extraction.Keys[0];
        }

        await _downloader.DownloadAsync(locator, item.ProviderId, apiKey, stagingPath, ct).ConfigureAwait(false);
    }

    public void Dispose() => _ownedClient?.Dispose();

    // The folder page is where every key this provider can use lives. The request carries
    // `resourcekey` (built by `FolderPageUri`) when the link has one.
    private async Task<(PageKeyExtraction Extraction, bool RequiresSharingFix)> ScrapeKeysAsync(
        GoogleFolderLocator locator,
        CancellationToken ct)
    {
        Uri pageUri = FolderPageUri(locator);

        using HttpResponseMessage response = await _transport.GetAsync(pageUri, null, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // A 403 or 404 on the folder page means the link's sharing setting is wrong.
            bool requiresSharingFix = response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound;
            return (new PageKeyExtraction([], $"Google Drive folder page returned HTTP {(int)response.StatusCode} (is the link still shared with anyone who has it?)"), requiresSharingFix);
        }

        string html = await _transport.ReadCappedAsync(response, ct).ConfigureAwait(false);
        // A successful page fetch never asks for a sharing fix, even when no key is found in the
        // page.
        return (GoogleDrivePageKeyExtractor.Extract(html), false);
    }

    private static Uri FolderPageUri(GoogleFolderLocator locator)
    {
        // The folder id is percent-escaped so it always stays a single path segment.
        string uri = FolderPageEndpoint + "/" + Uri.EscapeDataString(locator.FolderId);

        // `resourcekey` opens the page of a folder whose link carries one; omitting it makes
        // a good link look revoked.
        if (!string.IsNullOrEmpty(locator.ResourceKey))
        {
            uri += "?resourcekey=" + Uri.EscapeDataString(locator.ResourceKey);
        }

        return new Uri(uri);
    }

    // Records the reason, reports it to diagnostics and returns an empty incomplete snapshot.
    private CloudFolderSnapshot Incomplete(CloudFolderRef folder, string message, bool requiresSharingFix = false)
    {
        LastFailureMessage = message;
        _diagnostics?.Invoke(message);
        // The snapshot always has no items and a fresh timestamp. requiresSharingFix is false
        // unless the caller passes it.
        return new CloudFolderSnapshot(folder, [], IsComplete: false, DateTimeOffset.UtcNow, requiresSharingFix);
    }
}
