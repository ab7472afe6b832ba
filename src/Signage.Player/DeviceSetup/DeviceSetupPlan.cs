namespace Signage.Player.DeviceSetup;

/// <summary>
/// Everything the Apply step will do, as pure data (registry
/// paths/values, power rows, XML, scheduled task arguments).
/// </summary>
public sealed record DeviceApplyPlan(
    DedicatedDevicePlan Plan,
    IReadOnlyList<RegistryValueChange> RegistryValues,
    IReadOnlyList<PowerCommand> PowerCommands,
    IReadOnlyList<PowerSetting> PowerSettingsTouched,
    string? AssignedAccessXml,
    string? ScheduledTaskCreateArguments);

/// <summary>Everything Revert will do, as pure data.</summary>
public sealed record DeviceRevertPlan(
    IReadOnlyList<RegistryValueChange> RegistryValues,
    IReadOnlyList<PowerCommand> PowerCommands,
    bool ClearAutoLogonSecret,
    bool RemoveAssignedAccess,
    string? ScheduledTaskDeleteArguments,
    string? DeleteAccountName);
