using Signage.Core.Models;

namespace Signage.Cloud.PCloud;

/// <summary>Public listing result for a folder share link.</summary>
public sealed record PCloudFolderListing(
    IReadOnlyList<RemoteMediaItem> Items,
    bool IsComplete,
    string? FailureMessage,
    PCloudRegion? WorkingRegion);

/// <summary>Direct download URI for a single file item, with alternate URIs
/// as fallbacks.</summary>
public sealed record PCloudDownloadTarget(Uri PrimaryUri, IReadOnlyList<Uri> Alternates);
