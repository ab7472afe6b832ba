namespace Signage.Core.Contracts;

/// <summary>
/// Persists the verified license (or none). Any newly verified license replaces the stored one; verification
/// is the sole authority on which license wins.
/// </summary>
public interface ILicenseStateStore
{
    /// <summary>
    /// Returns null when no verified license has been stored.
    /// </summary>
    Task<StoredLicense?> GetAsync(CancellationToken ct);
    /// <summary>
    /// Replaces any stored license outright; callers verify before calling.
    /// </summary>
    Task SetAsync(StoredLicense license, CancellationToken ct);
}
