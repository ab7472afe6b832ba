using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Signage.Core.Models;

namespace Signage.Cloud.PCloud;

/// <summary>
/// Talks to pCloud's public-link API. Separate from <see cref="PCloudFileDownloader"/> so this
/// can be driven in tests by a mock transport that feeds it canned responses, without a real
/// pCloud account.
/// </summary>
public sealed class PCloudApiClient
{
    /// <summary>
    /// The code went away: the owner unshared, deleted, or expired the link the player was running.
    /// </summary>
    public const string LinkNoLongerSharedMessage = "This pCloud link is no longer shared.";

    /// <summary>
    /// The pasted link is for one file, not a folder.
    /// A signage player plays folders, so this is a link mistake rather than a network problem.
    /// </summary>
    public const string SingleFileLinkMessage =
        "That pCloud link points to a single file, not a folder. Share the folder itself and paste that link.";

    /// <summary>
    /// A defensive ceiling on the number of entries read from one folder listing.
    /// </summary>
    private const int MaxContentEntries = 5000;

    private readonly PCloudTransport _transport;

    /// <param name="transport">The SSRF-safe HTTP transport.</param>
    public PCloudApiClient(PCloudTransport transport)
    {
        ArgumentNullException.ThrowIfNull(transport);
        _transport = transport;
    }

    /// <summary>The API endpoint that serves a public link for the given region.</summary>
    public static Uri ShowPublinkUri(PCloudRegion region, string code) =>
        new($"https://{PCloudHosts.ApiHostFor(region)}/showpublink?code={Uri.EscapeDataString(code)}");

    /// <summary>
    /// The API endpoint that names the content servers for one file.
    /// </summary>
    public static Uri DownloadLinkUri(PCloudRegion region, string code, string fileId) =>
        new($"https://{PCloudHosts.ApiHostFor(region)}/getpublinkdownload" +
            $"?code={Uri.EscapeDataString(code)}&fileid={Uri.EscapeDataString(fileId)}");

    /// <summary>Maps a <c>showpublink</c> result code to a sentence an installer can act on.</summary>
    public static string MessageForResult(int result) => result switch
    {
        0 => "OK",
        1028 => "That pCloud link is missing its code. Copy the whole link from pCloud and paste it again.",
        7001 => LinkNoLongerSharedMessage,
        7002 => "This pCloud link was deleted by its owner.",
        7004 => "This pCloud link has expired.",
        7005 => "This pCloud link has reached its traffic limit. It should work again once the owner's limit resets.",
        7006 => "This pCloud link has reached its maximum number of downloads.",
        _ => string.Create(CultureInfo.InvariantCulture, $"pCloud refused the link (error {result}).")
    };

    /// <summary>
    /// Lists a pCloud public folder. <paramref name="locator"/>'s preferred region is tried
    /// first; the other region is tried only when that names the code as unknown, because a
    /// code's answer is otherwise authoritative.
    /// </summary>
    /// <remarks>
    /// Never pass the user's text through to the URL: <see cref="PCloudLinkLocator"/> yields a
    /// clean code and a pCloud host, and only those two are interpolated here.
    /// </remarks>
    public async Task<PCloudFolderListing> ListFolderAsync(PCloudLinkLocator locator, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(locator);

        string? lastError = null;
        // Both regions run at most once each, so one unknown code costs two requests at most.
        foreach (var region in RegionOrder(locator.PreferredRegion))
        {
            var attempt = await ListInRegionAsync(locator.Code, region, ct).ConfigureAwait(false);
            if (attempt.Listing is not null)
            {
                return attempt.Listing;
            }

            // Overwritten on each pass, so after an unknown-code retry the second region's answer
            // is the one reported.
            lastError = attempt.FailureMessage;
            if (!attempt.TryOtherRegion)
            {
                break;
            }
        }

        // Reached only when no region produced a listing; the fallback text covers a loop that
        // ended without recording any message.
        return new PCloudFolderListing(Array.Empty<RemoteMediaItem>(), false,
            lastError ?? LinkNoLongerSharedMessage, null);
    }

    /// <summary>
    /// Resolves the content host(s) for one file. All of them are returned, the first one as the
    /// primary.
    /// </summary>
    public async Task<PCloudDownloadTarget> GetDownloadTargetAsync(
        string code, PCloudRegion region, string fileId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileId);

        var uri = DownloadLinkUri(region, code, fileId);
        string body;
        // The response is disposed before parsing, so the connection is freed even when the body
        // turns out unreadable.
        using (var response = await _transport.GetAsync(
                   uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new PCloudTransportException(
                    $"pCloud download lookup failed with HTTP {(int)response.StatusCode} from {UrlRedaction.Redact(uri)}");
            }

            body = await _transport.ReadCappedAsync(response, ct).ConfigureAwait(false);
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(body);
        }
        catch (JsonException ex)
        {
            throw new PCloudTransportException("pCloud returned an unreadable download response", ex);
        }

        using (document)
        {
            var root = document.RootElement;

            var result = ReadResult(root);
            if (result != 0)
            {
                // Unlike folder listing, a non-zero result here throws rather than returning a
                // message, so callers see it as a transport failure.
                throw new PCloudTransportException(MessageForResult(result));
            }

            var path = ReadString(root, "path");
            // Path and hosts are both required, because each candidate URL is the host followed
            // directly by this path.
            if (string.IsNullOrEmpty(path) || !root.TryGetProperty("hosts", out var hosts)
                || hosts.ValueKind != JsonValueKind.Array)
            {
                throw new PCloudTransportException("pCloud download response was missing its host or path");
            }

            var uris = new List<Uri>();
            foreach (var entry in hosts.EnumerateArray())
            {
                // Non-string and blank host entries are skipped quietly; only a well-formed host
                // outside the allow-list aborts the whole lookup.
                if (entry.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var host = entry.GetString();
                if (string.IsNullOrWhiteSpace(host)
                    || !Uri.TryCreate("https://" + host + path, UriKind.Absolute, out var candidate))
                {
                    continue;
                }

                // This is the one place a pCloud answer names a URL the client did not choose,
                // so it is checked against the content-host allow-list before anything downloads.
                if (!PCloudHosts.IsContentHostAllowed(candidate))
                {
                    throw new PCloudTransportException(
                        $"refused a pCloud download host outside the allow-list: {UrlRedaction.Redact(candidate)}");
                }

                uris.Add(candidate);
            }

            if (uris.Count == 0)
            {
                throw new PCloudTransportException("pCloud download response named no usable host");
            }

            // Order from the response is kept, so the first usable host becomes the primary.
            return new PCloudDownloadTarget(uris[0], uris);
        }
    }

    /// <summary>The preferred region first, the other one second.</summary>
    private static IEnumerable<PCloudRegion> RegionOrder(PCloudRegion preferred) =>
        preferred == PCloudRegion.Europe
            ? new[] { PCloudRegion.Europe, PCloudRegion.UnitedStates }
            : new[] { PCloudRegion.UnitedStates, PCloudRegion.Europe };

    /// <summary>
    /// <paramref name="TryOtherRegion"/> is true only for the "your region is wrong" answer:
    /// a code unknown to this endpoint. Every other failure is final, so a real error is never
    /// masked by a clean answer from the other data center.
    /// </summary>
    private sealed record RegionAttempt(PCloudFolderListing? Listing, string? FailureMessage, bool TryOtherRegion)
    {
        public static RegionAttempt Succeeded(PCloudFolderListing listing) => new(listing, null, false);

        public static RegionAttempt Failed(string message, bool tryOtherRegion) =>
            new(null, message, tryOtherRegion);
    }

    private async Task<RegionAttempt> ListInRegionAsync(string code, PCloudRegion region, CancellationToken ct)
    {
        var uri = ShowPublinkUri(region, code);

        string body;
        try
        {
            // A failure in the first region never falls through to the second one, because every
            // HTTP or transport error is marked final.
            using var response = await _transport.GetAsync(
                    uri, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return RegionAttempt.Failed(
                    string.Create(CultureInfo.InvariantCulture,
                        $"pCloud could not be reached (HTTP {(int)response.StatusCode}). The last playlist keeps playing."),
                    false);
            }

            body = await _transport.ReadCappedAsync(response, ct).ConfigureAwait(false);
        }
        catch (PCloudTransportException ex)
        {
            return RegionAttempt.Failed("pCloud folder could not be read: " + ex.Message, false);
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            return RegionAttempt.Failed("pCloud returned something this player could not read (the link API may have changed).", false);
        }

        using (document)
        {
            var root = document.RootElement;
            var result = ReadResult(root);

            if (result != 0)
            {
                // Only 7001 asks for the other region. A code that is deleted, expired or
                // rate-limited gives the same answer in both regions, so that answer stands.
                return RegionAttempt.Failed(MessageForResult(result), result == 7001);
            }

            if (!root.TryGetProperty("metadata", out var metadata) || metadata.ValueKind != JsonValueKind.Object)
            {
                return RegionAttempt.Failed("pCloud returned a link with no contents (the link API may have changed).", false);
            }

            if (!ReadBool(metadata, "isfolder"))
            {
                return RegionAttempt.Failed(SingleFileLinkMessage, false);
            }

            var items = new List<RemoteMediaItem>();
            // Entries are deduplicated by provider id with ordinal comparison. When a file id
            // repeats, the first entry wins and the later ones are dropped.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // A folder with a missing or non-array contents still succeeds, as an empty listing.
            if (metadata.TryGetProperty("contents", out var contents) && contents.ValueKind == JsonValueKind.Array)
            {
                var count = 0;
                foreach (var entry in contents.EnumerateArray())
                {
                    // Passing the ceiling fails the whole listing rather than truncating it. A
                    // partial playlist would otherwise be played as if it were complete.
                    if (++count > MaxContentEntries)
                    {
                        return RegionAttempt.Failed(
                            string.Create(CultureInfo.InvariantCulture,
                                $"This pCloud folder holds more than {MaxContentEntries} entries, which is more than the player will list."),
                            false);
                    }

                    var item = MapEntry(entry);
                    if (item is not null && seen.Add(item.ProviderId))
                    {
                        items.Add(item);
                    }
                }
            }

            // The region that answered is recorded, so later download lookups can go straight to
            // it.
            return RegionAttempt.Succeeded(new PCloudFolderListing(items, true, null, region));
        }
    }

    /// <summary>
    /// Maps one <c>contents</c> entry to a <see cref="RemoteMediaItem"/>. Subfolders are skipped
    /// rather than recursed into.
    /// </summary>
    private static RemoteMediaItem? MapEntry(JsonElement entry)
    {
        // Non-object entries are dropped, along with any entry whose isfolder is literally true.
        if (entry.ValueKind != JsonValueKind.Object || ReadBool(entry, "isfolder"))
        {
            return null;
        }

        // A missing content type falls back to the generic binary type instead of dropping the
        // file.
        var contentType = ReadString(entry, "contenttype") ?? "application/octet-stream";
        var name = ReadString(entry, "name");
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        // Files without a numeric fileid are skipped, since a download later needs that id.
        var fileId = ReadNumberAsString(entry, "fileid");
        if (string.IsNullOrEmpty(fileId))
        {
            return null;
        }

        // A missing or non-integer size reads as 0, and a missing or unparsable modified time
        // reads as the Unix epoch.
        var size = ReadInt64(entry, "size");
        var modified = ReadTimestamp(entry, "modified");
        var hash = ReadNumberAsString(entry, "hash");

        // pCloud's content hash is the best change signal available, and unlike a name or size
        // it moves when different content is uploaded under the same filename.
        var version = !string.IsNullOrEmpty(hash)
            ? "hash:" + hash
            : string.Create(CultureInfo.InvariantCulture, $"{modified.UtcDateTime:O}|{size}");

        return new RemoteMediaItem(fileId, version, name, contentType, size, modified, hash);
    }

    /// <summary>
    /// -1 stands in for an absent or non-integer result, so it fails as an unknown pCloud error
    /// rather than passing as success.
    /// </summary>
    private static int ReadResult(JsonElement root) =>
        root.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Number
        && result.TryGetInt32(out var value)
            ? value
            : -1;

    /// <summary>
    /// Only a JSON true counts; strings like "true" or the number 1 read as false.
    /// </summary>
    private static bool ReadBool(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.True;

    private static string? ReadString(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// pCloud sends ids and hashes as unquoted 64-bit numbers. The raw text is kept, so a hash
    /// is never round-tripped through a double.
    /// </summary>
    private static string? ReadNumberAsString(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetRawText()
            : null;

    private static long ReadInt64(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt64(out var number)
            ? number
            : 0;

    private static DateTimeOffset ReadTimestamp(JsonElement element, string property) =>
        DateTimeOffset.TryParse(ReadString(element, property), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value)
            ? value
            : DateTimeOffset.UnixEpoch;
}
