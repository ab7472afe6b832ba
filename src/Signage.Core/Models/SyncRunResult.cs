/*
 * Immutable summary of one sync run: its timing, outcome and item counts, with CompletedUtc
 * nullable and AnyFolderRequiresSharingFix false unless set.
 */
namespace Signage.Core.Models;

public sealed record SyncRunResult(
    string SyncRunId,
    DateTimeOffset StartedUtc,
    DateTimeOffset? CompletedUtc,
    SyncRunOutcome Outcome,
    int ItemsAdded,
    int ItemsReplaced,
    int ItemsRemoved,
    string? MaintenanceMessage,
    bool AnyFolderRequiresSharingFix = false);
