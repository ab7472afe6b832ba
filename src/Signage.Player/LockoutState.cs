namespace Signage.Player
{
    /// <summary>
    /// The results of recording a failed PIN entry: how many failures are now active, and
    /// the cooldown the player should enter.
    /// </summary>
    public sealed record LockoutState(int FailedAttempts, DateTimeOffset? LockedUntilUtc, TimeSpan NextLockout);
}
