/*
 * Pulls listings from each configured cloud folder, downloads new or changed images into a staging
 * area, validates them and publishes a new playlist revision through the store. RunOnceAsync lets
 * one run in at a time and hands off to RunCoreAsync. That method lists folders, passes license
 * files to the optional sink, sorts the image items, reuses unchanged published assets and
 * downloads the rest through DownloadAndValidateAsync. It then promotes the staged files before
 * committing the revision and reconciling removals. Every run, skipped or not, is recorded through
 * the store, and two pieces of state persist across runs: the orphan-recovery flag and the set of
 * unrecognized items already reported.
 */
using Signage.Core.Constants;
using Signage.Core.Contracts;
using Signage.Core.Licensing;
using Signage.Core.Models;

namespace Signage.Core.Sync;

public sealed class SyncEngine
{
    /// <summary>
    /// The per-file byte ceiling is applied twice: to the size the provider reports before
    /// download, and to the actual staged size afterwards.
    /// </summary>
    private const long MaxSourceFileBytes = SignageLimits.MaxFileBytes;
    /// <summary>
    /// Upper bound on width times height as reported by the validator; for example 8000 x 6000 =
    /// 48,000,000 is rejected, while 6000 x 4000 = 24,000,000 passes.
    /// </summary>
    private const long MaxDecodedPixels = 40000000L;

    /// <summary>
    /// Compared against the lower-cased extension, so a name ending in ".JPG" matches too.
    /// </summary>
    private static readonly string[] RecognizedImageExtensions = { ".jpg", ".jpeg", ".png" };
    /// <summary>
    /// Fallback for items whose name lacks a recognized extension; matching ignores case.
    /// </summary>
    private static readonly HashSet<string> RecognizedImageMimeTypes =
        new(new[] { "image/jpeg", "image/png" }, StringComparer.OrdinalIgnoreCase);

    private readonly IReadOnlyList<ICloudFolderProvider> _providers;
    private readonly IPlaylistStore _store;
    private readonly IMediaValidator _validator;
    private readonly IStagingArea _staging;
    private readonly IClock _clock;
    /// <summary>
    /// Optional; when it is null, license candidates are still collected during listing but nothing
    /// is done with them.
    /// </summary>
    private readonly ILicenseFileSink? _licenseFileSink;
    /// <summary>
    /// Set once the staging area has cleared orphans, and reset when a run throws, so the next run
    /// recovers again.
    /// </summary>
    private bool _orphansRecovered;
    /// <summary>
    /// Single permit; RunOnceAsync tries it without waiting, so overlapping calls are skipped
    /// rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Report keys of unrecognized files already announced. It lives as long as the engine, so each
    /// identity, revision marker included, appears in only one run's message.
    /// </summary>
    private readonly HashSet<string> _reportedUnrecognized = new(StringComparer.Ordinal);

    public SyncEngine(
        IReadOnlyList<ICloudFolderProvider> providers,
        IPlaylistStore store,
        IMediaValidator validator,
        IStagingArea staging,
        IClock clock,
        ILicenseFileSink? licenseFileSink = null)
    {
        // Every dependency except the license sink is required.
        _providers = providers ?? throw new ArgumentNullException(nameof(providers));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        _staging = staging ?? throw new ArgumentNullException(nameof(staging));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _licenseFileSink = licenseFileSink;
    }

    public async Task<SyncRunResult> RunOnceAsync(SignageSourceConfig config, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(config);

        // Wait(0) returns at once; false means another run currently holds the gate.
        if (!_gate.Wait(0))
        {
            var now = _clock.UtcNow;
            // A skipped run reports zero counts, identical start and end times, and no sharing
            // fix.
            var skipped = new SyncRunResult(
                NewRunId(), now, now, SyncRunOutcome.SkippedAlreadyRunning,
                0, 0, 0,
                "A sync run was already in progress, so this run was skipped rather than queued.",
                false);
            // Recorded without holding the gate, so the skip still shows up in run history.
            await _store.RecordSyncRunAsync(skipped, ct).ConfigureAwait(false);
            return skipped;
        }

        try
        {
            return await RunCoreAsync(config, ct).ConfigureAwait(false);
        }
        catch
        {
            // A cancelled or failed run can leave staged files behind; the next run clears them.
            _orphansRecovered = false;
            throw;
        }
        finally
        {
            // Released on success, failure and cancellation alike, so a run that throws does not
            // block later ones.
            _gate.Release();
        }
    }

    private async Task<SyncRunResult> RunCoreAsync(SignageSourceConfig config, CancellationToken ct)
    {
        var runId = NewRunId();
        var startedUtc = _clock.UtcNow;

        // Leftover staged files from a previous crashed, cancelled or failed run are garbage.
        if (!_orphansRecovered)
        {
            // Runs before this run allocates any staged file of its own.
            await _staging.RecoverOrphansAsync(ct).ConfigureAwait(false);
            _orphansRecovered = true;
        }

        var currentRevision = await _store.GetCurrentRevisionAsync(ct).ConfigureAwait(false);
        // With no current revision the entry list is empty and the asset lookup is skipped.
        var currentEntries = currentRevision?.Entries ?? Array.Empty<PlaylistEntry>();
        var publishedAssets = currentEntries.Count == 0
            ? Array.Empty<MediaAsset>()
            : await _store.GetAssetsAsync(
                currentEntries.Select(e => e.AssetId).Distinct(), ct).ConfigureAwait(false);

        // Published assets are keyed by provider kind and provider id, the same identity used to
        // match listed items.
        var publishedByKey = new Dictionary<AssetKey, MediaAsset>();
        foreach (var asset in publishedAssets)
        {
            publishedByKey[new AssetKey(asset.Source, asset.ProviderId)] = asset;
        }

        var listed = new List<ListedItem>();
        var licenseCandidates = new List<ListedItem>();
        // Keys of every recognized image seen in complete listings; it drives removal
        // reconciliation at the end of the run.
        var stillPresentKeys = new HashSet<AssetKey>();
        var failedFolders = 0;
        var sharingFixNeeded = false;
        var newlySkippedUnrecognized = new List<RemoteMediaItem>();

        foreach (var folder in config.Folders)
        {
            ct.ThrowIfCancellationRequested();
            // The first provider whose Kind matches is used; a folder with no matching provider is
            // counted as failed.
            var provider = _providers.FirstOrDefault(p => p.Kind == folder.Provider);
            CloudFolderSnapshot? snapshot = null;
            if (provider is not null)
            {
                try
                {
                    // Listing errors other than cancellation become a failed folder instead of
                    // aborting the whole run.
                    snapshot = await provider.ListChildrenAsync(folder, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    snapshot = null;
                }
            }

            if (snapshot is not null)
            {
                // The sharing-fix flag is taken even from an incomplete snapshot.
                sharingFixNeeded |= snapshot.RequiresSharingFix;
            }

            // A folder counted here contributes no items, so its images can be neither added nor
            // marked as still present.
            if (provider is null || snapshot is null || !snapshot.IsComplete)
            {
                failedFolders++;
                continue;
            }

            foreach (var item in snapshot.Items)
            {
                // A sibling license file (fixed extension) is not a downloadable image.
                // It is handed to the license sink and never promoted or
                // counted against the image-download outcome below.
                if (LicenseFileHandler.IsLicenseFileName(item.Name))
                {
                    licenseCandidates.Add(new ListedItem(folder, provider, item));
                    continue;
                }
                if (!IsRecognizedImage(item))
                {
                    // Not an image we sync and not the license file: report once
                    // per item identity, never download it, never FailedItems.
                    var reportKey = UnrecognizedReportKey(folder, item);
                    // Add returns false for a key already reported in this run or an earlier one,
                    // so such items are skipped silently.
                    if (_reportedUnrecognized.Add(reportKey))
                    {
                        newlySkippedUnrecognized.Add(item);
                    }
                    continue;
                }
                listed.Add(new ListedItem(folder, provider, item));
                stillPresentKeys.Add(new AssetKey(folder.Provider, item.ProviderId));
            }
        }

        // Process license candidates independently of image-item outcomes.
        if (_licenseFileSink is not null)
        {
            foreach (var candidate in licenseCandidates)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // The sink receives a download delegate, so license bytes are fetched only if
                    // the sink invokes it.
                    await _licenseFileSink.HandleCandidateAsync(
                        candidate.Item,
                        async (token) =>
                        {
                            return await DownloadLicenseBytesAsync(candidate.Folder, candidate.Provider, candidate.Item, token).ConfigureAwait(false);
                        },
                        ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    // License errors do not affect the image sync.
                }
            }
        }

        // Deterministic order regardless of provider listing order.
        listed.Sort((a, b) =>
        {
            // Natural name order comes first, then provider kind, then ordinal provider id, so
            // equal names from different providers still sort the same way on every run.
            var c = NaturalFileNameComparer.Instance.Compare(a.Item.Name, b.Item.Name);
            if (c != 0)
            {
                return c;
            }
            var s = ((int)a.Folder.Provider).CompareTo((int)b.Folder.Provider);
            return s != 0 ? s : string.CompareOrdinal(a.Item.ProviderId, b.Item.ProviderId);
        });

        // The budget counts everything currently published plus the bytes staged so far this run;
        // reused assets are already inside publishedBytes.
        var publishedBytes = publishedAssets.Sum(a => a.SizeBytes);
        var stagedBytes = 0L;
        var entries = new List<PlaylistEntry>();
        var newOrChanged = new List<MediaAsset>();
        var promotions = new List<Promotion>();
        var added = 0;
        var replaced = 0;
        var failedItems = 0;
        string? budgetMessage = null;

        foreach (var (folder, provider, item) in listed)
        {
            ct.ThrowIfCancellationRequested();
            var key = new AssetKey(folder.Provider, item.ProviderId);
            publishedByKey.TryGetValue(key, out var published);

            // An item counts as unchanged only when its revision marker matches the published
            // asset's marker exactly, by ordinal comparison, and its promoted file is still in the
            // cache; then it is reused without downloading.
            var unchanged = published is not null
                && string.Equals(
                    published.RevisionMarker,
                    item.RevisionMarker,
                    StringComparison.Ordinal)
                && _staging.IsPromoted(published.LocalFileName);
            if (unchanged)
            {
                entries.Add(ToEntry(published!, entries.Count));
                continue;
            }

            // Negative reported sizes count as zero. For example, with 100 published, 30 staged
            // and 20 predicted against a budget of 140, the sum of 150 exceeds it and downloads
            // stop.
            var predicted = Math.Max(item.SizeBytes, 0L);
            if (publishedBytes + stagedBytes + predicted > SignageLimits.CacheBudgetBytes)
            {
                budgetMessage =
                    $"Local cache budget of 2147483648 bytes would be exceeded by '{item.Name}'. " +
                    "Downloads stopped and the existing playlist was kept. " +
                    "Remove images from the cloud folder to free space.";
                // break ends the whole loop, including later items that would have been reused
                // unchanged.
                break;
            }

            var outcome = await DownloadAndValidateAsync(folder, provider, item, ct).ConfigureAwait(false);
            if (!outcome.Ok || outcome.Staged is null)
            {
                // A failed item with no published copy simply drops out of the new playlist.
                failedItems++;
                // Keep the previously published copy when there is one.
                if (published is not null)
                {
                    entries.Add(ToEntry(published, entries.Count));
                }
                continue;
            }

            stagedBytes += outcome.Bytes;
            // A replaced item keeps its asset id, so entries and the asset record stay linked,
            // while its file name changes with the revision marker.
            var assetId = published?.AssetId ?? Guid.NewGuid();
            var asset = new MediaAsset(
                assetId,
                folder.Provider,
                item.ProviderId,
                item.RevisionMarker,
                BuildAssetFileName(assetId, item.RevisionMarker),
                outcome.Bytes,
                outcome.Width,
                outcome.Height,
                _clock.UtcNow);
            newOrChanged.Add(asset);
            promotions.Add(new Promotion(outcome.Staged, asset));
            // Sort order is the entry's position, so failed items without a published copy leave
            // no gaps.
            entries.Add(ToEntry(asset, entries.Count));
            if (published is null)
            {
                added++;
            }
            else
            {
                replaced++;
            }
        }

        if (budgetMessage is not null)
        {
            // This run's staged downloads are discarded; nothing is promoted, committed or
            // reconciled, and the counts are reported as zero.
            foreach (var promotion in promotions)
            {
                await _staging.DiscardAsync(promotion.Staged, ct).ConfigureAwait(false);
            }
            // These items are already in _reportedUnrecognized, so this message is their only
            // report.
            foreach (var item in newlySkippedUnrecognized)
            {
                budgetMessage += " " + UnrecognizedMessage(item);
            }
            return await FinishAsync(
                new SyncRunResult(
                    runId, startedUtc, _clock.UtcNow, SyncRunOutcome.PartialFailure,
                    0, 0, 0, budgetMessage, sharingFixNeeded),
                ct).ConfigureAwait(false);
        }

        // Preserve entries for assets a failed folder might contain.
        if (failedFolders > 0)
        {
            // Current entries not already included are appended after the new ones with renumbered
            // sort order, so images from unlisted folders stay in the playlist.
            var included = entries.Select(e => e.AssetId).ToHashSet();
            foreach (var entry in currentEntries)
            {
                if (included.Add(entry.AssetId))
                {
                    entries.Add(new PlaylistEntry(entry.AssetId, entries.Count, entry.SourceProvider, entry.SourceProviderId));
                }
            }
        }

        // Commits only when some asset was downloaded or the asset id sequence differs from the
        // current revision; otherwise nothing is promoted.
        if (newOrChanged.Count > 0 || !SameEntries(currentEntries, entries))
        {
            foreach (var promotion in promotions)
            {
                // Promotion comes before the commit, so the revision's new files are in place by
                // the time it is stored.
                await _staging.PromoteAsync(promotion.Staged, promotion.Asset.LocalFileName, ct).ConfigureAwait(false);
            }
            await _store.CommitRevisionAsync(newOrChanged, entries, runId, ct).ConfigureAwait(false);
        }

        // Removals only come from complete listings.
        var removed = 0;
        if (failedFolders == 0)
        {
            // Counts published assets whose key was not listed; the store gets the full present
            // set and decides what to remove.
            removed = publishedAssets.Count(a => !stillPresentKeys.Contains(new AssetKey(a.Source, a.ProviderId)));
            var present = stillPresentKeys.Select(k => new AssetIdentity(k.Source, k.ProviderId)).ToList();
            await _store.ReconcileRemovalsAsync(present, ct).ConfigureAwait(false);
        }

        // A failed folder makes the outcome AuthoritativeListingFailed even when every downloaded item succeeded; item
        // failures alone give PartialFailure.
        var outcomeKind = failedFolders > 0
            ? SyncRunOutcome.AuthoritativeListingFailed
            : failedItems > 0 ? SyncRunOutcome.PartialFailure : SyncRunOutcome.Success;

        var messages = new List<string>();
        if (failedFolders > 0)
        {
            // This message is only added when failed folders blocked removals, matching the guard
            // above.
            messages.Add($"{failedFolders} folder(s) did not return a complete listing, so no images were removed this run.");
        }
        if (failedItems > 0)
        {
            messages.Add($"{failedItems} image(s) could not be downloaded or were not valid images; the previously published copy was kept.");
        }
        foreach (var item in newlySkippedUnrecognized)
        {
            messages.Add(UnrecognizedMessage(item));
        }

        // Notes are joined with spaces, or null when there are none.
        return await FinishAsync(
            new SyncRunResult(
                runId, startedUtc, _clock.UtcNow, outcomeKind,
                added, replaced, removed,
                messages.Count == 0 ? null : string.Join(" ", messages),
                sharingFixNeeded),
            ct).ConfigureAwait(false);
    }

    private async Task<SyncRunResult> FinishAsync(SyncRunResult result, CancellationToken ct)
    {
        await _store.RecordSyncRunAsync(result, ct).ConfigureAwait(false);
        return result;
    }

    private async Task<DownloadOutcome> DownloadAndValidateAsync(
        CloudFolderRef folder,
        ICloudFolderProvider provider,
        RemoteMediaItem item,
        CancellationToken ct)
    {
        // Reported size rejected before spending bandwidth.
        if (item.SizeBytes > MaxSourceFileBytes)
        {
            // No staging slot is allocated for an oversized item, so nothing needs discarding
            // here.
            return new DownloadOutcome(false, null, 0, null, null, "reported size exceeds the per-file limit");
        }

        // One staged file per provider kind, id and revision marker; from here on, every failure
        // path discards it.
        var staged = await _staging.AllocateAsync(folder.Provider, item.ProviderId, item.RevisionMarker, ct)
            .ConfigureAwait(false);
        try
        {
            await provider.DownloadToStagingAsync(folder, item, staged.TempPath, ct).ConfigureAwait(false);
            await _staging.CompleteAsync(staged, ct).ConfigureAwait(false);

            // The actual staged size is checked again, since the reported size can differ from the
            // bytes downloaded.
            var actualBytes = await _staging.GetStagedSizeAsync(staged, ct).ConfigureAwait(false);
            if (actualBytes > MaxSourceFileBytes)
            {
                await _staging.DiscardAsync(staged, ct).ConfigureAwait(false);
                return new DownloadOutcome(false, null, 0, null, null, "downloaded size exceeds the per-file limit");
            }

            // Validation reads StagedPath only after CompleteAsync has run.
            var validation = await _validator.ValidateAsync(staged.StagedPath, ct).ConfigureAwait(false);
            if (!validation.Ok)
            {
                await _staging.DiscardAsync(staged, ct).ConfigureAwait(false);
                return new DownloadOutcome(false, null, 0, null, null, validation.Reason ?? "not a valid image");
            }

            // Applied only when both dimensions are reported; the long cast avoids int overflow,
            // for example 50000 x 50000 = 2,500,000,000 exceeds int.MaxValue.
            if (validation.Width is { } w && validation.Height is { } h &&
                (long)w * h > MaxDecodedPixels)
            {
                await _staging.DiscardAsync(staged, ct).ConfigureAwait(false);
                return new DownloadOutcome(false, null, 0, null, null, "decoded pixel count exceeds the limit");
            }

            // On success the staged file stays alive for RunCoreAsync to promote or discard.
            return new DownloadOutcome(true, staged, actualBytes, validation.Width, validation.Height, null);
        }
        catch (OperationCanceledException)
        {
            // Cleanup uses CancellationToken.None so it still runs after the caller's token has
            // been cancelled.
            await _staging.DiscardAsync(staged, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            await _staging.DiscardAsync(staged, CancellationToken.None).ConfigureAwait(false);
            // The reason carries only the exception type name.
            return new DownloadOutcome(false, null, 0, null, null, ex.GetType().Name);
        }
    }

    /// <summary>
    /// Downloads a license file to staging, reads its bytes, and discards the
    /// staged file. The license content is never promoted to the publish root.
    /// </summary>
    private async Task<byte[]> DownloadLicenseBytesAsync(
        CloudFolderRef folder,
        ICloudFolderProvider provider,
        RemoteMediaItem item,
        CancellationToken ct)
    {
        // Same staging path as images, but without the size limit or validation checks.
        var staged = await _staging.AllocateAsync(folder.Provider, item.ProviderId, item.RevisionMarker, ct).ConfigureAwait(false);
        try
        {
            await provider.DownloadToStagingAsync(folder, item, staged.TempPath, ct).ConfigureAwait(false);
            await _staging.CompleteAsync(staged, ct).ConfigureAwait(false);
            return await System.IO.File.ReadAllBytesAsync(staged.StagedPath, ct).ConfigureAwait(false);
        }
        finally
        {
            // Discarded whether reading succeeded or threw.
            await _staging.DiscardAsync(staged, CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// An image item is only downloaded when its name has a recognized image
    /// extension or, when the remote reports one, a recognized image MIME type.
    /// Non-matching files are skipped and reported once, never treated as a
    /// failed download.
    /// </summary>
    private static bool IsRecognizedImage(RemoteMediaItem item)
    {
        // GetExtension includes the dot, matching the list entries; a name without an extension
        // yields an empty string, which matches nothing.
        var extension = Path.GetExtension(item.Name).ToLowerInvariant();
        if (RecognizedImageExtensions.Contains(extension))
        {
            return true;
        }
        // A missing or empty MIME type means the item is unrecognized.
        return !string.IsNullOrEmpty(item.MimeType) && RecognizedImageMimeTypes.Contains(item.MimeType);
    }

    /// <summary>
    /// The key includes the revision marker, so a changed unrecognized file is reported again.
    /// </summary>
    private static string UnrecognizedReportKey(CloudFolderRef folder, RemoteMediaItem item)
        => $"{(int)folder.Provider}|{folder.StableFolderId}|{item.ProviderId}|{item.RevisionMarker}";

    /// <summary>The note for a newly seen file that is neither a picture nor the licence file.</summary>
    private static string UnrecognizedMessage(RemoteMediaItem item)
        => $"'{item.Name}' in the shared folder was not a recognized image or a license file and was not synced.";

    private static PlaylistEntry ToEntry(MediaAsset asset, int sortOrder)
        => new(asset.AssetId, sortOrder, asset.Source, asset.ProviderId);

    /// <summary>
    /// Compares asset ids position by position only; sort order and source fields are ignored.
    /// </summary>
    private static bool SameEntries(IReadOnlyList<PlaylistEntry> a, IReadOnlyList<PlaylistEntry> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }
        for (var i = 0; i < a.Count; i++)
        {
            if (a[i].AssetId != b[i].AssetId)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Stable asset identity plus a sanitized revision marker only — never the original name.
    /// </summary>
    private static string BuildAssetFileName(Guid assetId, string revisionMarker)
    {
        // Every character that is not an ASCII letter or digit becomes an underscore, capped at 32
        // characters. For example, marker "v1.2/abc" gives "v1_2_abc" and a name of 32 hex digits
        // followed by "-v1_2_abc.img".
        var markerSlug = new string(revisionMarker.Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_').ToArray());
        if (markerSlug.Length > 32)
        {
            markerSlug = markerSlug[..32];
        }
        return $"{assetId:N}-{markerSlug}.img";
    }

    private static string NewRunId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Value equality on provider kind and id lets it serve as a dictionary and set key.
    /// </summary>
    private readonly record struct AssetKey(CloudProviderKind Source, string ProviderId);
    private readonly record struct ListedItem(CloudFolderRef Folder, ICloudFolderProvider Provider, RemoteMediaItem Item);
    private readonly record struct Promotion(StagedFile Staged, MediaAsset Asset);
    private sealed record DownloadOutcome(
        bool Ok, StagedFile? Staged, long Bytes, int? Width, int? Height, string? Reason);
}
