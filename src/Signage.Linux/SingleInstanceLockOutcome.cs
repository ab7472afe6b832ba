namespace Signage.Linux;

/// <summary>What <see cref="SingleInstanceGuard.TryAcquire"/> found.</summary>
public enum SingleInstanceLockOutcome
{
    /// <summary>This process holds the lock.</summary>
    Acquired,

    /// <summary>Another running instance holds the lock.</summary>
    HeldByAnotherInstance,

    /// <summary>The lock could not be created (directory, permissions, read-only file system).</summary>
    ConfigurationError,
}
