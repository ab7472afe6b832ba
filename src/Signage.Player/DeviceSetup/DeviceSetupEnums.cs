using System;

namespace Signage.Player.DeviceSetup
{
    /// <summary>
    /// Explicit numbers pin each mode's value regardless of declaration order.
    /// </summary>
    public enum DedicatedDeviceMode
    {
        None = 0,

        AutoSignIn = 1,

        Kiosk = 2,
    }

    public enum RegistryRoot
    {
        LocalMachine,
        CurrentUser,
        Users,
    }

    /// <summary>The registry value kinds DeviceSetup writes, a closed set.</summary>
    public enum RegistryValueType
    {
        String,
        DWord,
    }
}
