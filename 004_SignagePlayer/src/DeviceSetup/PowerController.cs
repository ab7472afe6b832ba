using Signage.Player.App;
using System.Text.Json;
using Microsoft.Win32;

namespace Signage.Player.DeviceSetup;

/// <summary>
/// Saved by name, so renaming members breaks reading older files.
/// </summary>
public enum PowerSetting
{
    StandbyAcTimeout,
    DisplayAcTimeout
}

/// <summary>
/// Holds a prior value for restoring.
/// </summary>
public sealed record PowerSettingValue(
    PowerSetting Setting,
    uint Value);
