using Signage.Core.Contracts;
using Signage.Core.Models;

namespace Signage.Cloud.Local;

/// <summary>
/// A device-local directory as a content source: no cloud API, no sign-in. Registered last, so
/// cloud links reach their own providers first.
/// </summary>
public sealed class LocalFolderProvider : ICloudFolderProvider
{
    /// <inheritdoc />
    public CloudProviderKind Kind => CloudProviderKind.LocalFolder;

    /// <summary>
    /// Accepts an existing absolute directory path or a file:// URI to one; null for anything
    /// else.
    /// </summary>
    public Task<CloudFolderRef?> TryResolveFolderAsync(string rawUrl, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var raw = rawUrl?.Trim();
        if (string.IsNullOrEmpty(raw))
        {
            return Task.FromResult<CloudFolderRef?>(null);
        }

        string? path = Uri.TryCreate(raw, UriKind.Absolute, out var uri) && uri.IsFile
            ? uri.LocalPath
            : Path.IsPathFullyQualified(raw) ? raw : null;
        if (path is null || !Directory.Exists(path))
        {
            return Task.FromResult<CloudFolderRef?>(null);
        }

        var full = Path.GetFullPath(path);
        return Task.FromResult<CloudFolderRef?>(new CloudFolderRef(
            CloudProviderKind.LocalFolder,
            new Uri(full).AbsoluteUri,
            full,
            ResourceKey: null,
            FolderAccessDescription.AnyoneWithLink,
            "Folder on this PC"));
    }

    /// <summary>A local folder needs no sign-in.</summary>
    public Task SignInInteractiveAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// The folder's files (not its subfolders); each file's full path is its id and its
    /// last-write time and size make its revision. An IO error gives an incomplete snapshot.
    /// </summary>
    public Task<CloudFolderSnapshot> ListChildrenAsync(CloudFolderRef folder, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ct.ThrowIfCancellationRequested();
        var items = new List<RemoteMediaItem>();
        try
        {
            foreach (var file in new DirectoryInfo(folder.StableFolderId).EnumerateFiles())
            {
                var modified = new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero);
                items.Add(new RemoteMediaItem(
                    file.FullName,
                    $"{modified.UtcTicks:x}-{file.Length}",
                    file.Name,
                    MimeType: null,
                    file.Length,
                    modified));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(new CloudFolderSnapshot(folder, [], false, DateTimeOffset.UtcNow));
        }

        return Task.FromResult(new CloudFolderSnapshot(folder, items, true, DateTimeOffset.UtcNow));
    }

    /// <summary>Copies the file to the staging path.</summary>
    public async Task DownloadToStagingAsync(CloudFolderRef folder, RemoteMediaItem item, string stagingPath, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(item);
        await using var source = File.OpenRead(item.ProviderId);
        await using var target = File.Create(stagingPath);
        await source.CopyToAsync(target, ct).ConfigureAwait(false);
    }
}
