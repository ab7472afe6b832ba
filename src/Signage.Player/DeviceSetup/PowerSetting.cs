namespace Signage.Player.DeviceSetup
{
    /// <summary>One Windows power setting this project sets for a dedicated device, on AC only.</summary>
    public enum PowerSetting
    {
        /// <summary>
        /// All three are timeouts in minutes, set with powercfg -change, where 0 means never.
        /// </summary>
        StandbyTimeoutAc,
        MonitorTimeoutAc,
        HibernateTimeoutAc,

        /// <summary>
        /// Windows' hidden console-lock setting, <c>SUB_NONE/CONSOLELOCK</c>,
        /// which is queried and set by its own GUID.
        /// </summary>
        ConsoleLockAc,
    }
}
