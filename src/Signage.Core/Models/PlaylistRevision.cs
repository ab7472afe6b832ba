/*
 * Immutable numbered snapshot of playlist entries, with an optional sync run ID that may be null.
 */
namespace Signage.Core.Models;

public sealed record PlaylistRevision(
    Guid RevisionId,
    int SequenceNumber,
    IReadOnlyList<PlaylistEntry> Entries,
    DateTimeOffset CommittedUtc,
    string? SourceSyncRunId);
