namespace Signage.Core.Models;

public enum LicenseType
{
    /// <summary>
    /// Trial is the first member and so the default value of the type.
    /// </summary>
    Trial,
    Perpetual,
}

/// <summary>
/// Outcome of one staged sync pass. <see cref="AuthoritativeListingFailed"/> means the provider listing
/// itself did not complete, so no deletion may be applied. <see cref="PartialFailure"/> keeps verified
/// unchanged content. <see cref="SkippedAlreadyRunning"/> means a prior pass still held the mutex.
/// </summary>
public enum SyncRunOutcome
{
    Success,
    PartialFailure,
    /// <summary>
    /// When this is the outcome, local files must not be deleted.
    /// </summary>
    AuthoritativeListingFailed,
    SkippedAlreadyRunning,
}
