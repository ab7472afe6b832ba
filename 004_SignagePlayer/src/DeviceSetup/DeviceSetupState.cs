using Signage.Player.App;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Signage.Player.DeviceSetup;

/// <summary>
/// Prior registry and power values are kept here so setup can be reversed.
/// </summary>
public sealed record DeviceSetupState(
    DedicatedDeviceMode Mode,
    string? AccountName,
    bool AccountCreatedByUs,
    string TaskName,
    bool AssignedAccessApplied,
    int AssignedAccessXmlVersion,
    bool AutoLogonSecretStored,
    IReadOnlyList<RegistryValueChange> PreviousRegistryValues,
    IReadOnlyList<PowerSettingValue> PreviousPowerValues,
    DateTimeOffset AppliedUtc)
{
    /// <summary>
    /// Defaults to 1 when absent from saved JSON.
    /// </summary>
    public int Version { get; init; } = 1;
}
