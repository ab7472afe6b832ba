using Signage.Core.Models;

namespace Signage.Core.Contracts;

/// <summary>
/// Owns the quarantine/staging lifecycle for every cloud download. A file becomes serviceable only by being
/// verified to its expected revision and size.
/// </summary>
public interface IStagingArea
{
    Task<IReadOnlyList<string>> ListOrphansAsync(CancellationToken ct);

    /// <summary>
    /// Returns how many orphans were recovered.
    /// </summary>
    Task<int> RecoverOrphansAsync(CancellationToken ct);

    /// <summary>
    /// The revision marker binds the staged file to the exact remote version expected.
    /// </summary>
    Task<StagedFile> AllocateAsync(
        CloudProviderKind source,
        string providerId,
        string revisionMarker,
        CancellationToken ct);

    Task CompleteAsync(StagedFile staged, CancellationToken ct);

    /// <summary>
    /// Compared with the expected size before promotion.
    /// </summary>
    Task<long> GetStagedSizeAsync(StagedFile staged, CancellationToken ct);

    /// <summary>
    /// Promotion is the only way a staged file becomes serviceable.
    /// </summary>
    Task<string> PromoteAsync(StagedFile staged, string finalFileName, CancellationToken ct);

    /// <summary>
    /// Whether a promoted file of that name is still in place.
    /// </summary>
    bool IsPromoted(string finalFileName);

    Task DiscardAsync(StagedFile staged, CancellationToken ct);
}
