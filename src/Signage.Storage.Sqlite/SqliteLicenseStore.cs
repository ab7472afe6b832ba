/*
 * Stores trial and license state in one SQLite file and creates that file's whole schema. Each
 * public method opens its own unpooled connection through OpenAsync, which sets WAL journaling and
 * foreign keys before any statement runs, and disposes it when done. EnsureCreatedAsync has to run
 * first, because the get and set methods expect the TrialState and LicenseState tables to exist.
 * Each of those tables holds at most one row (Id = 1): set methods overwrite it, and get methods
 * return null when it is missing. Timestamps are saved as round-trip UTC text by Ts and read back
 * by ParseTs.
 */
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using Signage.Core.Contracts;
using Signage.Core.Licensing;
using Signage.Core.Models;

namespace Signage.Storage.Sqlite;

/// <summary>
/// Both interfaces declare GetAsync(CancellationToken) and SetAsync, so the license members are
/// implemented explicitly and can only be called through an ILicenseStateStore reference.
/// </summary>
public sealed class SqliteLicenseStore : ITrialStateStore, ILicenseStateStore
{
    private readonly string _connectionString;
    private readonly IClock _clock;

    public SqliteLicenseStore(string databasePath, IClock clock)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentNullException.ThrowIfNull(clock);
        // Pooling is off, so disposing a connection releases the file. ReadWriteCreate creates the
        // database file if it is missing.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ToString();
        _clock = clock;
    }

    public async Task EnsureCreatedAsync(CancellationToken ct)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        // SchemaVersion is created outside the transaction, so the version query below always has
        // a table to read.
        await ExecuteAsync(conn, null,
            """
            CREATE TABLE IF NOT EXISTS SchemaVersion (
                Version INTEGER PRIMARY KEY,
                AppliedUtc TEXT NOT NULL
            );
            """, ct).ConfigureAwait(false);

        // The version check, the table creation and the version-1 row share one transaction, so
        // they are committed together or not at all.
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

        int applied;
        await using (var read = conn.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT COALESCE(MAX(Version), 0) FROM SchemaVersion;";
            // COALESCE turns the NULL that MAX gives on an empty table into 0. A fresh file reads
            // 0 and runs the block below; once the row exists it reads 1 and skips it.
            applied = Convert.ToInt32(await read.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture);
        }

        // This is the only migration step. Because every statement uses IF NOT EXISTS, it also
        // succeeds on a file that already has some of the tables but no version row.
        if (applied < 1)
        {
            // The partial unique index allows only one non-retired asset per Source and
            // ProviderId, while retired rows just need distinct revision markers. Deleting a
            // PlaylistRevision cascades to its entries, and the CHECK(Id = 1) on TrialState and
            // LicenseState limits each table to one row.
            await ExecuteAsync(conn, tx,
                """
                CREATE TABLE IF NOT EXISTS Settings (
                    Key TEXT PRIMARY KEY,
                    Value TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS MediaAsset (
                    AssetId TEXT PRIMARY KEY,
                    Source INTEGER NOT NULL,
                    ProviderId TEXT NOT NULL,
                    RevisionMarker TEXT NOT NULL,
                    LocalFileName TEXT NOT NULL,
                    SizeBytes INTEGER NOT NULL,
                    PixelWidth INTEGER NULL,
                    PixelHeight INTEGER NULL,
                    PublishedUtc TEXT NOT NULL,
                    Retired INTEGER NOT NULL DEFAULT 0,
                    RetiredUtc TEXT NULL
                );

                CREATE UNIQUE INDEX IF NOT EXISTS UX_MediaAsset_Source_Provider_Revision
                    ON MediaAsset(Source, ProviderId, RevisionMarker);

                CREATE UNIQUE INDEX IF NOT EXISTS UX_MediaAsset_Source_Provider_Live
                    ON MediaAsset(Source, ProviderId) WHERE Retired = 0;

                CREATE TABLE IF NOT EXISTS PlaylistRevision (
                    RevisionId TEXT PRIMARY KEY,
                    SequenceNumber INTEGER NOT NULL UNIQUE,
                    CommittedUtc TEXT NOT NULL,
                    SourceSyncRunId TEXT NOT NULL,
                    IsCurrent INTEGER NOT NULL DEFAULT 0
                );

                CREATE INDEX IF NOT EXISTS IX_PlaylistRevision_IsCurrent
                    ON PlaylistRevision(IsCurrent) WHERE IsCurrent = 1;

                CREATE TABLE IF NOT EXISTS PlaylistEntry (
                    RevisionId TEXT NOT NULL REFERENCES PlaylistRevision(RevisionId) ON DELETE CASCADE,
                    SortOrder INTEGER NOT NULL,
                    AssetId TEXT NOT NULL REFERENCES MediaAsset(AssetId),
                    SourceProvider INTEGER NOT NULL,
                    SourceProviderId TEXT NOT NULL,
                    PRIMARY KEY(RevisionId, SortOrder)
                );

                CREATE INDEX IF NOT EXISTS IX_PlaylistEntry_AssetId ON PlaylistEntry(AssetId);

                CREATE TABLE IF NOT EXISTS SyncRun (
                    SyncRunId TEXT PRIMARY KEY,
                    StartedUtc TEXT NOT NULL,
                    CompletedUtc TEXT NULL,
                    Outcome INTEGER NOT NULL,
                    ItemsAdded INTEGER NOT NULL,
                    ItemsReplaced INTEGER NOT NULL,
                    ItemsRemoved INTEGER NOT NULL,
                    MaintenanceMessage TEXT NULL
                );

                CREATE TABLE IF NOT EXISTS TrialState (
                    Id INTEGER PRIMARY KEY CHECK(Id = 1),
                    TrialTokenId TEXT NULL,
                    ServerStartUtc TEXT NULL,
                    ServerExpiryUtc TEXT NULL,
                    ProvisionedOnline INTEGER NOT NULL DEFAULT 0,
                    ClockRollbackSuspected INTEGER NOT NULL DEFAULT 0,
                    LastWallUtc TEXT NULL,
                    LastMonotonicTicks INTEGER NULL
                );

                CREATE TABLE IF NOT EXISTS LicenseState (
                    Id INTEGER PRIMARY KEY CHECK(Id = 1),
                    LicenseText TEXT NULL,
                    LicenseId TEXT NULL,
                    PayloadJson TEXT NULL,
                    UpdatedUtc TEXT NULL
                );

                CREATE TABLE IF NOT EXISTS WeatherCache (
                    CacheKey TEXT PRIMARY KEY,
                    PayloadJson TEXT NOT NULL,
                    FetchedUtc TEXT NOT NULL
                );
                """, ct).ConfigureAwait(false);

            // The version row is stamped with the injected clock's time and written inside the
            // same transaction.
            await using var write = conn.CreateCommand();
            write.Transaction = tx;
            write.CommandText = "INSERT INTO SchemaVersion(Version, AppliedUtc) VALUES ($v, $t);";
            write.Parameters.AddWithValue("$v", 1);
            write.Parameters.AddWithValue("$t", Ts(_clock.UtcNow));
            await write.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // If anything above throws, the transaction is disposed without being committed and rolls
        // back.
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when no trial row exists. Otherwise columns are read by their position in the
    /// SELECT list, so the ordinals below must match it.
    /// </summary>
    public async Task<TrialStateRecord?> GetAsync(CancellationToken ct)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT TrialTokenId, ServerStartUtc, ServerExpiryUtc, ProvisionedOnline,
                   ClockRollbackSuspected, LastWallUtc, LastMonotonicTicks
            FROM TrialState WHERE Id = 1;
            """;

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            return null;
        }

        // NULL text columns become null values. The integer flags count as true when nonzero,
        // matching the 1 and 0 that SetAsync writes.
        var state = new TrialState(
            reader.IsDBNull(0) ? null : Guid.Parse(reader.GetString(0)),
            reader.IsDBNull(1) ? null : ParseTs(reader.GetString(1)),
            reader.IsDBNull(2) ? null : ParseTs(reader.GetString(2)),
            reader.GetInt32(3) != 0,
            reader.GetInt32(4) != 0);

        TrialCheckpoint? checkpoint = null;
        // A checkpoint is built only when both columns are set. A row with a wall time but NULL
        // ticks yields a null checkpoint.
        if (!reader.IsDBNull(5) && !reader.IsDBNull(6))
        {
            // The stored integer is the TimeSpan tick count written by SetAsync. FromTicks
            // restores the same elapsed value.
            checkpoint = new TrialCheckpoint(ParseTs(reader.GetString(5)), TimeSpan.FromTicks(reader.GetInt64(6)));
        }

        return new TrialStateRecord(state, checkpoint);
    }

    public async Task SetAsync(TrialStateRecord record, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(record);
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The fixed Id of 1 makes this replace the single row. Every column is rewritten, so a
        // null field in the record clears the stored value.
        cmd.CommandText = """
            INSERT OR REPLACE INTO TrialState
                (Id, TrialTokenId, ServerStartUtc, ServerExpiryUtc, ProvisionedOnline,
                 ClockRollbackSuspected, LastWallUtc, LastMonotonicTicks)
            VALUES (1, $token, $start, $expiry, $online, $rollback, $wall, $mono);
            """;
        // The object cast gives both sides of ?? a common type with DBNull.Value.
        cmd.Parameters.AddWithValue("$token", record.State.TrialTokenId?.ToString() ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$start", record.State.ServerStartUtc is { } s ? Ts(s) : DBNull.Value);
        cmd.Parameters.AddWithValue("$expiry", record.State.ServerExpiryUtc is { } x ? Ts(x) : DBNull.Value);
        cmd.Parameters.AddWithValue("$online", record.State.ProvisionedOnline ? 1 : 0);
        cmd.Parameters.AddWithValue("$rollback", record.State.ClockRollbackSuspected ? 1 : 0);
        // A missing checkpoint writes NULL to both the wall-time and tick columns, which GetAsync
        // reads back as no checkpoint.
        cmd.Parameters.AddWithValue("$wall", record.Checkpoint is { } c ? Ts(c.LastWallUtc) : DBNull.Value);
        cmd.Parameters.AddWithValue("$mono", record.Checkpoint is { } m ? m.LastMonotonicElapsed.Ticks : DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the row is missing, when the license text or payload is NULL, or when
    /// LicenseJson cannot read the payload.
    /// </summary>
    async Task<StoredLicense?> ILicenseStateStore.GetAsync(CancellationToken ct)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT LicenseText, PayloadJson, UpdatedUtc FROM LicenseState WHERE Id = 1;";
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await reader.ReadAsync(ct).ConfigureAwait(false) || reader.IsDBNull(0) || reader.IsDBNull(1))
        {
            return null;
        }

        var text = reader.GetString(0);
        var payloadJson = Encoding.UTF8.GetBytes(reader.GetString(1));
        // When UpdatedUtc is NULL, the current clock time is used as the stored time.
        var updated = reader.IsDBNull(2) ? _clock.UtcNow : ParseTs(reader.GetString(2));
        return LicenseJson.TryReadPayload(payloadJson, out var payload) && payload is not null
            ? new StoredLicense(payload, text, updated)
            : null;
    }

    /// <summary>
    /// The payload is serialized to UTF-8 bytes by LicenseJson and saved as text. GetAsync turns
    /// that text back into bytes before parsing it.
    /// </summary>
    async Task ILicenseStateStore.SetAsync(StoredLicense license, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(license);
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT OR REPLACE INTO LicenseState (Id, LicenseText, LicenseId, PayloadJson, UpdatedUtc)
            VALUES (1, $text, $id, $payload, $updated);
            """;
        cmd.Parameters.AddWithValue("$text", license.LicenseText);
        cmd.Parameters.AddWithValue("$id", license.Payload.LicenseId.ToString());
        cmd.Parameters.AddWithValue("$payload", Encoding.UTF8.GetString(LicenseJson.WritePayload(license.Payload)));
        cmd.Parameters.AddWithValue("$updated", Ts(license.StoredUtc));
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Converting to UTC first means every stored value carries a zero offset. The "O" format keeps
    /// full precision for ParseTs.
    /// </summary>
    private static string Ts(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind takes the offset from the string, so a value written by Ts reads back as the
    /// same instant.
    /// </summary>
    private static DateTimeOffset ParseTs(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    private static async Task ExecuteAsync(SqliteConnection conn, SqliteTransaction? tx, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The caller owns the returned connection and must dispose it. SQLite's foreign_keys setting
    /// applies per connection, so without it here the REFERENCES and ON DELETE CASCADE clauses
    /// would not be enforced.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await ExecuteAsync(conn, null, "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;", ct).ConfigureAwait(false);
        return conn;
    }
}
