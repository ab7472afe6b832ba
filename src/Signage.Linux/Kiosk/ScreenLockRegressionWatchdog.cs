using System.Diagnostics;
using Signage.Player;

namespace Signage.Linux.Kiosk;

/// <summary>
/// Checks at start whether screen blanking or DPMS is active again on this display (an update or
/// a desktop setting can turn it back on) and logs it.
/// </summary>
public static class ScreenLockRegressionWatchdog
{
    /// <summary>Reads `xset q` and logs what it finds; never throws.</summary>
    public static async Task CheckAsync(RotatingFileLogger log)
    {
        try
        {
            using var xset = Process.Start(new ProcessStartInfo("xset")
            {
                ArgumentList = { "q" },
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            if (xset is null) return;
            var output = await xset.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            await xset.WaitForExitAsync().ConfigureAwait(false);
            if (xset.ExitCode != 0)
            {
                log.Write("kiosk", "screen blanking state unknown: xset q failed (no X display?).");
                return;
            }

            var blanking = !output.Contains("timeout:  0", StringComparison.Ordinal);
            var dpms = output.Contains("DPMS is Enabled", StringComparison.Ordinal);
            log.Write("kiosk", blanking || dpms
                ? $"screen blanking is active again on this display (screen saver {(blanking ? "on" : "off")}, DPMS {(dpms ? "on" : "off")})."
                : "screen blanking is off.");
        }
        catch (Exception ex)
        {
            log.Write("kiosk", "screen blanking state unknown: " + ex.Message);
        }
    }
}
