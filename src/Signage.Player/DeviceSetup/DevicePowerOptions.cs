namespace Signage.Player.DeviceSetup;

/// <summary>What we ask the appliance to do about sleep — each piece is independent.</summary>
/// <param name="DisableSleepOnAc">Turn off sleep/hibernate/AC-standby.</param>
/// <param name="DisableDisplayTimeout">Turn off the "screen turns off" timeout.</param>
/// <param name="DisableScreenSaverAndLock">Turn off the screen saver and session lock.</param>
public sealed record DevicePowerOptions(bool DisableSleepOnAc, bool DisableDisplayTimeout, bool DisableScreenSaverAndLock)
{
    /// <summary>The always-on appliance default: no sleep, no blank, no lock.</summary>
    public static DevicePowerOptions AlwaysOn { get; } = new(true, true, true);

    /// <summary>Leave power settings alone — manage lock/sleep states on-site.</summary>
    public static DevicePowerOptions None { get; } = new(false, false, false);
}
