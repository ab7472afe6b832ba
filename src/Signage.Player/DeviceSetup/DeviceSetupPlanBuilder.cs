namespace Signage.Player.DeviceSetup;

/// <summary>
/// Pure composition of the existing pure building blocks (registry, power,
/// AssignedAccess, schtasks args) into the one bundle that Apply executes.
/// No Windows API, no elevation, no I/O. The imperative half applies exactly
/// what this computes.
/// </summary>
public static class DeviceSetupPlanBuilder
{
    public static DeviceApplyPlan BuildApply(DedicatedDevicePlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // None mode changes no registry, power or kiosk settings; only a start-up task is
        // created, and it is not bound to an account.
        if (plan.Mode == DedicatedDeviceMode.None)
            return new DeviceApplyPlan(
                plan,
                System.Array.Empty<RegistryValueChange>(),
                System.Array.Empty<PowerCommand>(),
                System.Array.Empty<PowerSetting>(),
                AssignedAccessXml: null,
                ScheduledTaskCreateArguments: ScheduledTaskArguments.BuildCreate(plan.TaskName, plan.ExecutablePath));

        // A null account becomes empty and surrounding spaces are dropped, so the registry, kiosk
        // XML and task all receive the same trimmed name.
        string account = (plan.AccountName ?? string.Empty).Trim();

        IReadOnlyList<RegistryValueChange> registry =
            WinlogonRegistryPlan.BuildAutoSignIn(account, plan.Power.DisableScreenSaverAndLock);

        IReadOnlyList<PowerCommand> power = PowerCommandPlan.Apply(plan.Power);

        return new DeviceApplyPlan(
            plan,
            registry,
            power,
            PowerSettingsTouched(plan.Power),
            AssignedAccessXml: plan.Mode == DedicatedDeviceMode.Kiosk
                ? AssignedAccessXml.Build(account, plan.ExecutablePath)
                : null,
            ScheduledTaskCreateArguments: ScheduledTaskArguments.BuildCreateForUser(plan.TaskName, plan.ExecutablePath, account));
    }

    public static DeviceRevertPlan BuildRevert(DeviceSetupState state, bool deleteAccountConfirmed)
    {
        ArgumentNullException.ThrowIfNull(state);

        List<RegistryValueChange> registry = [];
        // Restore in reverse order of capture, so when a value was recorded more than once the
        // earliest (original) value is written last and wins.
        registry.AddRange(state.PreviousRegistryValues.Reverse());

        return new DeviceRevertPlan(
            new SnapshotList<RegistryValueChange>(registry),
            PowerCommandPlan.Revert(state.PreviousPowerValues),
            ClearAutoLogonSecret: state.AutoLogonSecretStored,
            RemoveAssignedAccess: state.AssignedAccessApplied,
            ScheduledTaskDeleteArguments: ScheduledTaskArguments.BuildDelete(state.TaskName),
            DeleteAccountName: state.AccountCreatedByUs && deleteAccountConfirmed
                ? state.AccountName
                : null);
    }

    /// <summary>
    /// The exact power options Apply touches.
    /// </summary>
    public static IReadOnlyList<PowerSetting> PowerSettingsTouched(DevicePowerOptions power)
    {
        ArgumentNullException.ThrowIfNull(power);

        List<PowerSetting> set = [];
        // Disabling sleep covers both standby and hibernate timeouts, so both are reported as
        // touched.
        if (power.DisableSleepOnAc)
        {
            set.Add(PowerSetting.StandbyTimeoutAc);
            set.Add(PowerSetting.HibernateTimeoutAc);
        }

        if (power.DisableDisplayTimeout) set.Add(PowerSetting.MonitorTimeoutAc);
        if (power.DisableScreenSaverAndLock) set.Add(PowerSetting.ConsoleLockAc);

        return set;
    }
}
