using Signage.Player.App;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Signage.Player.DeviceSetup;

/// <summary>
/// Saved as JSON; the two computed flags below are marked JsonIgnore so they are never written.
/// </summary>
public sealed record DedicatedDevicePlan(
    DedicatedDeviceMode Mode,
    string? AccountName,
    bool CreateDedicatedAccount,
    DevicePowerOptions Power,
    string ExecutablePath,
    string TaskName)
{
    public int Version { get; init; } = 1;
    public string? ResultPath { get; init; }

    [JsonIgnore]
    public bool RequiresAccountPassword => !string.IsNullOrWhiteSpace(AccountName);

    /// <summary>
    /// A password prompt is needed only for an existing named account, not when
    /// CreateDedicatedAccount is set.
    /// </summary>
    [JsonIgnore]
    public bool NeedsAccountPasswordPrompt => RequiresAccountPassword && !CreateDedicatedAccount;
}

public sealed record DevicePowerOptions(
    bool DisableSleepOnAc,
    bool DisableDisplayTimeout,
    bool DisableScreenSaverAndLock);
