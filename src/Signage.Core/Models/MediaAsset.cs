namespace Signage.Core.Models;

/// <summary>
/// An asset that has been downloaded to local disk and is ready for the runtime loop
/// to render or play. The actual bytes live at <c>Path.Combine(MediaLibrary, LocalFileName)</c>.
/// </summary>
/// <param name="AssetId">Stable across renames and across local round-trips.</param>
/// <param name="Source">Cloud provider that hosts the canonical copy.</param>
/// <param name="ProviderId">Cloud-side identifier (Drive <c>fileId</c> or OneDrive <c>driveItem.id</c>). Required to resolve fresh downloadUrls.</param>
/// <param name="RevisionMarker">Cloud-side revision/eTag — the source of truth for "did the file change".</param>
/// <param name="LocalFileName">Filename within <c>MediaLibrary</c>. Stable across renames and across cloud providers, so the renderer can keep referring to this string without remapping.</param>
/// <param name="SizeBytes">Reported by the cloud provider on listing.</param>
/// <param name="PixelWidth">Native pixel width parsed from the file's image header. Null for non-image media and files whose dimensions are unknown.</param>
/// <param name="PixelHeight">Native pixel height — see <see cref="PixelWidth"/>.</param>
/// <param name="PublishedUtc">UTC instant the publish step wrote this asset into the playback manifest. Distinct from the cloud-side <see cref="RemoteMediaItem.LastModifiedUtc"/> which is the upstream file's modification time.</param>
public sealed record MediaAsset(
    Guid AssetId,
    CloudProviderKind Source,
    string ProviderId,
    string RevisionMarker,
    string LocalFileName,
    long SizeBytes,
    int? PixelWidth,
    int? PixelHeight,
    DateTimeOffset PublishedUtc);
