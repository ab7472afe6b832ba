using System.Runtime.InteropServices;

namespace Signage.Linux;

/// <summary>
/// Setup mutates system-wide greetd/host configuration that no amount of in-process elevation can
/// apply. The package runs as the kiosk user and has no working, supported way to re-elevate itself,
/// so setup detects this upfront and refuses rather than silently reporting failures for steps it
/// structurally cannot perform.
/// </summary>
public static class RootRequirement
{
    public const string NotRootMessage =
        "Adaptive Solo setup must be run as root: it writes /etc/greetd/config.toml and manages the dedicated " +
        "kiosk account. Re-run it with sudo, e.g.: sudo /opt/adaptive-solo/AdaptiveSolo";

    /// <summary>
    /// geteuid takes no arguments and returns uid_t, an unsigned 32-bit value on Linux, which
    /// matches uint.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern uint geteuid();

    /// <summary>
    /// True when this process's effective UID is 0. Uses libc's geteuid() (the effective UID, per POSIX),
    /// not User.Identity or USER/HOME -- those report the unprivileged package/kiosk owner regardless of
    /// sudo, while effective UID is what the kernel actually checks for /etc/greetd/config.toml writes.
    /// </summary>
    public static bool IsRoot() => IsRoot(GetRealEffectiveUid);

    /// <summary>
    /// Test seam: supplies an effective UID without calling the real libc geteuid(), which would require
    /// spawning a second (now genuinely root) test process just to prove the UID==0 branch.
    /// </summary>
    public static bool IsRoot(Func<uint> effectiveUidProvider)
    {
        // Throws ArgumentNullException for a null provider rather than treating it as non-root.
        ArgumentNullException.ThrowIfNull(effectiveUidProvider);
        // Only UID 0 counts; a sudo launch has effective UID 0 even though the login user stays
        // unprivileged.
        return effectiveUidProvider() == 0;
    }

    private static uint GetRealEffectiveUid() => geteuid();
}
