using System.Text.Json;

namespace Signage.Core.Licensing;

/// <summary>Keeps the last accepted beacon state in one JSON file; a missing or unreadable file reads as null.</summary>
public sealed class FileBeaconStateStore : IBeaconStateStore
{
    private readonly string _path;

    /// <summary>Keeps the state in the file at <paramref name="path"/>.</summary>
    public FileBeaconStateStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    /// <inheritdoc />
    public async Task<BeaconState?> GetAsync(CancellationToken ct)
    {
        try
        {
            await using var stream = File.OpenRead(_path);
            var stored = await JsonSerializer.DeserializeAsync<StoredBeaconState>(stream, cancellationToken: ct).ConfigureAwait(false);
            return stored is null ? null : new BeaconState(stored.IssuedAtUtc, stored.RevokedLicenseIds ?? []);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public async Task SetAsync(BeaconState state, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(state);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // Written beside the target and moved over it, so a crash never leaves half a file.
        var temp = _path + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(new StoredBeaconState(state.IssuedAtUtc, [.. state.RevokedLicenseIds])), ct).ConfigureAwait(false);
        File.Move(temp, _path, overwrite: true);
    }

    private sealed record StoredBeaconState(DateTimeOffset IssuedAtUtc, Guid[]? RevokedLicenseIds);
}
