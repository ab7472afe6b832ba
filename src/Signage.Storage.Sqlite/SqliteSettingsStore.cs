/*
 * Stores flat string settings in the Settings table of one SQLite file, opening a new connection
 * for every call. The constructor creates the parent directory and builds a read-write-create,
 * shared-cache connection string. EnsureCreatedAsync has to run before any read or write so the
 * table exists. Every operation goes through OpenAsync, and all writes go through SetManyAsync,
 * which runs one transaction per call.
 */
using System.Collections.Generic;

using Microsoft.Data.Sqlite;

namespace Signage.Storage.Sqlite;

/// <summary>
/// Durable single-file key/value store for settings. Each instance opens a
/// fresh <see cref="SqliteConnection"/> per operation (connection
/// pooling reuses the underlying native handle), so the type holds no
/// connection state and is safe to share across threads.
/// </summary>
public sealed class SqliteSettingsStore : ISettingsKeyValueStore
{
    /// <summary>
    /// This matches the Settings definition in schema v1, and IF NOT EXISTS makes repeated calls
    /// harmless.
    /// </summary>
    private const string SettingsDdl = """
        CREATE TABLE IF NOT EXISTS Settings (
            Key TEXT PRIMARY KEY,
            Value TEXT NOT NULL
        );
        """;

    private readonly string _connectionString;

    public SqliteSettingsStore(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        // GetFullPath resolves a relative path against the current directory, so a bare file name
        // still yields a folder. GetDirectoryName returns null for a root path, hence the check.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(databasePath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
        };
        _connectionString = builder.ToString();
    }

    public async Task EnsureCreatedAsync(CancellationToken ct)
    {
        await using SqliteConnection conn = await OpenAsync(ct).ConfigureAwait(false);
        await using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = SettingsDdl;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyDictionary<string, string>> GetAllAsync(CancellationToken ct)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        await using SqliteConnection conn = await OpenAsync(ct).ConfigureAwait(false);
        await using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Key, Value FROM Settings;";
        await using SqliteDataReader reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // Key is the primary key, so each row fills its own entry. Value is NOT NULL, so
            // GetString never meets a database null.
            result[reader.GetString(0)] = reader.GetString(1);
        }

        return result;
    }

    public async Task<string?> GetAsync(string key, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        await using SqliteConnection conn = await OpenAsync(ct).ConfigureAwait(false);
        await using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Value FROM Settings WHERE Key = $key;";
        cmd.Parameters.AddWithValue("$key", key);
        object? scalar = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // ExecuteScalar gives null when no row matches, which becomes the never-written result.
        return scalar is string s ? s : null;
    }

    public Task SetAsync(string key, string? value, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // A one-entry map reuses the batch path, so the null-means-delete rule and the transaction
        // apply here too.
        return SetManyAsync(new Dictionary<string, string?>(StringComparer.Ordinal) { [key] = value }, ct);
    }

    public async Task SetManyAsync(IReadOnlyDictionary<string, string?> values, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(values);
        // An empty map returns without opening a connection.
        if (values.Count == 0)
        {
            return;
        }

        await using SqliteConnection conn = await OpenAsync(ct).ConfigureAwait(false);
        await using SqliteTransaction tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        // For {"a":"1","b":null}, row a is upserted and row b deleted, and neither change is
        // visible until the commit. If anything throws first, disposing the uncommitted
        // transaction rolls both back.
        foreach ((string key, string? value) in values)
        {
            await using SqliteCommand cmd = conn.CreateCommand();
            // Microsoft.Data.Sqlite rejects a command that runs on a connection with a pending
            // transaction unless the command is bound to that transaction.
            cmd.Transaction = tx;
            if (value is null)
            {
                cmd.CommandText = "DELETE FROM Settings WHERE Key = $key;";
                cmd.Parameters.AddWithValue("$key", key);
            }
            else
            {
                cmd.CommandText = """
                    INSERT OR REPLACE INTO Settings (Key, Value) VALUES ($key, $value);
                    """;
                cmd.Parameters.AddWithValue("$key", key);
                cmd.Parameters.AddWithValue("$value", value);
            }

            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var conn = new SqliteConnection(_connectionString);
        try
        {
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await using SqliteCommand pragma = conn.CreateCommand();
            // foreign_keys is a per-connection setting, so it is issued on every open. WAL mode,
            // by contrast, is recorded in the database file.
            pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
            await pragma.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return conn;
        }
        catch
        {
            // A connection that failed to open or configure is not handed out, so it is closed here.
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
