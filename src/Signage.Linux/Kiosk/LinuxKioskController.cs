using System.ComponentModel;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Signage.Core.Contracts;
using Signage.Player;

namespace Signage.Linux.Kiosk;

/// <summary>
/// The Linux side of the kiosk seam: full screen with a hidden pointer, the XDG autostart entry
/// and screen blanking. The Windows-only capabilities (Shell Launcher, Assigned Access) are never
/// available here.
/// </summary>
public sealed class LinuxKioskController(RotatingFileLogger log) : IWindowsKioskController, IDisposable
{
    /// <summary>The autostart entry's file name.</summary>
    public const string AutostartFileName = "adaptive-solo.desktop";

    // Made on first use: cursors need the platform, which starts after this controller.
    private Cursor? _hidden;

    /// <summary>The window that full screen applies to (the player window).</summary>
    public Window? Target { get; set; }

    /// <summary>
    /// The distribution's name from /etc/os-release; both Windows-only flags false. Never throws.
    /// </summary>
    public Task<KioskCapabilities> DetectCapabilitiesAsync(CancellationToken ct = default)
    {
        var name = "Linux";
        try
        {
            foreach (var line in File.ReadLines("/etc/os-release"))
            {
                if (line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal))
                {
                    name = line["PRETTY_NAME=".Length..].Trim('"');
                    break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Write("kiosk", "os-release unreadable: " + ex.Message);
        }

        return Task.FromResult(new KioskCapabilities(false, false, name));
    }

    /// <summary>
    /// Full screen and a hidden pointer on <see cref="Target"/>, then screen blanking off in the
    /// background, so the slide already shown is never held up.
    /// </summary>
    public async Task EnterFullScreenAsync(CancellationToken ct)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (Target is null) return;
            Target.WindowState = WindowState.FullScreen;
            Target.Cursor = _hidden ??= new Cursor(StandardCursorType.None);
            // Without a window manager (plain Xvfb, a bare X session) nothing honours the
            // full-screen request, so the window is also laid over its whole screen.
            if ((Target.Screens?.ScreenFromWindow(Target) ?? Target.Screens?.Primary) is { } screen)
            {
                Target.Position = screen.Bounds.Position;
                Target.Width = screen.Bounds.Width / screen.Scaling;
                Target.Height = screen.Bounds.Height / screen.Scaling;
            }
        });
        _ = Task.Run(() => RequestDisplayAwakeAsync(CancellationToken.None), CancellationToken.None);
    }

    /// <summary>Back to a normal window with the pointer shown.</summary>
    public async Task ExitFullScreenAsync(CancellationToken ct)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (Target is null) return;
            Target.WindowState = WindowState.Normal;
            Target.Cursor = Cursor.Default;
        });
    }

    /// <summary>
    /// Writes (or removes) the XDG autostart entry that starts the player at desktop sign-in:
    /// system-wide (/etc/xdg/autostart) when running as root, else the user's own.
    /// </summary>
    public async Task ConfigureStartAtLogonAsync(bool enabled, CancellationToken ct)
    {
        var directory = RootRequirement.IsRoot()
            ? "/etc/xdg/autostart"
            : Path.Combine(
                Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } config
                    ? config
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"),
                "autostart");
        var path = Path.Combine(directory, AutostartFileName);
        if (!enabled)
        {
            if (File.Exists(path)) File.Delete(path);
            log.Write("kiosk", "autostart entry removed: " + path);
            return;
        }

        Directory.CreateDirectory(directory);
        var exec = Environment.ProcessPath ?? "/opt/adaptive-solo/AdaptiveSolo";
        await File.WriteAllTextAsync(path,
            "[Desktop Entry]\nType=Application\nName=Adaptive Solo\n"
            + $"Exec=\"{exec}\"\nX-GNOME-Autostart-enabled=true\nNoDisplay=true\n", ct).ConfigureAwait(false);
        log.Write("kiosk", "autostart entry written: " + path);
    }

    /// <summary>Turns X screen saver blanking and DPMS off; false when that fails.</summary>
    public async Task<bool> RequestDisplayAwakeAsync(CancellationToken ct)
    {
        try
        {
            using var xset = Process.Start(new ProcessStartInfo("xset")
            {
                ArgumentList = { "s", "off", "-dpms" },
                UseShellExecute = false,
                RedirectStandardError = true,
            });
            if (xset is null) return false;
            await xset.WaitForExitAsync(ct).ConfigureAwait(false);
            if (xset.ExitCode == 0) return true;
            log.Write("kiosk", "xset could not turn screen blanking off: " + await xset.StandardError.ReadToEndAsync(ct).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            log.Write("kiosk", "screen blanking could not be turned off: " + ex.Message);
        }

        return false;
    }

    /// <inheritdoc />
    public void Dispose() => _hidden?.Dispose();
}
