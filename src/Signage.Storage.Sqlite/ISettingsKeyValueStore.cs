namespace Signage.Storage.Sqlite;

/// <summary>
/// Contract for durable simple-scalar key/value persistence of flat settings.
/// </summary>
public interface ISettingsKeyValueStore
{
    /// <summary>All persisted key/value rows. Returns an empty mapping
    /// for a fresh database.</summary>
    Task<IReadOnlyDictionary<string, string>> GetAllAsync(CancellationToken ct);

    /// <summary>One key's value, or <c>null</c> when the key was never
    /// written.</summary>
    Task<string?> GetAsync(string key, CancellationToken ct);

    /// <summary>Insert or replace one key. A <c>null</c> value deletes
    /// the row instead of storing an empty string.</summary>
    Task SetAsync(string key, string? value, CancellationToken ct);

    /// <summary>Insert or replace many keys in one transaction, so a
    /// crash mid-write can never leave settings half-updated.</summary>
    Task SetManyAsync(IReadOnlyDictionary<string, string?> values, CancellationToken ct);
}
