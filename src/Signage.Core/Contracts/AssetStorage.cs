using Signage.Core.Models;

namespace Signage.Core.Contracts;

/// <summary>A completed-but-unindexed download.</summary>
public sealed record StagedFile(
    CloudProviderKind Source,
    string ProviderId,
    string RevisionMarker,
    string TempPath,
    string StagedPath);

/// <summary>Cross-provider identity: provider plus native file id.</summary>
public sealed record AssetIdentity(CloudProviderKind Source, string ProviderId);

/// <summary>
/// Store behind the sync flow: new assets become the next playlist revision, unlisted entries are
/// marked removed, and each sync run is recorded.
/// </summary>
public interface IPlaylistStore
{
    Task<PlaylistRevision?> GetCurrentRevisionAsync(CancellationToken ct);
    Task<IReadOnlyList<MediaAsset>> GetAssetsAsync(IEnumerable<Guid> assetIds, CancellationToken ct);

    /// <summary>
    /// Persist the new or changed assets and build the next revision snapshot.
    /// </summary>
    Task<PlaylistRevision> CommitRevisionAsync(
        IReadOnlyList<MediaAsset> newOrChangedAssets,
        IReadOnlyList<PlaylistEntry> entries,
        string sourceSyncRunId,
        CancellationToken ct);

    /// <summary>
    /// Mark entries absent from the provider's current listing as removed.
    /// </summary>
    Task ReconcileRemovalsAsync(IReadOnlyList<string> providerIdsStillPresent, CancellationToken ct);

    /// <summary>
    /// Collect unreferenced local files.
    /// </summary>
    Task<int> RunMaintenanceSweepAsync(CancellationToken ct);

    Task RecordSyncRunAsync(SyncRunResult result, CancellationToken ct);

    /// <summary>
    /// Default implementation that passes only each ProviderId to the string overload, so Source
    /// plays no part in which entries are kept. ToArray runs the projection once, before that call.
    /// </summary>
    Task ReconcileRemovalsAsync(IReadOnlyList<AssetIdentity> stillPresent, CancellationToken ct)
        => ReconcileRemovalsAsync(stillPresent.Select(i => i.ProviderId).ToArray(), ct);
}
