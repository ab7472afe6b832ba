/*
 * Defines what a trial store saves: the trial state and an optional checkpoint that pairs the last
 * wall-clock UTC time with the last monotonic elapsed reading.
 */
using Signage.Core.Models;

namespace Signage.Core.Contracts;

public sealed record TrialCheckpoint(DateTimeOffset LastWallUtc, TimeSpan LastMonotonicElapsed);

/// <summary>
/// A null Checkpoint lets a record hold a state without any saved readings.
/// </summary>
public sealed record TrialStateRecord(TrialState State, TrialCheckpoint? Checkpoint);

/// <summary>
/// Persists trial elapsed time across restarts.
/// </summary>
public interface ITrialStateStore
{
    Task<TrialStateRecord?> GetAsync(CancellationToken ct);
    Task SetAsync(TrialStateRecord record, CancellationToken ct);
}
