using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Signage.Player.DeviceSetup;

/// <summary>
/// Plans the AC no-sleep settings an <c>Apply mode</c> writes with
/// <c>powercfg.exe</c>. Arguments are separate elements and are
/// never shell-joined. The setting set is closed, so every choice is an exact
/// <see cref="PowerSetting"/>, never an arbitrary <c>powercfg</c> string.
/// </summary>
public static class PowerCommandPlan
{
    /// <summary>The executable a dedicated-device mode invokes.</summary>
    public const string Executable = "powercfg.exe";

    /// <summary>The hidden Windows console-lock setting's own GUID.</summary>
    public const string ConsoleLockGuid = "0e796bdb-100d-47d6-a2d5-f7d2daa51f51";

    /// <summary>
    /// The <c>Apply mode</c> commands for one option set, in execution order.
    /// </summary>
    public static IReadOnlyList<PowerCommand> Apply(DevicePowerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var commands = new List<PowerCommand>();

        // Both idle timers are zeroed together; for these powercfg timeouts 0 means never, so
        // leaving either set could still take the screen down.
        if (options.DisableSleepOnAc)
        {
            commands.Add(Change(PowerSetting.StandbyTimeoutAc, 0));
            commands.Add(Change(PowerSetting.HibernateTimeoutAc, 0));
        }

        if (options.DisableDisplayTimeout)
        {
            commands.Add(Change(PowerSetting.MonitorTimeoutAc, 0));
        }

        if (options.DisableScreenSaverAndLock)
        {
            // Console lock needs two commands, the value write and then -setactive, so it is added
            // as a pair.
            commands.AddRange(ConsoleLock(value: 0));
        }

        // With every option off the plan is an empty list, not an error.
        return commands;
    }

    /// <summary>
    /// The <c>Revert mode</c> commands: restore each recorded value exactly,
    /// reverse order, and never touch an unrecorded setting. A setting that
    /// was already non-zero is put back to its original value, not to zero.
    /// </summary>
    public static IReadOnlyList<PowerCommand> Revert(
        IReadOnlyList<PowerSettingValue> previous)
    {
        ArgumentNullException.ThrowIfNull(previous);
        var commands = new List<PowerCommand>();
        // Walking back to front means a setting recorded twice is last written with its earliest
        // recorded value.
        foreach (var recorded in previous.Reverse())
        {
            // Console lock is restored the same way Apply sets it, through its GUID write plus
            // -setactive, not through -change.
            if (recorded.Setting == PowerSetting.ConsoleLockAc)
            {
                commands.AddRange(ConsoleLock(recorded.Value));
            }
            else
            {
                commands.Add(Change(recorded.Setting, recorded.Value));
            }
        }

        return commands;
    }

    /// <summary>
    /// The read-only <c>powercfg -query</c> command that reports a setting's
    /// current value in the active scheme.
    /// </summary>
    public static PowerCommand Query(PowerSetting setting)
    {
        // Console lock is queried by GUID under SUB_NONE because SettingGuidOf has no entry for it
        // and would throw.
        if (setting == PowerSetting.ConsoleLockAc)
        {
            return new PowerCommand(Executable,
                ["-query", "SCHEME_CURRENT", "SUB_NONE", ConsoleLockGuid]);
        }

        return new PowerCommand(Executable,
            ["-query", "SCHEME_CURRENT", SubGroupOf(setting), SettingGuidOf(setting)]);
    }

    /// <summary>
    /// The exact <c>powercfg.exe</c> switch name for a friendly setting.
    /// </summary>
    public static string SwitchNameOf(PowerSetting setting) => setting switch
    {
        PowerSetting.StandbyTimeoutAc => "standby-timeout-ac",
        PowerSetting.MonitorTimeoutAc => "monitor-timeout-ac",
        PowerSetting.HibernateTimeoutAc => "hibernate-timeout-ac",
        PowerSetting.ConsoleLockAc => "consolelock-ac",
        _ => throw new ArgumentOutOfRangeException(nameof(setting)),
    };

    /// <summary>
    /// Invariant culture keeps the number text independent of the machine's current culture.
    /// </summary>
    private static PowerCommand Change(PowerSetting setting, uint minutes) =>
        new(Executable, ["-change", SwitchNameOf(setting), minutes.ToString(CultureInfo.InvariantCulture)]);

    // Console lock is set for AC only and then re-applied to the active
    // scheme.
    private static IReadOnlyList<PowerCommand> ConsoleLock(uint value) =>
    [
        new(Executable,
            ["-setacvalueindex", "SCHEME_CURRENT", "SUB_NONE", ConsoleLockGuid, value.ToString(CultureInfo.InvariantCulture)]),
        new(Executable, ["-setactive", "SCHEME_CURRENT"]),
    ];

    /// <summary>
    /// Only the monitor timeout lives in SUB_VIDEO; every other setting falls through to SUB_SLEEP.
    /// </summary>
    private static string SubGroupOf(PowerSetting setting) => setting switch
    {
        PowerSetting.MonitorTimeoutAc => "SUB_VIDEO",
        _ => "SUB_SLEEP",
    };

    /// <summary>
    /// These are powercfg aliases accepted in place of setting GUIDs; ConsoleLockAc throws here and
    /// is handled by Query before this is reached.
    /// </summary>
    private static string SettingGuidOf(PowerSetting setting) => setting switch
    {
        PowerSetting.StandbyTimeoutAc => "STANDBYIDLE",
        PowerSetting.MonitorTimeoutAc => "VIDEOIDLE",
        PowerSetting.HibernateTimeoutAc => "HIBERNATEIDLE",
        _ => throw new ArgumentOutOfRangeException(nameof(setting)),
    };
}
