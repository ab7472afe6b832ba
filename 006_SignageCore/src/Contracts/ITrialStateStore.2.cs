namespace Signage.Core.Contracts;

/// <summary>
/// Persists trial elapsed time across restarts.
/// </summary>
public interface ITrialStateStore
{
    /// <summary>
    /// Elapsed trial time lives here so restarts do not reset it.
    /// </summary>
    Task<TrialStateRecord> GetAsync(CancellationToken ct);
    Task SetAsync(TrialStateRecord record, CancellationToken ct);
}
