/*
 * Keeps device setup state as one JSON string under a single settings key: loading parses whatever
 * is stored there, saving serializes the state and overwrites it, and clearing writes null to that
 * key.
 */
namespace Signage.Player.DeviceSetup;

/// <summary>
/// Reads/writes the small DeviceSetupState JSON blob through the settings
/// k/v store.
/// </summary>
public sealed class DeviceSetupStateStore
{
    private readonly SettingsStore _settings;

    public DeviceSetupStateStore(SettingsStore settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public async Task<DeviceSetupState> LoadAsync(CancellationToken ct)
    {
        string? json = await _settings.GetRawAsync(DeviceSetupState.SettingsKey, ct).ConfigureAwait(false);
        // The raw value is typed as nullable, and FromJson receives it unchanged, including null.
        return DeviceSetupState.FromJson(json);
    }

    public Task SaveAsync(DeviceSetupState state, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(state);
        return _settings.SetRawAsync(DeviceSetupState.SettingsKey, state.ToJson(), ct);
    }

    /// <summary>
    /// Clearing stores null rather than deleting the key.
    /// </summary>
    public Task ClearAsync(CancellationToken ct)
        => _settings.SetRawAsync(DeviceSetupState.SettingsKey, null, ct);
}
