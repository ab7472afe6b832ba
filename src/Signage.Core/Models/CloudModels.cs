namespace Signage.Core.Models;

/// <summary>
/// The content sources a customer can choose. <c>LocalFolder</c> is a device-local directory a customer
/// points us at and bypasses every cloud API.
/// </summary>
public enum CloudProviderKind
{
    GoogleDrive,
    /// <summary>
    /// Bypasses every cloud API, so the cloud folder-sharing options do not apply to it.
    /// </summary>
    LocalFolder,
    PCloud,
}

/// <summary>How a locked Google Drive folder is to be exposed.</summary>
public enum FolderAccessDescription
{
    /// <summary>
    /// The only exposure mode currently defined.
    /// </summary>
    AnyoneWithLink,
}

/// <summary>One file of a provider's folder listing.</summary>
/// <param name="ProviderId">The provider's own id for the file.</param>
/// <param name="RevisionMarker">Changes whenever the file's content changes.</param>
/// <param name="Name">The file name as the folder shows it.</param>
/// <param name="MimeType">The content type the provider reports, when it reports one.</param>
/// <param name="SizeBytes">The size the provider reports.</param>
/// <param name="LastModifiedUtc">The provider's modification time.</param>
/// <param name="ContentFingerprint">A checksum of the content, when the provider gives one.</param>
public sealed record RemoteMediaItem(
    string ProviderId,
    string RevisionMarker,
    string Name,
    string? MimeType,
    long SizeBytes,
    DateTimeOffset LastModifiedUtc,
    string? ContentFingerprint = null);

/// <summary>A shared folder resolved by its provider from the link a customer pasted.</summary>
/// <param name="Provider">The provider that resolved the link.</param>
/// <param name="ResolvedUri">The link as resolved.</param>
/// <param name="StableFolderId">The provider's stable id for the folder.</param>
/// <param name="ResourceKey">The extra key some shared links need, when there is one.</param>
/// <param name="Access">How the folder is exposed.</param>
/// <param name="MaskedDisplay">A display form that hides the link's secret parts.</param>
public sealed record CloudFolderRef(
    CloudProviderKind Provider,
    string ResolvedUri,
    string StableFolderId,
    string? ResourceKey,
    FolderAccessDescription Access,
    string MaskedDisplay);

/// <summary>One listing of a folder.</summary>
/// <param name="Folder">The folder listed.</param>
/// <param name="Items">The files found.</param>
/// <param name="IsComplete">False when the listing stopped early; nothing may then be deleted.</param>
/// <param name="ListedUtc">When the listing was taken.</param>
/// <param name="RequiresSharingFix">True when the folder's sharing settings keep its files from being read.</param>
public sealed record CloudFolderSnapshot(
    CloudFolderRef Folder,
    IReadOnlyList<RemoteMediaItem> Items,
    bool IsComplete,
    DateTimeOffset ListedUtc,
    bool RequiresSharingFix = false);

/// <summary>The folders a device syncs from.</summary>
/// <param name="Folders">The configured folders, in order.</param>
public sealed record SignageSourceConfig(IReadOnlyList<CloudFolderRef> Folders);
