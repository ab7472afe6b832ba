/*
 * Declares what a cloud folder source provides: resolving a raw URL to a nullable folder
 * reference, interactive sign-in, listing a folder's children as a snapshot, and downloading one
 * item to a staging path.
 */
using Signage.Core.Models;

namespace Signage.Core.Contracts;

public interface ICloudFolderProvider
{
    CloudProviderKind Kind { get; }
    Task<CloudFolderRef?> TryResolveFolderAsync(string rawUrl, CancellationToken ct);
    Task SignInInteractiveAsync(CancellationToken ct);
    Task<CloudFolderSnapshot> ListChildrenAsync(CloudFolderRef folder, CancellationToken ct);
    Task DownloadToStagingAsync(CloudFolderRef folder, RemoteMediaItem item, string stagingPath, CancellationToken ct);
}
