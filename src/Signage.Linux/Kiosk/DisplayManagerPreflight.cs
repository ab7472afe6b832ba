namespace Signage.Linux.Kiosk;

/// <summary>Whether greetd is installed and is the active display manager, so autologin can apply.</summary>
/// <param name="IsReady">True when greetd is installed and active.</param>
/// <param name="Message">What is missing; null when ready.</param>
public sealed record DisplayManagerPreflight(bool IsReady, string? Message)
{
    /// <summary>systemd's alias for the display manager chosen on this machine.</summary>
    public const string DisplayManagerUnit = "/etc/systemd/system/display-manager.service";

    /// <summary>Checks the machine; never throws.</summary>
    public static DisplayManagerPreflight Check()
    {
        try
        {
            if (!File.Exists("/usr/sbin/greetd") && !File.Exists("/usr/bin/greetd"))
                return new(false, "greetd is not installed. Install it (e.g. apt install greetd) and make it the display manager.");

            var active = new FileInfo(DisplayManagerUnit).ResolveLinkTarget(true)?.Name;
            return active is not null && active.StartsWith("greetd", StringComparison.Ordinal)
                ? new(true, null)
                : new(false, $"greetd is installed but the active display manager is {active ?? "not set"}. Make greetd the display manager first.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(false, "The display manager could not be checked: " + ex.Message);
        }
    }
}
