/*
 * An immutable record holding one monitor's identifier, display name, position, size and primary
 * flag.
 */
namespace Signage.Windows.Kiosk;

public sealed record MonitorPlacement(
    string Id,
    string DisplayName,
    int X,
    int Y,
    int Width,
    int Height,
    bool IsPrimary);
