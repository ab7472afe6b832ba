namespace Signage.Linux;

/// <summary>Whether this build can run on the current operating system.</summary>
/// <param name="IsSupported">True on Linux.</param>
/// <param name="Message">Why the system is not supported; empty when it is.</param>
public sealed record OsCompatibility(bool IsSupported, string Message)
{
    /// <summary>Checks the running operating system.</summary>
    public static OsCompatibility Check() => OperatingSystem.IsLinux()
        ? new(true, string.Empty)
        : new(false, "This build of Adaptive Solo runs on Linux only; use the Windows build on "
            + System.Runtime.InteropServices.RuntimeInformation.OSDescription + ".");
}
