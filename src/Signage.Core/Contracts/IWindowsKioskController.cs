/*
 * Declares the Windows kiosk operations: detecting what the system supports, controlling
 * full-screen and start at logon, and keeping the display awake.
 */
namespace Signage.Core.Contracts;

/// <summary>
/// Windows-only seam.
/// </summary>
public interface IWindowsKioskController
{
    Task<KioskCapabilities> DetectCapabilitiesAsync(CancellationToken ct);
    Task EnterFullScreenAsync(CancellationToken ct);
    Task ExitFullScreenAsync(CancellationToken ct);
    Task ConfigureStartAtLogonAsync(bool enabled, CancellationToken ct);
    Task<bool> RequestDisplayAwakeAsync(CancellationToken ct);
}
