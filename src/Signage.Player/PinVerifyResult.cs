namespace Signage.Player;

/// <summary>
/// Player-side result of a PIN verification attempt, with its rate-limit counters.
/// </summary>
public sealed record PinVerifyResult(
    bool Success,
    bool LockedOut,
    TimeSpan RetryAfter,
    int AttemptsRemaining);
