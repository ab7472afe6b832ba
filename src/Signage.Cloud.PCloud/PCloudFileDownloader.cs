using System.Net.Http;
using Signage.Core.Constants;
using Signage.Core.Models;

namespace Signage.Cloud.PCloud;

/// <summary>
/// Downloads one pCloud file through the SSRF-safe transport from the primary content host
/// pCloud names for it.
/// </summary>
public sealed class PCloudFileDownloader
{
    private const string HtmlContentType = "text/html";

    private readonly PCloudTransport _transport;
    private readonly PCloudApiClient _api;

    /// <param name="transport">The SSRF-safe HTTP transport.</param>
    /// <param name="api">The API client that names the content hosts.</param>
    public PCloudFileDownloader(PCloudTransport transport, PCloudApiClient api)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(api);
        _transport = transport;
        _api = api;
    }

    /// <summary>
    /// Streams one file to a staging path.
    /// </summary>
    public async Task DownloadAsync(
        string code, PCloudRegion region, string fileId, string stagingPath, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileId);
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingPath);

        var target = await _api.GetDownloadTargetAsync(code, region, fileId, ct).ConfigureAwait(false);

        // This response is disposed in the finally below, so it is released on every exit path
        // after the headers arrive.
        var response = await _transport.GetAsync(
                target.PrimaryUri, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);

        try
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new PCloudTransportException(
                    $"pCloud download failed with HTTP {(int)response.StatusCode} from {UrlRedaction.Redact(target.PrimaryUri)}");
            }

            // A served HTML page here means the content host returned a page instead of file
            // bytes -- the signature of an expired or region-mismatched link. Refusing it is
            // what stops a later decoder from being pointed at an HTML page.
            var contentType = response.Content.Headers.ContentType?.MediaType;
            // The check is a substring test ignoring case, so any media type containing text/html
            // is refused. A response with no content type at all passes.
            if (contentType is not null
                && contentType.Contains(HtmlContentType, StringComparison.OrdinalIgnoreCase))
            {
                throw new PCloudTransportException(
                    $"pCloud served '{contentType}' instead of file bytes from {UrlRedaction.Redact(target.PrimaryUri)} -- likely an expired/region-mismatched link, not real content.");
            }

            await WriteToStagingAsync(response, stagingPath, ct).ConfigureAwait(false);
        }
        finally
        {
            response.Dispose();
        }
    }

    private static async Task WriteToStagingAsync(
        HttpResponseMessage response, string stagingPath, CancellationToken ct)
    {
        // A bare file name has no directory part, so nothing is created and the file is written
        // relative to the working directory.
        var directory = Path.GetDirectoryName(stagingPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        long cap = SignageLimits.MaxFileBytes;
        // The declared length is checked first so an oversized file is refused before any bytes
        // are read. A missing length is still caught by the running count below.
        if (response.Content.Headers.ContentLength is { } declared && declared > cap)
        {
            throw new PCloudTransportException(
                $"pCloud offered {declared} bytes, over the {cap} byte per-file limit");
        }

        try
        {
            await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var destination = new FileStream(
                stagingPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);

            var buffer = new byte[81920];
            long written = 0;
            while (true)
            {
                var read = await source.ReadAsync(buffer, ct).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                written += read;
                // The limit is checked before the chunk is written, so the staged file never grows
                // past the cap.
                if (written > cap)
                {
                    throw new PCloudTransportException(
                        $"pCloud download exceeded the {cap} byte per-file limit");
                }

                await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            }
        }
        catch
        {
            // Never leave a partial file behind to be mistaken for a finished one.
            File.Delete(stagingPath);
            // The staging file is opened with FileMode.Create, so any earlier file at this path
            // has already been truncated before this delete runs.
            throw;
        }
    }
}
