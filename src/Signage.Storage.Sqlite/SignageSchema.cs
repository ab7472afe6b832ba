using Microsoft.Data.Sqlite;

namespace Signage.Storage.Sqlite;

/// <summary>
/// DDL constants for the Sqlite database, one per schema version. This
/// class is intentionally a flat list of plain SQL strings so they
/// can be unit-tested or diffed directly.
/// </summary>
internal static class SignageSchema
{
    /// <summary>Latest schema version this build understands.</summary>
    internal const int CurrentVersion = 1;

    /// <summary>Table recording which schema versions have been applied.</summary>
    internal const string SchemaVersionTable = """
        CREATE TABLE IF NOT EXISTS SchemaVersion (
            Version INTEGER PRIMARY KEY,
            AppliedUtc TEXT NOT NULL
        );
        """;

    /// <summary>Schema v1: the initial table set.
    /// Timestamps are stored as ISO-8601 text; progress and position
    /// columns are stored as minimal integer counts.</summary>
    internal const string V1 = """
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
        """;
}
