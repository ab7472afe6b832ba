using System;
using System.IO;
using System.Runtime.Versioning;

namespace Signage.Linux;

/// <summary>
/// Single-instance enforcement via an exclusive flock(2)-equivalent file lock.
///
/// The OS releases the lock automatically when the process exits, including under
/// SIGKILL — which means power-loss and OOM-kill don't strand a lock, and the next
/// instance acquires it cleanly with no stale-PID-file race.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    public const string DefaultLockPath = "/run/adaptive-solo/adaptive-solo.lock";

    /// <summary>EWOULDBLOCK, which .NET gives as the IOException's HResult when another process
    /// holds the lock.</summary>
    private const int LockHeldErrno = 11;

    /// <summary>
    /// Holding this stream open is what holds the lock. It stays null whenever the lock was not
    /// won, and the lock lasts until Dispose or process exit.
    /// </summary>
    private readonly FileStream? _stream;

    /// <summary>
    /// Only TryAcquire creates guards, so a stream exists only alongside the Acquired outcome and
    /// Error is null only then.
    /// </summary>
    private SingleInstanceGuard(FileStream? stream, SingleInstanceLockOutcome outcome, Exception? error)
    {
        _stream = stream;
        Outcome = outcome;
        Error = error;
    }

    /// <summary>True iff this instance owns the lock. False otherwise — check
    /// <see cref="Outcome"/> to distinguish "another instance holds it" from
    /// "we couldn't create the lock at all" (wrong path, missing perms, read-only
    /// filesystem).</summary>
    public bool Acquired => Outcome == SingleInstanceLockOutcome.Acquired;

    /// <summary>Why the acquisition attempt produced its <see cref="Acquired"/> value.</summary>
    public SingleInstanceLockOutcome Outcome { get; }

    /// <summary>The underlying exception when <see cref="Outcome"/> isn't
    /// <see cref="SingleInstanceLockOutcome.Acquired"/>. Null on success.</summary>
    public Exception? Error { get; }

    /// <summary>
    /// Try to take the lock at the given path. Always returns a guard — callers
    /// inspect <see cref="Acquired"/> / <see cref="Outcome"/> to see whether the
    /// lock was actually won.
    /// </summary>
    /// <param name="lockPath">Defaults to <see cref="DefaultLockPath"/>. Override in
    /// headless tests so they don't fight a real running instance.</param>
    public static SingleInstanceGuard TryAcquire(string? lockPath = null)
    {
        var path = lockPath ?? DefaultLockPath;
        FileStream? stream = null;
        try
        {
            // A bare file name has no directory part, so nothing is created and the path resolves
            // against the current working directory.
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // Open with exclusive share — this is the actual lock. The .NET wrapper
            // over flock(2) is satisfied by holding a FileStream with FileShare.None;
            // when the process exits the OS closes the descriptor and releases it.
            stream = new FileStream(
                path,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);

            // Restrict the lock file to its owner on Unix-like systems.
            if (!OperatingSystem.IsWindows())
                TrySetOwnerReadWriteOnly(path);

            // The guard takes ownership of the open stream. Callers must keep the guard alive for
            // as long as the single-instance rule should hold.
            return new SingleInstanceGuard(stream, SingleInstanceLockOutcome.Acquired, null);
        }
        catch (IOException ex) when (ex.HResult == LockHeldErrno)
        {
            // Sharing violation — another process already holds the lock. This is the
            // normal path when a second instance tries to start.
            return new SingleInstanceGuard(null, SingleInstanceLockOutcome.HeldByAnotherInstance, ex);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A stream opened before the failure, such as when the lock file's mode cannot be
            // changed, is closed, so no lock stays held behind a failed guard.
            stream?.Dispose();
            // Operator config error (wrong dir, missing group membership, read-only fs).
            // Kept distinct from HeldByAnotherInstance so the caller can exit with a
            // diagnosable code rather than silently running a second instance.
            return new SingleInstanceGuard(null, SingleInstanceLockOutcome.ConfigurationError, ex);
        }
    }

    // UnixFileMode is Unix-only, so the call is gated to the runtime check + the
    // unsupported-platform attribute — calling SetUnixFileMode on Windows throws
    // PlatformNotSupportedException.
    [UnsupportedOSPlatform("windows")]
    private static void TrySetOwnerReadWriteOnly(string path)
    {
        // An IOException here is swallowed, so the lock stays held and the file keeps whatever
        // permissions it already had.
        try
        {
            // 0o600 — only the path's owner (or root) can read the lock contents.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (IOException) { }
    }

    /// <summary>
    /// This releases the lock for a guard that won it. On a guard that did not, there is no stream
    /// and this does nothing.
    /// </summary>
    public void Dispose()
    {
        _stream?.Dispose();
    }
}
