/*
 * Runs the SQLite-backed sync engine and stores against an in-memory cloud folder inside a
 * temporary directory. EngineAsync builds the playlist store, creates its schema, and then
 * connects the engine to the fake provider, a header-checking validator and a staging area. The
 * first test makes repeated sync runs while it changes the provider's files and whether the
 * listing is complete. The second test checks that settings and licence stores opened on one
 * database file keep their data when fresh instances read them.
 */
using Signage.Core.Contracts;
using Signage.Core.Models;
using Signage.Core.Sync;
using Signage.Storage.Sqlite;
using Xunit;

namespace Signage.Tests;

public sealed class StorageAndSyncTests : IDisposable
{
    /// <summary>
    /// Only the first eight bytes matter to MagicValidator; the three bytes after them make the
    /// file longer than the prefix it checks.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory, clock and
    /// file set, and Dispose deletes the directory.
    /// </summary>
    private readonly TempDir _dir = new();
    private readonly TestClock _clock = new();
    private readonly MemoryProvider _provider = new();
    /// <summary>
    /// Static, so the nested MemoryProvider can return it from TryResolveFolderAsync without a
    /// reference to the test instance.
    /// </summary>
    private static readonly CloudFolderRef Folder =
        new(CloudProviderKind.PCloud, "memory://folder", "folder", null, FolderAccessDescription.AnyoneWithLink, "memory");

    public void Dispose() => _dir.Dispose();

    private async Task<(SyncEngine Engine, SqlitePlaylistStore Store)> EngineAsync()
    {
        var store = new SqlitePlaylistStore(_dir.File("player.db"), Path.Combine(_dir.Path, "cache", "assets"), _clock);
        await store.EnsureCreatedAsync(default);
        var engine = new SyncEngine([_provider], store, new MagicValidator(), new FileSystemStagingArea(Path.Combine(_dir.Path, "cache")), _clock);
        return (engine, store);
    }

    [Fact]
    public async Task SyncPromotesValidPicturesAndAnIncompleteListingDeletesNothing()
    {
        var (engine, store) = await EngineAsync();
        _provider.Files["a.png"] = Png;
        _provider.Files["b.png"] = Png;
        _provider.Files["broken.png"] = [1, 2, 3];
        var config = new SignageSourceConfig([Folder]);

        var first = await engine.RunOnceAsync(config, default);
        // broken.png lacks the eight-byte prefix, so validation rejects it: two of the three files
        // are promoted and the run reports a partial failure.
        Assert.Equal((SyncRunOutcome.PartialFailure, 2), (first.Outcome, first.ItemsAdded));
        var revision = await store.GetCurrentRevisionAsync(default);
        Assert.Equal(2, revision!.Entries.Count);

        _provider.Files.Remove("a.png");
        // Because the listing is marked incomplete, the absence of a.png does not justify a
        // deletion, so the run removes nothing and the revision keeps both entries.
        _provider.Complete = false;
        var incomplete = await engine.RunOnceAsync(config, default);
        Assert.Equal((SyncRunOutcome.AuthoritativeListingFailed, 0), (incomplete.Outcome, incomplete.ItemsRemoved));
        Assert.Equal(2, (await store.GetCurrentRevisionAsync(default))!.Entries.Count);

        _provider.Complete = true;
        // With a complete listing, the same missing file is now removed, which makes one item.
        var complete = await engine.RunOnceAsync(config, default);
        Assert.Equal(1, complete.ItemsRemoved);
    }

    [Fact]
    public async Task SettingsAndLicenceStoresShareOneDatabase()
    {
        var path = _dir.File("player.db");
        var settings = new SqliteSettingsStore(path);
        await settings.EnsureCreatedAsync(default);
        // Opened on the same file as the settings store, so both schemas share one database.
        var licences = new SqliteLicenseStore(path, _clock);
        await licences.EnsureCreatedAsync(default);

        await settings.SetAsync("seconds", "12", default);
        // A fresh instance reads the value back, which shows the write reached the file.
        Assert.Equal("12", await new SqliteSettingsStore(path).GetAsync("seconds", default));
        Assert.Null(await ((ILicenseStateStore)licences).GetAsync(default));
        var trial = new TrialStateRecord(new TrialState(Guid.NewGuid(), _clock.UtcNow, _clock.UtcNow.AddDays(7), false, false), null);
        await licences.SetAsync(trial, default);
        Assert.Equal(trial.State, (await new SqliteLicenseStore(path, _clock).GetAsync(default))!.State);
    }

    private sealed class MagicValidator : IMediaValidator
    {
        public async Task<MediaValidation> ValidateAsync(string path, CancellationToken ct)
        {
            var bytes = await File.ReadAllBytesAsync(path, ct);
            return bytes.AsSpan().StartsWith(Png.AsSpan(0, 8))
                ? new MediaValidation(true, 1, 1, null)
                : new MediaValidation(false, null, null, "not a picture");
        }
    }

    private sealed class MemoryProvider : ICloudFolderProvider
    {
        public Dictionary<string, byte[]> Files { get; } = new();
        public bool Complete { get; set; } = true;
        public CloudProviderKind Kind => CloudProviderKind.PCloud;

        /// <summary>
        /// Ignores the URL and always resolves to the shared Folder.
        /// </summary>
        public Task<CloudFolderRef?> TryResolveFolderAsync(string rawUrl, CancellationToken ct) => Task.FromResult<CloudFolderRef?>(Folder);
        public Task SignInInteractiveAsync(CancellationToken ct) => Task.CompletedTask;

        /// <summary>
        /// Each key serves as both provider id and name, with a fixed "r1" field and the byte
        /// length as the size. Complete is passed into the snapshot, which is how the test
        /// simulates a partial listing.
        /// </summary>
        public Task<CloudFolderSnapshot> ListChildrenAsync(CloudFolderRef folder, CancellationToken ct)
            => Task.FromResult(new CloudFolderSnapshot(folder,
                Files.Select(f => new RemoteMediaItem(f.Key, "r1", f.Key, "image/png", f.Value.Length, DateTimeOffset.UnixEpoch)).ToList(),
                Complete, DateTimeOffset.UnixEpoch));

        /// <summary>
        /// Looks up the bytes by ProviderId, which works because the listing used the dictionary
        /// key as that id.
        /// </summary>
        public Task DownloadToStagingAsync(CloudFolderRef folder, RemoteMediaItem item, string stagingPath, CancellationToken ct)
            => File.WriteAllBytesAsync(stagingPath, Files[item.ProviderId], ct);
    }
}
