/*
 * Keeps the player's playlist and media catalogue in a local SQLite file, and deletes cached media
 * files that the catalogue no longer needs. EnsureCreatedAsync builds the tables that every other
 * method reads or writes, so it has to run before them. A sync stores its assets and a numbered
 * playlist revision through CommitRevisionAsync, retires vanished items through
 * ReconcileRemovalsAsync, and logs itself with RecordSyncRunAsync. RunMaintenanceSweepAsync later
 * removes retired files once the grace period has passed. Each method opens and disposes its own
 * connection, and timestamps are stored as UTC round-trip text.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Signage.Core.Contracts;
using Signage.Core.Models;

namespace Signage.Storage.Sqlite;

/// <summary>The single owner of the local SQLite database. One instance per process / data
/// directory. Schema versioned by the SchemaVersion table.</summary>
public sealed class SqlitePlaylistStore : IPlaylistStore
{
    /// <summary>
    /// Default for how long a retired asset's file, or a file no row names, is kept before the
    /// sweep may delete it.
    /// </summary>
    public static readonly TimeSpan DefaultRetirementGrace = TimeSpan.FromMinutes(10);

    private readonly string _connectionString;
    /// <summary>
    /// Directory holding the cached media files; MediaAsset.LocalFileName is resolved against it,
    /// and the sweep scans its top level.
    /// </summary>
    private readonly string _assetRoot;
    /// <summary>
    /// Source of "now" for every timestamp written and for the retired-row cutoff in the sweep.
    /// </summary>
    private readonly IClock _clock;
    private readonly TimeSpan _retirementGrace;

    public SqlitePlaylistStore(string databasePath, string assetRoot, IClock clock, TimeSpan? retirementGrace = null)
    {
        // Bad arguments are rejected here, so later calls never see a blank path or a missing
        // clock.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(assetRoot);
        ArgumentNullException.ThrowIfNull(clock);
        // ReadWriteCreate creates the database file when it is missing. With pooling off,
        // disposing a connection closes it rather than returning it to a pool.
        _connectionString = new SqliteConnectionStringBuilder {
            DataSource = databasePath, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false
        }.ToString();
        _assetRoot = assetRoot;
        _clock = clock;
        // A null argument falls back to ten minutes. No lower bound is enforced; with zero, a
        // retired file becomes deletable at the next sweep because the cutoff test is inclusive.
        _retirementGrace = retirementGrace ?? DefaultRetirementGrace;
    }

    public async Task EnsureCreatedAsync(CancellationToken ct)
    {
        await using var conn = await OpenAsync(ct);
        // SchemaVersion is created outside the transaction, so the version query below always has
        // a table to read, even on a brand-new file.
        await ExecuteAsync(conn, null, """
            CREATE TABLE IF NOT EXISTS SchemaVersion (
                Version INTEGER PRIMARY KEY,
                AppliedUtc TEXT NOT NULL
            );
            """, ct);

        // The version check, schema creation and version stamp share one transaction, so an
        // exception before the commit leaves no version row and the next call tries again.
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct);
        int applied;
        await using (var read = conn.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT COALESCE(MAX(Version), 0) FROM SchemaVersion;";
            // COALESCE turns the empty table's NULL maximum into 0, so a new database reads as
            // version 0 and gets the schema. Once version 1 is stamped, later calls go straight to
            // the commit.
            applied = Convert.ToInt32(await read.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
        }

        if (applied < 1)
        {
            // The partial unique index on (Source, ProviderId) WHERE Retired = 0 allows only one
            // live row per provider item, while older revisions stay as retired rows. The
            // IsCurrent index serves the current-playlist lookup, and TrialState and LicenseState
            // hold at most one row each through their Id = 1 check.
            await ExecuteAsync(conn, tx, """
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
                """, ct);

            await using var stamp = conn.CreateCommand();
            stamp.Transaction = tx;
            stamp.CommandText = "INSERT INTO SchemaVersion(Version, AppliedUtc) VALUES ($v, $t);";
            stamp.Parameters.AddWithValue("$v", 1);
            // The stamp time comes from the injected clock, like every other stored timestamp.
            stamp.Parameters.AddWithValue("$t", Ts(_clock.UtcNow));
            await stamp.ExecuteNonQueryAsync(ct);
        }

        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Returns null when no revision has IsCurrent = 1, which holds until the first
    /// CommitRevisionAsync. The header and its entries are read by two separate commands on one
    /// connection.
    /// </summary>
    public async Task<PlaylistRevision?> GetCurrentRevisionAsync(CancellationToken ct)
    {
        await using var conn = await OpenAsync(ct);
        Guid id;
        int seq;
        DateTimeOffset committed;
        string syncRunId;

        await using (var head = conn.CreateCommand())
        {
            head.CommandText =
                "SELECT RevisionId, SequenceNumber, CommittedUtc, SourceSyncRunId FROM PlaylistRevision WHERE IsCurrent = 1;";
            await using var reader = await head.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct))
            {
                return null;
            }
            // Ids and timestamps are stored as text and parsed back here; ParseTs expects the
            // format that Ts writes.
            id = Guid.Parse(reader.GetString(0));
            seq = reader.GetInt32(1);
            committed = ParseTs(reader.GetString(2));
            syncRunId = reader.GetString(3);
        }

        // Entries come back ordered by SortOrder. A revision with no entries yields an empty list,
        // not null.
        var entries = new List<PlaylistEntry>();
        await using (var entryCmd = conn.CreateCommand())
        {
            entryCmd.CommandText =
                "SELECT AssetId, SortOrder, SourceProvider, SourceProviderId FROM PlaylistEntry WHERE RevisionId = $r ORDER BY SortOrder;";
            entryCmd.Parameters.AddWithValue("$r", id.ToString());
            await using var reader = await entryCmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                entries.Add(new PlaylistEntry(
                    Guid.Parse(reader.GetString(0)),
                    reader.GetInt32(1),
                    (CloudProviderKind)reader.GetInt32(2),
                    reader.GetString(3)));
            }
        }

        return new PlaylistRevision(id, seq, entries, committed, syncRunId);
    }

    public async Task<IReadOnlyList<MediaAsset>> GetAssetsAsync(
        IEnumerable<Guid> assetIds, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(assetIds);
        // Duplicates are removed so that each id gets one parameter. An empty input returns an
        // empty array without opening the database.
        var ids = assetIds.Distinct().ToList();
        if (ids.Count == 0)
        {
            return Array.Empty<MediaAsset>();
        }
        await using var conn = await OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        var placeholders = new string[ids.Count];
        for (var i = 0; i < ids.Count; i++)
        {
            // Each id becomes its own numbered parameter, so the ids are never spliced into the
            // SQL text; for example, three ids give "IN ($a0, $a1, $a2)".
            placeholders[i] = "$a" + i.ToString(CultureInfo.InvariantCulture);
            cmd.Parameters.AddWithValue(placeholders[i], ids[i].ToString());
        }
        cmd.CommandText =
            "SELECT AssetId, Source, ProviderId, RevisionMarker, LocalFileName, SizeBytes, PixelWidth, PixelHeight, PublishedUtc " +
            "FROM MediaAsset WHERE AssetId IN (" + string.Join(", ", placeholders) + ");";

        // The result follows no particular order and includes retired assets. Ids that have no row
        // are simply missing, so the list can be shorter than the input.
        var assets = new List<MediaAsset>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            assets.Add(new MediaAsset(
                Guid.Parse(reader.GetString(0)),
                (CloudProviderKind)reader.GetInt32(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetInt64(5),
                reader.IsDBNull(6) ? null : reader.GetInt32(6),
                reader.IsDBNull(7) ? null : reader.GetInt32(7),
                ParseTs(reader.GetString(8))));
        }
        return assets;
    }

    /// <summary>
    /// Writes everything for one sync in a single transaction: asset rows, a new revision with its
    /// entries, and the current-flag swap. If any statement throws, the transaction is disposed
    /// without a commit and nothing is kept, including the asset changes. Older revisions are not
    /// removed.
    /// </summary>
    public async Task<PlaylistRevision> CommitRevisionAsync(
        IReadOnlyList<MediaAsset> newOrChangedAssets,
        IReadOnlyList<PlaylistEntry> entries,
        string sourceSyncRunId,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(newOrChangedAssets);
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceSyncRunId);

        var now = _clock.UtcNow;
        var revisionId = Guid.NewGuid();
        await using var conn = await OpenAsync(ct);
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct);

        // Assets are written before the entries because, with foreign_keys on, each
        // PlaylistEntry.AssetId must already exist in MediaAsset.
        foreach (var asset in newOrChangedAssets)
        {
            // A new revision of the same provider item retires the old revision.
            await using (var retire = conn.CreateCommand())
            {
                retire.Transaction = tx;
                // The retire runs before the upsert because the live-row unique index allows one
                // non-retired row per (Source, ProviderId); inserting a new AssetId while the old
                // row is still live would fail. Excluding the asset's own id means that re-sending
                // an unchanged asset does not retire it.
                retire.CommandText =
                    "UPDATE MediaAsset SET Retired = 1, RetiredUtc = $now " +
                    "WHERE Source = $src AND ProviderId = $pid AND Retired = 0 AND AssetId <> $id;";
                retire.Parameters.AddWithValue("$now", Ts(now));
                retire.Parameters.AddWithValue("$src", (int)asset.Source);
                retire.Parameters.AddWithValue("$pid", asset.ProviderId);
                retire.Parameters.AddWithValue("$id", asset.AssetId.ToString());
                await retire.ExecuteNonQueryAsync(ct);
            }

            await using var upsert = conn.CreateCommand();
            upsert.Transaction = tx;
            // The upsert, keyed on AssetId, overwrites every column and clears Retired and
            // RetiredUtc, so an asset retired earlier becomes live again when it is committed
            // again.
            upsert.CommandText =
                "INSERT INTO MediaAsset(AssetId, Source, ProviderId, RevisionMarker, LocalFileName, SizeBytes, PixelWidth, PixelHeight, PublishedUtc, Retired, RetiredUtc) " +
                "VALUES ($id, $src, $pid, $rev, $file, $size, $w, $h, $pub, 0, NULL) " +
                "ON CONFLICT(AssetId) DO UPDATE SET Source = excluded.Source, ProviderId = excluded.ProviderId, " +
                "RevisionMarker = excluded.RevisionMarker, LocalFileName = excluded.LocalFileName, SizeBytes = excluded.SizeBytes, " +
                "PixelWidth = excluded.PixelWidth, PixelHeight = excluded.PixelHeight, PublishedUtc = excluded.PublishedUtc, " +
                "Retired = 0, RetiredUtc = NULL;";
            upsert.Parameters.AddWithValue("$id", asset.AssetId.ToString());
            upsert.Parameters.AddWithValue("$src", (int)asset.Source);
            upsert.Parameters.AddWithValue("$pid", asset.ProviderId);
            upsert.Parameters.AddWithValue("$rev", asset.RevisionMarker);
            upsert.Parameters.AddWithValue("$file", asset.LocalFileName);
            upsert.Parameters.AddWithValue("$size", asset.SizeBytes);
            // Missing dimensions are stored as SQL NULL.
            upsert.Parameters.AddWithValue("$w", (object?)asset.PixelWidth ?? DBNull.Value);
            upsert.Parameters.AddWithValue("$h", (object?)asset.PixelHeight ?? DBNull.Value);
            upsert.Parameters.AddWithValue("$pub", Ts(asset.PublishedUtc));
            await upsert.ExecuteNonQueryAsync(ct);
        }

        int nextSeq;
        await using (var seqCmd = conn.CreateCommand())
        {
            seqCmd.Transaction = tx;
            // The number is one more than the highest ever used, so the first commit gets 1 and
            // later numbers keep rising. The UNIQUE constraint on SequenceNumber rejects a
            // duplicate.
            seqCmd.CommandText = "SELECT COALESCE(MAX(SequenceNumber), 0) + 1 FROM PlaylistRevision;";
            nextSeq = Convert.ToInt32(await seqCmd.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
        }

        await using (var revCmd = conn.CreateCommand())
        {
            revCmd.Transaction = tx;
            // The revision is inserted as not current and becomes current only in the swap below,
            // after all its entries exist.
            revCmd.CommandText =
                "INSERT INTO PlaylistRevision(RevisionId, SequenceNumber, CommittedUtc, SourceSyncRunId, IsCurrent) " +
                "VALUES ($id, $seq, $at, $run, 0);";
            revCmd.Parameters.AddWithValue("$id", revisionId.ToString());
            revCmd.Parameters.AddWithValue("$seq", nextSeq);
            revCmd.Parameters.AddWithValue("$at", Ts(now));
            revCmd.Parameters.AddWithValue("$run", sourceSyncRunId);
            await revCmd.ExecuteNonQueryAsync(ct);
        }

        // SortOrder values must be distinct within a revision because (RevisionId, SortOrder) is
        // the primary key; a duplicate aborts the whole commit. Entries are stored as given, with
        // no check that they reference the assets passed in this call.
        foreach (var entry in entries)
        {
            await using var entryCmd = conn.CreateCommand();
            entryCmd.Transaction = tx;
            entryCmd.CommandText =
                "INSERT INTO PlaylistEntry(RevisionId, SortOrder, AssetId, SourceProvider, SourceProviderId) " +
                "VALUES ($rev, $sort, $asset, $src, $pid);";
            entryCmd.Parameters.AddWithValue("$rev", revisionId.ToString());
            entryCmd.Parameters.AddWithValue("$sort", entry.SortOrder);
            entryCmd.Parameters.AddWithValue("$asset", entry.AssetId.ToString());
            entryCmd.Parameters.AddWithValue("$src", (int)entry.SourceProvider);
            entryCmd.Parameters.AddWithValue("$pid", entry.SourceProviderId);
            await entryCmd.ExecuteNonQueryAsync(ct);
        }

        // Atomic single-row swap: clear the old is-current flag and set the new one
        // inside the same transaction — readers see either the old or the new revision.
        await using (var swap = conn.CreateCommand())
        {
            swap.Transaction = tx;
            swap.CommandText =
                "UPDATE PlaylistRevision SET IsCurrent = 0 WHERE IsCurrent = 1; " +
                "UPDATE PlaylistRevision SET IsCurrent = 1 WHERE RevisionId = $id;";
            swap.Parameters.AddWithValue("$id", revisionId.ToString());
            await swap.ExecuteNonQueryAsync(ct);
        }

        await tx.CommitAsync(ct);
        // The returned revision reuses the caller's entries list and the clock time taken at the
        // start, rather than re-reading the rows.
        return new PlaylistRevision(revisionId, nextSeq, entries, now, sourceSyncRunId);
    }

    /// <summary>
    /// Retires every live asset whose ProviderId is not in the list, whatever its Source. For
    /// example, with ["a"], live rows with ProviderId "b" are retired in every source. An empty
    /// list retires every live asset. The Retired = 0 filter leaves already-retired rows alone, so
    /// their RetiredUtc, and with it their place in the grace window, stays unchanged.
    /// </summary>
    public async Task ReconcileRemovalsAsync(IReadOnlyList<string> providerIdsStillPresent, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(providerIdsStillPresent);
        await using var conn = await OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.Parameters.AddWithValue("$now", Ts(_clock.UtcNow));
        if (providerIdsStillPresent.Count == 0)
        {
            cmd.CommandText = "UPDATE MediaAsset SET Retired = 1, RetiredUtc = $now WHERE Retired = 0;";
        }
        else
        {
            var placeholders = new string[providerIdsStillPresent.Count];
            for (var i = 0; i < providerIdsStillPresent.Count; i++)
            {
                placeholders[i] = "$p" + i.ToString(CultureInfo.InvariantCulture);
                cmd.Parameters.AddWithValue(placeholders[i], providerIdsStillPresent[i]);
            }
            cmd.CommandText =
                "UPDATE MediaAsset SET Retired = 1, RetiredUtc = $now WHERE Retired = 0 AND ProviderId NOT IN (" +
                string.Join(", ", placeholders) + ");";
        }
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Source-scoped reconciliation: an item follows its provider;
    /// an item still present in another configured source stays. Identity is the composite
    /// (source, provider id), never the bare provider id.</summary>
    public async Task ReconcileRemovalsAsync(IReadOnlyList<AssetIdentity> stillPresent, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(stillPresent);
        await using var conn = await OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.Parameters.AddWithValue("$now", Ts(_clock.UtcNow));
        if (stillPresent.Count == 0)
        {
            cmd.CommandText = "UPDATE MediaAsset SET Retired = 1, RetiredUtc = $now WHERE Retired = 0;";
        }
        else
        {
            // Each identity becomes a pair of parameters joined by OR, so a row survives only when
            // both its source and its provider id match one entry. For example, two identities
            // give "NOT ((Source = $s0 AND ProviderId = $q0) OR (Source = $s1 AND ProviderId =
            // $q1))". An empty list retires every live asset.
            var predicates = new string[stillPresent.Count];
            for (var i = 0; i < stillPresent.Count; i++)
            {
                var sParam = "$s" + i.ToString(CultureInfo.InvariantCulture);
                var pParam = "$q" + i.ToString(CultureInfo.InvariantCulture);
                cmd.Parameters.AddWithValue(sParam, (int)stillPresent[i].Source);
                cmd.Parameters.AddWithValue(pParam, stillPresent[i].ProviderId);
                predicates[i] = "(Source = " + sParam + " AND ProviderId = " + pParam + ")";
            }
            cmd.CommandText =
                "UPDATE MediaAsset SET Retired = 1, RetiredUtc = $now " +
                "WHERE Retired = 0 AND NOT (" + string.Join(" OR ", predicates) + ");";
        }
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Deletes files in two passes and returns how many it removed; database rows are not deleted
    /// here, only files. The first pass takes retired assets whose RetiredUtc is at or before now
    /// minus the grace and that the current revision does not use. The second takes files in the
    /// asset root that no MediaAsset row names.
    /// </summary>
    public async Task<int> RunMaintenanceSweepAsync(CancellationToken ct)
    {
        // The cutoff is compared as text against RetiredUtc, which works because Ts writes
        // fixed-width UTC strings that sort in time order. With a ten-minute grace, an asset
        // retired nine minutes ago is skipped and is picked up by a sweep a minute later.
        var cutoff = Ts(_clock.UtcNow - _retirementGrace);
        var deleted = 0;
        await using var conn = await OpenAsync(ct);

        var retiredFiles = new List<string>();
        await using (var cmd = conn.CreateCommand())
        {
            // Never delete an asset still in the current playlist.
            cmd.CommandText =
                "SELECT LocalFileName FROM MediaAsset " +
                "WHERE Retired = 1 AND RetiredUtc IS NOT NULL AND RetiredUtc <= $cutoff " +
                "AND AssetId NOT IN (SELECT e.AssetId FROM PlaylistEntry e " +
                "JOIN PlaylistRevision r ON r.RevisionId = e.RevisionId WHERE r.IsCurrent = 1);";
            cmd.Parameters.AddWithValue("$cutoff", cutoff);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                retiredFiles.Add(reader.GetString(0));
            }
        }

        // Holds every file name that any row mentions, retired or live, compared case-sensitively;
        // the orphan pass leaves these files alone.
        var known = new HashSet<string>(StringComparer.Ordinal);
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT LocalFileName FROM MediaAsset;";
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                known.Add(reader.GetString(0));
            }
        }

        // A file that is already gone is skipped and not counted, so a repeated sweep over the
        // same retired rows counts 0 for them. Cancellation is checked between files, and
        // deletions made before it stay made.
        foreach (var file in retiredFiles)
        {
            ct.ThrowIfCancellationRequested();
            var path = Path.Combine(_assetRoot, file);
            if (File.Exists(path))
            {
                File.Delete(path);
                deleted++;
            }
        }

        // Reap orphans: files no MediaAsset row knows about and that are older than the grace window.
        // Fresh files are left alone.
        if (Directory.Exists(_assetRoot))
        {
            // The orphan test uses each file's last write time, so a freshly written file survives
            // until it is older than the grace, for example one whose MediaAsset row is not
            // committed yet.
            var freshCutoff = DateTime.UtcNow - _retirementGrace;
            // EnumerateFiles lists only the top level of the asset root; subdirectories are not
            // scanned.
            foreach (var file in Directory.EnumerateFiles(_assetRoot))
            {
                ct.ThrowIfCancellationRequested();
                if (known.Contains(Path.GetFileName(file)))
                {
                    continue;
                }
                if (File.GetLastWriteTimeUtc(file) <= freshCutoff)
                {
                    File.Delete(file);
                    deleted++;
                }
            }
        }

        return deleted;
    }

    /// <summary>
    /// Upserts by SyncRunId, so the same run can be written when it starts and again when it
    /// finishes; the later call replaces every column.
    /// </summary>
    public async Task RecordSyncRunAsync(SyncRunResult result, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(result);
        await using var conn = await OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "INSERT INTO SyncRun(SyncRunId, StartedUtc, CompletedUtc, Outcome, ItemsAdded, ItemsReplaced, ItemsRemoved, MaintenanceMessage) " +
            "VALUES ($id, $start, $end, $outcome, $added, $replaced, $removed, $msg) " +
            "ON CONFLICT(SyncRunId) DO UPDATE SET StartedUtc = excluded.StartedUtc, CompletedUtc = excluded.CompletedUtc, " +
            "Outcome = excluded.Outcome, ItemsAdded = excluded.ItemsAdded, ItemsReplaced = excluded.ItemsReplaced, " +
            "ItemsRemoved = excluded.ItemsRemoved, MaintenanceMessage = excluded.MaintenanceMessage;";
        cmd.Parameters.AddWithValue("$id", result.SyncRunId);
        cmd.Parameters.AddWithValue("$start", Ts(result.StartedUtc));
        // A missing completion time or message is stored as SQL NULL.
        cmd.Parameters.AddWithValue("$end", (object?)(result.CompletedUtc is { } end ? Ts(end) : null) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$outcome", (int)result.Outcome);
        cmd.Parameters.AddWithValue("$added", result.ItemsAdded);
        cmd.Parameters.AddWithValue("$replaced", result.ItemsReplaced);
        cmd.Parameters.AddWithValue("$removed", result.ItemsRemoved);
        cmd.Parameters.AddWithValue("$msg", (object?)result.MaintenanceMessage ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var conn = new SqliteConnection(_connectionString);
        try
        {
            await conn.OpenAsync(ct);
            await using var pragma = conn.CreateCommand();
            // WAL lets readers proceed while a writer commits, and busy_timeout makes a locked
            // database wait up to 5000 ms before failing. foreign_keys is a per-connection setting
            // that must be on for the REFERENCES and ON DELETE CASCADE clauses to be enforced.
            pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000; PRAGMA foreign_keys=ON;";
            await pragma.ExecuteNonQueryAsync(ct);
            return conn;
        }
        catch
        {
            await conn.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Runs one statement, or several separated by semicolons, with no result. tx may be null for
    /// work done outside a transaction.
    /// </summary>
    private static async Task ExecuteAsync(SqliteConnection conn, SqliteTransaction? tx, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Converts to UTC and writes the round-trip "O" format. This gives a fixed-width string with
    /// seven fractional digits and a +00:00 offset, so string order matches time order in the SQL
    /// comparisons.
    /// </summary>
    private static string Ts(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads back the offset that Ts wrote, so the result is UTC again.
    /// </summary>
    private static DateTimeOffset ParseTs(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
