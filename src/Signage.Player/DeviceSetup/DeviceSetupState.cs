using System.Text.Json;

namespace Signage.Player.DeviceSetup;

/// <summary>
/// Durable record of the kiosk/OOBE changes the app made, enough to undo them.
/// Stored in the <see cref="MachineStatePath">ProgramData</see>
/// file; the non-secret summary also rides the Settings table for sync.
/// Prior registry and power values are kept here so setup can be reversed.
/// </summary>
public sealed record DeviceSetupState(
    DedicatedDeviceMode Mode,
    string? AccountName,
    bool AccountCreatedByUs,
    string? TaskName,
    bool AssignedAccessApplied,
    int AssignedAccessXmlVersion,
    bool AutoLogonSecretStored,
    IReadOnlyList<RegistryValueChange> PreviousRegistryValues,
    IReadOnlyList<PowerSettingValue> PreviousPowerValues,
    DateTimeOffset AppliedUtc)
{
    /// <summary>
    /// FromJson rejects any other value, so change this whenever the serialized shape changes.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>Settings key holding the JSON summary.</summary>
    public const string SettingsKey = "device.setupState";

    public const string MachineStateFileName = "device-setup.json";

    /// <summary>
    /// JSON without a Version property keeps this default and is read as current.
    /// </summary>
    public int Version { get; init; } = CurrentVersion;

    /// <summary>
    /// Resolves under the all-users data folder, shared by every account on the machine.
    /// </summary>
    public static string MachineStatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "AdaptiveSolo", MachineStateFileName);

    public string ToJson() => JsonSerializer.Serialize(this, DeviceSetupJsonContext.Default.DeviceSetupState);

    /// <summary>Parses persisted state; null when missing, malformed or a
    /// schema version this build does not understand.</summary>
    public static DeviceSetupState? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var state = JsonSerializer.Deserialize(json, DeviceSetupJsonContext.Default.DeviceSetupState);
            // Any other version, older or newer, is read as no saved state, so fields are never
            // misread under the wrong schema.
            return state?.Version == CurrentVersion ? state : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
