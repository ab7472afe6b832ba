using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Signage.Core.Contracts;

namespace Signage.Player;

/// <summary>The maintenance secret: a 4-digit code that opens the maintenance area.
/// We store a salted, iterated hash-PIN (PlayerSettings.Pin), never the code itself. Failed attempts back off:
/// the fifth wrong code locks entry for 1 minute, and each further lockout doubles, up to 15 minutes.
/// A recovery file on disk is the way back in once the code is forgotten: it clears the PIN on next startup.
/// Lockout state lives in settings so a restart does not reset it.</summary>
public sealed class MaintenanceAccess
{
    /// <summary>The key gesture that opens the code dialog.</summary>
    public const string HotkeyGesture = "Ctrl+Alt+S";

    /// <summary>The recovery file dropped into the app data folder.</summary>
    public const string RecoveryFileName = "recovery.aipsreset";

    /// <summary>The persisted code representation label (PlayerSettings.Pin.Algorithm).</summary>
    public const string PinHashAlgorithm = "PBKDF2-SHA256";

    /// <summary>The iteration count for new hashes (PlayerSettings.Pin.Iterations). Existing records keep
    /// their own value, and verification reads whatever the record says, so raising this constant is safe.</summary>
    public const int Pbkdf2Iterations = 210_000;
    public const int SaltBytes = 16;
    public const int HashBytes = 32;
    public const int MaxAttemptsBeforeLockout = 5;
    public static readonly TimeSpan InitialLockout = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan MaxLockout = TimeSpan.FromMinutes(15);

    private const string KeyFailedAttempts = "maintenance.failedAttempts";
    private const string KeyLockedUntil = "maintenance.lockedUntilUtc";
    private const string KeyNextLockout = "maintenance.nextLockoutSeconds";

    private readonly SettingsStore _settings;
    private readonly IClock _clock;
    private readonly string _appDataRoot;

    public MaintenanceAccess(SettingsStore settings, IClock clock, string appDataRoot)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentException.ThrowIfNullOrWhiteSpace(appDataRoot);
        _settings = settings;
        _clock = clock;
        _appDataRoot = appDataRoot;
    }

    /// <summary>Where the recovery file lives: RecoveryFileName inside the app data root.</summary>
    public string RecoveryFilePath => Path.Combine(_appDataRoot, RecoveryFileName);

    /// <summary>Salt + iterate + hash the 4-digit code for storage. The result is safe to put in PlayerSettings.</summary>
    public static PinHashRecord HashPin(string pin)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pin);
        // A fresh random salt per call, so the same code hashed twice gives different records.
        byte[] salt = RandomNumberGenerator.GetBytes(SaltBytes);
        byte[] hash = Derive(pin, salt, Pbkdf2Iterations);
        return new PinHashRecord(PinHashAlgorithm, Pbkdf2Iterations, Convert.ToBase64String(salt), Convert.ToBase64String(hash));
    }

    /// <summary>Constant-time check of a code against an existing hash record.</summary>
    public static bool MatchesPin(PinHashRecord record, string pin)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (string.IsNullOrEmpty(pin)) return false;
        // A record naming any other algorithm never matches, even with the right code.
        if (!string.Equals(record.Algorithm, PinHashAlgorithm, StringComparison.Ordinal)) return false;
        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(record.SaltBase64);
            expected = Convert.FromBase64String(record.HashBase64);
        }
        catch (FormatException)
        {
            // A corrupt Base64 salt or hash counts as a wrong code rather than throwing.
            return false;
        }
        // Uses the record's own iteration count, so records made before a change to
        // Pbkdf2Iterations still verify.
        byte[] actual = Derive(pin, salt, record.Iterations);
        // FixedTimeEquals also returns false when the lengths differ, for example when a stored
        // hash is not 32 bytes.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>True when a code has been set on this box.</summary>
    public async Task<bool> IsPinSetAsync(CancellationToken ct)
    {
        var settings = await _settings.LoadAsync(ct).ConfigureAwait(false);
        return settings.Pin is not null;
    }

    /// <summary>Set (or replace) the code. Resets the failed-attempt count and clears any lockout.</summary>
    public async Task SetPinAsync(string pin, CancellationToken ct)
    {
        var settings = await _settings.LoadAsync(ct).ConfigureAwait(false);
        // The hash is saved before the lockout keys are cleared; the two are written separately.
        await _settings.SaveAsync(settings with { Pin = HashPin(pin) }, ct).ConfigureAwait(false);
        await ResetLockoutAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Remove the code. Resets the failed-attempt count and clears any lockout.</summary>
    public async Task ClearPinAsync(CancellationToken ct)
    {
        var settings = await _settings.LoadAsync(ct).ConfigureAwait(false);
        await _settings.SaveAsync(settings with { Pin = null }, ct).ConfigureAwait(false);
        await ResetLockoutAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Current attempt/lockout state. Missing keys are treated as 0 failures and no lockout.</summary>
    public async Task<LockoutState> GetLockoutAsync(CancellationToken ct)
    {
        string? failedRaw = await _settings.GetRawAsync(KeyFailedAttempts, ct).ConfigureAwait(false);
        // A missing or unparsable count reads as 0 failures.
        int failed = int.TryParse(failedRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var f) ? f : 0;
        string? lockedRaw = await _settings.GetRawAsync(KeyLockedUntil, ct).ConfigureAwait(false);
        // RoundtripKind matches the "O" format written on lockout, so the stored instant parses
        // back unchanged.
        DateTimeOffset? lockedUntil = DateTimeOffset.TryParse(lockedRaw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var lu) ? lu : null;
        string? nextRaw = await _settings.GetRawAsync(KeyNextLockout, ct).ConfigureAwait(false);
        // A missing or unparsable step falls back to InitialLockout, so a ladder with no stored
        // state always starts at 60 seconds.
        TimeSpan next = double.TryParse(nextRaw, CultureInfo.InvariantCulture, out var sec) ? TimeSpan.FromSeconds(sec) : InitialLockout;
        return new LockoutState(failed, lockedUntil, next);
    }

    /// <summary>Verify a code, honour any lockout in force, and update the attempt ladder.
    /// A correct code clears the counter. A wrong code increments it; at the fifth wrong code a
    /// lockout begins and the counter starts over. The first lockout lasts InitialLockout, each further
    /// lockout doubles it (capped at MaxLockout). While locked, even the right code is refused until the
    /// lockout passes; the result then carries the time left.</summary>
    public async Task<PinVerifyResult> VerifyAsync(string pin, CancellationToken ct)
    {
        // The lockout is checked before the code is even compared, so while locked even the right
        // code is refused and nothing is written.
        LockoutState lockout = await GetLockoutAsync(ct).ConfigureAwait(false);
        DateTimeOffset now = _clock.UtcNow;

        if (lockout.LockedUntilUtc is { } lockedUntil && now < lockedUntil)
            return new PinVerifyResult(Success: false, LockedOut: true, lockedUntil - now, 0);

        PlayerSettings settings = await _settings.LoadAsync(ct).ConfigureAwait(false);
        // Without a stored hash any input opens the area; the attempt ladder is also reset.
        if (settings.Pin is null)
        {
            // Nothing set, so nothing to verify against: clear any stale counter, report success.
            await ResetLockoutAsync(ct).ConfigureAwait(false);
            return new PinVerifyResult(Success: true, LockedOut: false, TimeSpan.Zero, AttemptsRemaining: MaxAttemptsBeforeLockout);
        }

        if (MatchesPin(settings.Pin, pin))
        {
            await ResetLockoutAsync(ct).ConfigureAwait(false);
            return new PinVerifyResult(Success: true, LockedOut: false, TimeSpan.Zero, AttemptsRemaining: MaxAttemptsBeforeLockout);
        }

        // The failure count comes from the same snapshot read above, so two overlapping calls can
        // both write the same count.
        int failed = lockout.FailedAttempts + 1;
        if (failed < MaxAttemptsBeforeLockout)
        {
            // NextLockout is written back unchanged so the ladder keeps its current step between
            // lockouts; only a correct code or a PIN change resets it.
            await _settings.SetManyRawAsync(new Dictionary<string, string?>(StringComparer.Ordinal)
            {
                [KeyFailedAttempts] = failed.ToString(CultureInfo.InvariantCulture),
                [KeyLockedUntil] = null,
                [KeyNextLockout] = lockout.NextLockout.TotalSeconds.ToString("0", CultureInfo.InvariantCulture),
            }, ct).ConfigureAwait(false);
            return new PinVerifyResult(Success: false, LockedOut: false, TimeSpan.Zero, AttemptsRemaining: MaxAttemptsBeforeLockout - failed);
        }

        // The fifth wrong code: lock out now; the next lockout is twice as long (capped).
        TimeSpan applied = lockout.NextLockout;
        // Doubling ladder: 60 s, 120 s, 240 s, 480 s, then 960 s is capped to 900 s, and it stays
        // at 900 s from then on.
        TimeSpan subsequent = TimeSpan.FromTicks(Math.Min(applied.Ticks * 2, MaxLockout.Ticks));
        await _settings.SetManyRawAsync(new Dictionary<string, string?>(StringComparer.Ordinal)
        {
            [KeyFailedAttempts] = "0",
            [KeyLockedUntil] = (now + applied).ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            [KeyNextLockout] = subsequent.TotalSeconds.ToString("0", CultureInfo.InvariantCulture),
        }, ct).ConfigureAwait(false);
        // The reported time left is the full lockout just applied, since it began at now.
        return new PinVerifyResult(Success: false, LockedOut: true, applied, AttemptsRemaining: 0);
    }

    /// <summary>The recovery path. If a file named RecoveryFileName sits in the app data folder, the code
    /// is cleared and the file deleted, after which a new code can be set. Returns true when the file was
    /// applied (so the caller can notify the operator).</summary>
    public async Task<bool> ApplyRecoveryFileIfPresentAsync(CancellationToken ct)
    {
        string recoveryPath = RecoveryFilePath;
        // With no file, settings are left untouched.
        if (!File.Exists(recoveryPath)) return false;
        await ClearPinAsync(ct).ConfigureAwait(false);
        // Order: clear the PIN, then delete the file. A crash in between leaves the file in place,
        // so the next start clears the PIN again.
        try { File.Delete(recoveryPath); }
        catch (IOException) { /* the PIN is already cleared */ }
        catch (UnauthorizedAccessException) { /* no rights to delete - the file can be removed by hand */ }
        return true;
    }

    /// <summary>
    /// Null for every key; GetLockoutAsync then reads 0 failures, no lockout and the InitialLockout
    /// step.
    /// </summary>
    private Task ResetLockoutAsync(CancellationToken ct) => _settings.SetManyRawAsync(new Dictionary<string, string?>(StringComparer.Ordinal)
    {
        [KeyFailedAttempts] = null,
        [KeyLockedUntil] = null,
        [KeyNextLockout] = null,
    }, ct);

    private static byte[] Derive(string pin, byte[] salt, int iterations)
    {
        return Rfc2898DeriveBytes.Pbkdf2(
            password: Encoding.UTF8.GetBytes(pin),
            salt: salt,
            iterations: Math.Max(iterations, 1),
            hashAlgorithm: HashAlgorithmName.SHA256,
            outputLength: HashBytes);
    }
}
