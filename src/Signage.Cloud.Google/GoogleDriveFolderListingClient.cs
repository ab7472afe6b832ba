using System.Globalization;
using System.Net;
using System.Text.Json;
using Signage.Core.Models;

namespace Signage.Cloud.Google;

// The folder-listing client that turns a folder id + a candidate scraped key into
// typed remote media items.
//
// Listing goes through `https://www.googleapis.com/drive/v3/files` — Drive API v3 — which
// returns a flat `files` array alongside `nextPageToken` and accepts the `key` query
// parameter the page-scraper yields.
public sealed class GoogleDriveFolderListingClient
{
    // Drive API v3 file listing.
    public const string ListEndpoint = "https://www.googleapis.com/drive/v3/files";

    // Size and md5Checksum ride in the field mask alongside the modification time so the
    // rest of the pipeline gets a content fingerprint and a byte size — neither is left to
    // fall back on a timestamp alone.
    private const string FieldMask = "nextPageToken,incompleteSearch,files(id,name,mimeType,size,modifiedTime,md5Checksum)";

    // Maximum entries requested per page.
    private const int PageSize = 200;

    // Safety cap on paging loops so a misbehaving response can never spin here forever.
    private const int MaxPages = 200;

    private readonly GoogleDriveTransport _transport;

    public GoogleDriveFolderListingClient(GoogleDriveTransport transport)
    {
        ArgumentNullException.ThrowIfNull(transport);
        _transport = transport;
    }

    // Walks the folder's pages and, on the way, works out whether the listing succeeded with
    // any of the candidate keys.
    //
    // The candidates are tried in the order given, and the first key that opens the listing
    // wins. A key rejected with a 400, 401 or 403 on the first page is retried with the next
    // candidate. Once a key has returned a first page, every later page is read with it;
    // a later failure is reported rather than laundered into "try the next key".
    //
    // A 200 followed by an undecodable body resolves immediately and is never retried with a
    // different key. `incompleteSearch` or a failing status stops the walk the same way.
    public async Task<GoogleDriveListing> ListFilesAsync(
        GoogleFolderLocator folder,
        IReadOnlyList<string> candidateKeys,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(candidateKeys);

        // An empty candidate list returns the same "key not found" reason the provider uses when
        // the page scrape finds nothing, so the caller sees one message for both cases.
        if (candidateKeys.Count == 0)
        {
            return new GoogleDriveListing(
                [],
                IsComplete: false,
                FailureMessage: GoogleDrivePageKeyExtractor.KeyNotFoundMessage,
                WorkingKey: null);
        }

        // Only the reason from the last refused key survives; each rejection overwrites the one
        // before it.
        string? lastFailure = null;

        foreach (string key in candidateKeys)
        {
            (GoogleDriveListing? resolved, string? failure) = await ListWithKeyAsync(folder, key, ct).ConfigureAwait(false);
            // A non-null listing is final, whether complete or failed. Only a first-page key
            // rejection returns null and moves on to the next candidate.
            if (resolved is not null)
            {
                return resolved;
            }

            lastFailure = failure;
        }

        // Reached only when every candidate was refused on its first page.
        return new GoogleDriveListing(
            [],
            IsComplete: false,
            FailureMessage: lastFailure
                ?? "Google Drive rejected every key found on the folder page (page format may have changed)",
            WorkingKey: null);
    }

    private async Task<(GoogleDriveListing? resolved, string? failure)> ListWithKeyAsync(
        GoogleFolderLocator folder,
        string key,
        CancellationToken ct)
    {
        var items = new List<RemoteMediaItem>();
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        string? pageToken = null;

        // Sent as "folderId/resourceKey", so folder "abc" with resource key "xyz" gives "abc/xyz".
        // It is null when the link has no resource key.
        string? resourceKeyHeader = folder.ResourceKey is null
            ? null
            : folder.FolderId + "/" + folder.ResourceKey;

        // With PageSize 200, the cap allows up to 40,000 entries before the walk is given up as
        // failed.
        for (int page = 0; page < MaxPages; page++)
        {
            string json;
            try
            {
                // ResponseHeadersRead lets the status be checked before any body is read. The
                // response is disposed on every path out of this block.
                using var response = await _transport.GetAsync(
                    BuildUri(folder, key, pageToken),
                    resourceKeyHeader,
                    HttpCompletionOption.ResponseHeadersRead,
                    ct).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    int statusCode = (int)response.StatusCode;
                    if (page == 0 && IsKeyRejection(response.StatusCode))
                    {
                        // Only the first page may be retried with another candidate: a
                        // rejection there most often means this particular key cannot
                        // authorize the folder's listing.
                        return (null, $"Google Drive refused the key scraped from the folder page (HTTP {statusCode})");
                    }

                    // Any other status, or a rejection after the first page, ends the walk without
                    // trying other keys. The page number is reported one-based.
                    return (Failed($"Google Drive listing failed with HTTP {statusCode} on page {page + 1}"), null);
                }

                json = await _transport.ReadCappedAsync(response, ct).ConfigureAwait(false);
            }
            catch (GoogleDriveTransportException ex)
            {
                // Transport failures are final as well; they never count as a key rejection.
                return (Failed($"Google Drive listing failed on page {page + 1}: {ex.Message}"), null);
            }

            GoogleDrivePage parsed;
            try
            {
                parsed = ParsePage(json);
            }
            catch (JsonException)
            {
                return (Failed("Google Drive page format changed (listing response was not the expected JSON)"), null);
            }

            if (parsed.IncompleteSearch)
            {
                // A truncated listing cannot be trusted to drive a sync: treating it as
                // complete would, on a later pass, look exactly like the operator deleted
                // a file and get it deleted locally.
                return (Failed("Google Drive reported an incomplete search for this folder"), null);
            }

            foreach (RemoteMediaItem item in parsed.Items)
            {
                // Ids are deduplicated across pages by ordinal comparison. A file repeated on a
                // later page keeps its first occurrence.
                if (seenIds.Add(item.ProviderId))
                {
                    items.Add(item);
                }
            }

            pageToken = parsed.NextPageToken;
            // An empty token ends the walk just like a missing one. Only here is the listing
            // complete and the key recorded as working.
            if (string.IsNullOrEmpty(pageToken))
            {
                return (new GoogleDriveListing(items, IsComplete: true, FailureMessage: null, WorkingKey: key), null);
            }
        }

        // Hitting the page cap gives a failed listing, never a partial one, so the items gathered
        // so far are dropped.
        return (Failed($"Google Drive listing exceeded {MaxPages} pages"), null);
    }

    /// <summary>
    /// A failed listing always carries no items and no working key.
    /// </summary>
    private static GoogleDriveListing Failed(string message) =>
        new([], IsComplete: false, FailureMessage: message, WorkingKey: null);

    /// <summary>
    /// Only these three statuses count as a key problem. A 404, 429 or 5xx on the first page fails
    /// the listing outright.
    /// </summary>
    private static bool IsKeyRejection(HttpStatusCode status) =>
        status is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;

    private static Uri BuildUri(GoogleFolderLocator folder, string key, string? pageToken)
    {
        var query = new List<string>
        {
            $"q={Uri.EscapeDataString($"'{folder.FolderId}' in parents and trashed=false")}",
            $"fields={Uri.EscapeDataString(FieldMask)}",
            $"pageSize={PageSize.ToString(CultureInfo.InvariantCulture)}",

            // A signage folder that lives on a shared drive, or is shared in through one, must
            // still be listed.
            "supportsAllDrives=true",
            "includeItemsFromAllDrives=true",
            $"key={Uri.EscapeDataString(key)}",
        };

        if (!string.IsNullOrEmpty(pageToken))
        {
            query.Add($"pageToken={Uri.EscapeDataString(pageToken)}");
        }

        return new Uri(ListEndpoint + "?" + string.Join('&', query));
    }

    private static GoogleDrivePage ParsePage(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;

        // Only a JSON true counts. A missing flag or any other value kind reads as a complete
        // page.
        bool incomplete = root.TryGetProperty("incompleteSearch", out JsonElement incompleteEl)
                          && incompleteEl.ValueKind == JsonValueKind.True;

        string? nextPageToken = root.TryGetProperty("nextPageToken", out JsonElement tokenEl)
                                && tokenEl.ValueKind == JsonValueKind.String
            ? tokenEl.GetString()
            : null;

        var items = new List<RemoteMediaItem>();
        // A page without a files array adds no items but still follows nextPageToken.
        if (root.TryGetProperty("files", out JsonElement filesEl) && filesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement file in filesEl.EnumerateArray())
            {
                RemoteMediaItem? item = MapFile(file);
                if (item is not null)
                {
                    items.Add(item);
                }
            }
        }

        return new GoogleDrivePage(items, nextPageToken, incomplete);
    }

    private static RemoteMediaItem? MapFile(JsonElement file)
    {
        string? id = ReadString(file, "id");
        // Entries without an id are dropped, because the id is both the dedup key and the provider
        // id.
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        string mimeType = ReadString(file, "mimeType") ?? "application/octet-stream";
        string name = ReadString(file, "name") ?? id;
        string? checksum = ReadString(file, "md5Checksum");

        // A missing or non-numeric size becomes 0, so the synthetic change token then ends in
        // "|0".
        long size = long.TryParse(ReadString(file, "size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsedSize)
            ? parsedSize
            : 0;

        // A missing or unparseable modifiedTime becomes the Unix epoch. A value without an offset
        // is read as UTC.
        DateTimeOffset modified = DateTimeOffset.TryParse(
            ReadString(file, "modifiedTime"),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out DateTimeOffset parsedModified)
            ? parsedModified
            : DateTimeOffset.UnixEpoch;

        // Google's md5Checksum is the object's real fingerprint, so it becomes the remote
        // change token verbatim. When Google withholds it, fall back to a synthetic token so
        // modifiedTime and size still move it forward.
        string changeToken = !string.IsNullOrEmpty(checksum)
            ? checksum
            : string.Create(CultureInfo.InvariantCulture, $"{modified.UtcDateTime:O}|{size}");

        // ContentFingerprint stays null when Google sends no checksum, so the synthetic token is
        // never passed on as a content hash.
        return new RemoteMediaItem(id, changeToken, name, mimeType, size, modified, ContentFingerprint: checksum);
    }

    private static string? ReadString(JsonElement element, string property) =>
        element.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private sealed record GoogleDrivePage(
        IReadOnlyList<RemoteMediaItem> Items,
        string? NextPageToken,
        bool IncompleteSearch);
}
