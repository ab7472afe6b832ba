using System.Net.Http;
using System.Text.RegularExpressions;
using Signage.Core.Constants;

namespace Signage.Cloud.Google;

/// <summary>
/// Downloads one Drive file's bytes into a staging path. The primary path is the official files
/// endpoint with alt=media. When that cannot serve the bytes, the downloader falls back to Drive's
/// download page and follows its confirm form.
/// </summary>
public sealed partial class GoogleDriveFileDownloader
{
    /// <summary>The official Drive files endpoint.</summary>
    public const string MediaEndpoint = "https://www.googleapis.com/drive/v3/files";

    /// <summary>Drive's download page, used as the fallback.</summary>
    public const string UserContentEndpoint = "https://drive.usercontent.google.com/download";

    private const string HtmlContentType = "text/html";
    private readonly GoogleDriveTransport _transport;

    public GoogleDriveFileDownloader(GoogleDriveTransport transport)
    {
        ArgumentNullException.ThrowIfNull(transport);
        _transport = transport;
    }

    /// <summary>
    /// Downloads <paramref name="fileId"/> for the given folder into <paramref name="stagingPath"/>.
    /// The resourceKey rides along when the folder has one.
    /// </summary>
    public async Task DownloadAsync(GoogleFolderLocator folder, string fileId, string apiKey, string stagingPath, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileId);
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingPath);

        string? resourceKeyHeader = folder.ResourceKey is { } resourceKey ? $"{fileId}/{resourceKey}" : null;

        // Primary: the official files endpoint with alt=media and supportsAllDrives=true.
        Uri mediaUri = new($"{MediaEndpoint}/{Uri.EscapeDataString(fileId)}?alt=media&supportsAllDrives=true&key={Uri.EscapeDataString(apiKey)}");
        using (HttpResponseMessage mediaResponse = await _transport.GetAsync(mediaUri, resourceKeyHeader, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            if (mediaResponse.IsSuccessStatusCode && !IsHtml(mediaResponse))
            {
                await WriteToStagingAsync(mediaResponse, stagingPath, ct).ConfigureAwait(false);
                return;
            }
        }

        // Fallback: Drive's download page, confirmed one level deep.
        await DownloadViaUserContentAsync(fileId, resourceKeyHeader, stagingPath, ct).ConfigureAwait(false);
    }

    private async Task DownloadViaUserContentAsync(string fileId, string? resourceKeyHeader, string stagingPath, CancellationToken ct)
    {
        Uri uri = new(UserContentEndpoint + "?id=" + Uri.EscapeDataString(fileId) + "&export=download");
        using (HttpResponseMessage first = await _transport.GetAsync(uri, resourceKeyHeader, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            if (!first.IsSuccessStatusCode)
            {
                throw new GoogleDriveTransportException($"Google Drive download failed with HTTP {(int)first.StatusCode} from {UrlRedaction.Redact(uri)}");
            }

            if (!IsHtml(first))
            {
                await WriteToStagingAsync(first, stagingPath, ct).ConfigureAwait(false);
                return;
            }

            // The HTML on this host is Drive's download page: follow the confirm form's action and hidden
            // inputs one level deep.
            string html = await _transport.ReadCappedAsync(first, ct).ConfigureAwait(false);
            uri = BuildConfirmUri(html) ?? throw new GoogleDriveTransportException("Google Drive page format changed (download confirm form not understood)");
        }

        using HttpResponseMessage second = await _transport.GetAsync(uri, resourceKeyHeader, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!second.IsSuccessStatusCode || IsHtml(second))
        {
            throw new GoogleDriveTransportException($"Google Drive did not return file bytes after the download confirm step ({UrlRedaction.Redact(uri)})");
        }

        await WriteToStagingAsync(second, stagingPath, ct).ConfigureAwait(false);
    }

    /// <summary>Builds the confirm URL from the download page: its form action (allow-listed) plus its hidden inputs.</summary>
    private static Uri? BuildConfirmUri(string html)
    {
        Match form = FormActionPattern().Match(html);
        string actionRaw = form.Success ? WebUnescape(form.Groups[1].Value) : UserContentEndpoint;
        if (!Uri.TryCreate(actionRaw, UriKind.Absolute, out Uri? action) || !GoogleDriveHosts.IsAllowed(action))
        {
            return null;
        }

        List<string> pairs = [];
        foreach (Match input in HiddenInputPattern().Matches(html))
        {
            string name = WebUnescape(input.Groups[1].Value);
            string value = WebUnescape(input.Groups[2].Value);
            if (name.Length > 0)
            {
                pairs.Add(Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value));
            }
        }

        if (pairs.Count == 0)
        {
            return null;
        }

        string separator = action.Query.Length > 1 ? "&" : "?";
        return new Uri(action.AbsoluteUri + separator + string.Join('&', pairs));
    }

    private static string WebUnescape(string value) => value.Replace("&amp;", "&", StringComparison.Ordinal);

    private static bool IsHtml(HttpResponseMessage response) => response.Content.Headers.ContentType?.MediaType?.Contains(HtmlContentType, StringComparison.OrdinalIgnoreCase) == true;

    private static async Task WriteToStagingAsync(HttpResponseMessage response, string stagingPath, CancellationToken ct)
    {
        string? directory = Path.GetDirectoryName(stagingPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        const long cap = SignageLimits.MaxFileBytes;
        if (response.Content.Headers.ContentLength is > cap)
        {
            throw new GoogleDriveTransportException($"Google Drive offered {response.Content.Headers.ContentLength} bytes, over the {cap} byte per-file limit");
        }

        try
        {
            await using Stream source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using FileStream destination = new(stagingPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            byte[] buffer = new byte[81920];
            long written = 0;
            while (true)
            {
                int read = await source.ReadAsync(buffer, ct).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                written += read;
                if (written > cap)
                {
                    throw new GoogleDriveTransportException($"Google Drive download exceeded the {cap} byte per-file limit");
                }

                await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            }
        }
        catch
        {
            File.Delete(stagingPath);
            throw;
        }
    }

    [GeneratedRegex("<form[^>]*\\baction=\"([^\"]+)\"", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex FormActionPattern();

    [GeneratedRegex("<input[^>]*\\btype=\"hidden\"[^>]*\\bname=\"([^\"]*)\"[^>]*\\bvalue=\"([^\"]*)\"", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex HiddenInputPattern();
}
