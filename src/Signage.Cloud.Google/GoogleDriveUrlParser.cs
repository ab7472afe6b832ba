using System.Text.RegularExpressions;

namespace Signage.Cloud.Google;

/// <summary>Locates a public Google Drive folder: its id plus optional resource-key secret.</summary>
/// <param name="FolderId">The Drive folder id.</param>
/// <param name="ResourceKey">
/// The <c>resourcekey</c> query secret from a shared link, or null when absent.
/// </param>
public sealed record GoogleFolderLocator(string FolderId, string? ResourceKey);

/// <summary>
/// Parses the common Drive folder URL shapes into a <see cref="GoogleFolderLocator"/>.
///
/// Supported shapes:
/// - https://drive.google.com/drive/folders/{ID}
/// - https://drive.google.com/drive/u/{n}/folders/{ID}?resourcekey=SECRET
/// - https://drive.google.com/drive/folders/{ID}?resourcekey=SECRET
/// - https://drive.google.com/open?id={ID}
/// - any URL with the id in a query parameter or in the hash fragment
///   (for example .../embeddedfolderview?id={ID}#grid with resourcekey=SECRET
///   carried inside the fragment)
/// </summary>
public static partial class GoogleDriveUrlParser
{
    /// <summary>Path segment that precedes a folder id in the shapes above.</summary>
    private const string FoldersSegment = "folders";

    /// <summary>
    /// Parses <paramref name="rawUrl"/> into a folder locator. Host policy is
    /// <see cref="GoogleDriveHosts.IsFolderPageHost"/>.
    /// </summary>
    /// <param name="rawUrl">Raw URL text, possibly surrounded by whitespace.</param>
    /// <returns>
    /// The parsed locator, or null when the URL is not an absolute URL on an
    /// allowed Google host, or when no folder id can be recognized. This parser
    /// never throws.
    /// </returns>
    public static GoogleFolderLocator? TryParse(string? rawUrl)
    {
        // Null, empty and whitespace-only input all return null.
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            return null;
        }

        // Trimming lets pasted links with stray whitespace parse. The host is checked before
        // anything else is read.
        if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out Uri? uri)
            || !GoogleDriveHosts.IsFolderPageHost(uri))
        {
            return null;
        }

        // Query string and fragment both carry real locator data (open?id=,
        // embeddedfolderview?id=, and resourcekey= inside a hash fragment), so
        // the fragment's query is merged INTO the same query map rather than
        // parsed separately: query values win when both carry the same key, and
        // the fragment only backfills what the query doesn't provide.
        Dictionary<string, string> query = ParseQuery(uri.Query);

        // Uri.Fragment includes the leading '#' and is empty when there is no fragment.
        string fragment = uri.Fragment.TrimStart('#');
        string fragmentPath = fragment;
        // Only text after the first '?' in the fragment is read as a query. A fragment like
        // "#grid" contributes only a path.
        int markerIndex = fragment.IndexOf('?', StringComparison.Ordinal);
        if (markerIndex >= 0)
        {
            fragmentPath = fragment[..markerIndex];
            foreach (KeyValuePair<string, string> pair in ParseQuery(fragment[markerIndex..]))
            {
                // TryAdd keeps the real query's value when both sides carry the same key.
                query.TryAdd(pair.Key, pair.Value);
            }
        }

        // Precedence: the actual URL path ("/folders/{ID}"), then a fragment path
        // ("#/folders/{ID}"), then the id query parameter (open?id={ID}).
        string? folderId = FromPath(uri.AbsolutePath)
                           ?? FromPath(fragmentPath)
                           ?? FromQuery(query);

        if (folderId is null)
        {
            return null;
        }

        // The lookup is case-insensitive through the map's comparer. The value is already decoded,
        // and a whitespace-only value counts as absent.
        string? resourceKey = query.TryGetValue("resourcekey", out string? value)
                              && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;

        return new GoogleFolderLocator(folderId, resourceKey);
    }

    /// <summary>
    /// Finds a folder id in a path by locating a "folders" segment followed by a
    /// valid id segment, so a leading "u/{n}/" account segment pair (for example
    /// /drive/u/2/folders/{ID}) is skipped over. Percent-encoded path segments
    /// are decoded before returning.
    /// </summary>
    private static string? FromPath(string path)
    {
        string[] segments = path.Split(
            '/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // The loop stops one short of the end, so a trailing "folders" with nothing after it is
        // ignored. If one candidate fails the id check, a later "folders" segment is still tried.
        for (int i = 0; i < segments.Length - 1; i++)
        {
            if (!string.Equals(segments[i], FoldersSegment, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Decoding happens after splitting, so an encoded slash cannot create new segments.
            // The decoded text must still match IdPattern.
            string candidate = Uri.UnescapeDataString(segments[i + 1]);
            if (IdPattern().IsMatch(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>Looks up and validates an explicit <c>id</c> query parameter.</summary>
    private static string? FromQuery(Dictionary<string, string> query)
    {
        // The query id must match the same pattern as a path id.
        if (!query.TryGetValue("id", out string? id) || !IdPattern().IsMatch(id))
        {
            return null;
        }

        return id;
    }

    /// <summary>
    /// Splits a query (or fragment-query) string into a case-insensitive map,
    /// URL-decoding keys and values. The first occurrence of a key wins.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase);

        // Only '&' separates pairs.
        foreach (string pair in query.TrimStart('?')
                     .Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int equals = pair.IndexOf('=', StringComparison.Ordinal);
            // Pairs with no '=' or an empty key are skipped. "id=" is kept with an empty value,
            // which then fails IdPattern.
            if (equals > 0)
            {
                // The first occurrence wins, so "?id=a&id=b" keeps a. Keys are compared after
                // decoding and case-insensitively. A '+' stays as-is rather than becoming a space.
                map.TryAdd(
                    Uri.UnescapeDataString(pair[..equals]),
                    Uri.UnescapeDataString(pair[(equals + 1)..]));
            }
        }

        return map;
    }

    /// <summary>
    /// Accepted folder ids: 8 to 128 URL-safe characters. Anchored so arbitrary
    /// path segments are never accepted as ids.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_-]{8,128}$", RegexOptions.CultureInvariant)]
    private static partial Regex IdPattern();
}
