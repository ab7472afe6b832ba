using Signage.Core.Constants;
using Signage.Core.Contracts;
using Signage.Core.Models;

namespace Signage.Core.Licensing;

/// <summary>
/// Snapshot of the effective lock state. A verified perpetual license always wins over the trial.
/// </summary>
public sealed record TrialStatus(
    bool IsLicensed,
    bool IsExpired,
    TimeSpan Remaining,
    bool ClockRollbackSuspected,
    TrialState State,
    DateTimeOffset? UpdatesUntilUtc = null,
    MaintenanceState? Maintenance = null)
{
    public MaintenanceState MaintenanceOrUnlicensed => Maintenance ?? MaintenanceState.Unlicensed;
}

/// <summary>
/// Device-local trial and perpetual-license enforcement state.
///
/// A clock rollback is suspected when the wall clock lags behind the last checkpoint advanced by the
/// monotonic clock, beyond <see cref="RollbackTolerance"/>. <see cref="EvaluateAsync"/> distrusts a
/// signed perpetual license when <see cref="IBeaconStateStore"/> shows it revoked.
/// </summary>
public sealed class TrialPolicy
{
    public static readonly TimeSpan RollbackTolerance = TimeSpan.FromMinutes(5);

    private static readonly TrialState EmptyState = new(null, null, null, false, false);

    private readonly IClock _clock;
    private readonly ITrialStateStore _trialStore;
    private readonly ILicenseStateStore _licenseStore;
    private readonly ILicenseVerifier _verifier;
    private readonly IDeviceIdentity _identity;
    private readonly IBeaconStateStore? _beaconState;

    public TrialPolicy(
        IClock clock,
        ITrialStateStore trialStore,
        ILicenseStateStore licenseStore,
        ILicenseVerifier verifier,
        IDeviceIdentity identity,
        IBeaconStateStore? beaconState = null)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(trialStore);
        ArgumentNullException.ThrowIfNull(licenseStore);
        ArgumentNullException.ThrowIfNull(verifier);
        ArgumentNullException.ThrowIfNull(identity);
        _clock = clock;
        _trialStore = trialStore;
        _licenseStore = licenseStore;
        _verifier = verifier;
        _identity = identity;
        _beaconState = beaconState;
    }

    public async Task<TrialState> StartTrialAsync(
        Guid trialTokenId,
        DateTimeOffset serverStartUtc,
        bool provisionedOnline,
        CancellationToken ct)
    {
        // Expiry is derived from the server-supplied start rather than the local clock, and any
        // existing trial record is overwritten.
        var state = new TrialState(
            trialTokenId,
            serverStartUtc,
            serverStartUtc + SignageLimits.TrialDuration,
            provisionedOnline,
            ClockRollbackSuspected: false);

        await _trialStore.SetAsync(new TrialStateRecord(state, Checkpoint()), ct).ConfigureAwait(false);
        return state;
    }

    public async Task ClearRollbackSuspicionAsync(CancellationToken ct)
    {
        var record = await _trialStore.GetAsync(ct).ConfigureAwait(false);
        var state = (record?.State ?? EmptyState) with { ClockRollbackSuspected = false };
        // A fresh checkpoint is taken so the next evaluation measures from now. Keeping the old
        // checkpoint would re-detect the same lag immediately.
        await _trialStore.SetAsync(new TrialStateRecord(state, Checkpoint()), ct).ConfigureAwait(false);
    }

    public async Task<TrialStatus> EvaluateAsync(CancellationToken ct)
    {
        var license = await _licenseStore.GetAsync(ct).ConfigureAwait(false);
        // A valid perpetual license returns before the trial store is read or written. Otherwise,
        // including after revocation, evaluation falls through to the trial path.
        if (license?.Payload.LicenseType == LicenseType.Perpetual
            && await IsStoredLicenseStillValidAsync(license, ct).ConfigureAwait(false))
        {
            return new TrialStatus(
                IsLicensed: true,
                IsExpired: false,
                Remaining: TimeSpan.MaxValue,
                ClockRollbackSuspected: false,
                State: EmptyState,
                UpdatesUntilUtc: license.Payload.UpdatesUntilUtc,
                Maintenance: MaintenanceState.Evaluate(
                    true,
                    license.Payload.UpdatesUntilUtc,
                    _clock.UtcNow));
        }

        var record = await _trialStore.GetAsync(ct).ConfigureAwait(false);
        var state = record?.State ?? EmptyState;

        var now = _clock.UtcNow;
        // Rollback is sticky: once set in the stored state, it stays set regardless of the current
        // clock.
        var rollback = state.ClockRollbackSuspected || IsRollback(record?.Checkpoint, now);
        state = state with { ClockRollbackSuspected = rollback };

        // Persist the sticky rollback flag immediately so a tampered clock cannot be un-flagged by
        // merely waiting; it clears only on an explicit ClearRollbackSuspicionAsync.
        await _trialStore.SetAsync(new TrialStateRecord(state, Checkpoint()), ct).ConfigureAwait(false);

        if (state.ServerExpiryUtc is not { } expiry)
        {
            // Neither licensed nor with a started trial: lock rather than silently grant access.
            return new TrialStatus(false, true, TimeSpan.Zero, rollback, state, null, MaintenanceState.Unlicensed);
        }

        // now is captured before the store write, so expiry is judged against the same instant
        // used for rollback detection.
        var remaining = expiry - now;
        return new TrialStatus(
            IsLicensed: false,
            IsExpired: remaining <= TimeSpan.Zero,
            Remaining: remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining,
            ClockRollbackSuspected: rollback,
            State: state,
            UpdatesUntilUtc: null,
            Maintenance: MaintenanceState.Unlicensed);
    }

    // A signed perpetual license stops being effective if no device identity is enrolled, it fails
    // verification against that identity, or the signed beacon has revoked it. A revoked perpetual
    // license then falls into the normal trial/expiry path instead of unlocking the device.
    private async Task<bool> IsStoredLicenseStillValidAsync(StoredLicense license, CancellationToken ct)
    {
        var identity = await _identity.GetEnrollmentAsync(ct).ConfigureAwait(false);
        if (identity is null || !_verifier.Verify(license.LicenseText, identity).Valid)
        {
            return false;
        }
        // Without a beacon store, revocation is not consulted and a verified license stays valid.
        if (_beaconState is not null
            && (await _beaconState.GetAsync(ct).ConfigureAwait(false))
                ?.RevokedLicenseIds.Contains(license.Payload.LicenseId) == true)
        {
            return false;
        }
        return true;
    }

    private bool IsRollback(TrialCheckpoint? checkpoint, DateTimeOffset now)
    {
        if (checkpoint is null)
        {
            return false;
        }
        // The monotonic clock's progress is added to the last trusted wall time. Example: last
        // wall 10:00 plus 60 monotonic minutes gives an expected 11:00. A wall clock reading 10:54
        // is under 10:55 and flags rollback, while 10:56 does not.
        var expectedWallNow = checkpoint.LastWallUtc + (_clock.MonotonicElapsed - checkpoint.LastMonotonicElapsed);
        // If the monotonic value is lower than the recorded one, the expected time never drops
        // below the checkpoint's wall time.
        if (expectedWallNow < checkpoint.LastWallUtc)
        {
            expectedWallNow = checkpoint.LastWallUtc;
        }
        return now < expectedWallNow - RollbackTolerance;
    }

    private TrialCheckpoint Checkpoint() => new(_clock.UtcNow, _clock.MonotonicElapsed);
}
