/*
 * Immutable record pairing an asset ID with a sort order and its source provider item.
 */
namespace Signage.Core.Models;

public sealed record PlaylistEntry(
    Guid AssetId,
    int SortOrder,
    CloudProviderKind SourceProvider,
    string SourceProviderId);
