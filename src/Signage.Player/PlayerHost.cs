/*
 * Runs a signage player without a UI: StartAsync applies recovery, loads settings, resolves the
 * weather place, enrolls the device, evaluates the trial, starts sync, and then starts a weather
 * loop and a beacon loop. AdvanceAsync calls BuildStateAsync to rebuild a PlaybackState from the
 * playlist store, the trial result, the sync flag and the weather fields, then hands it to the
 * SlideScheduler. The weather loop writes those weather fields on a pool thread, and
 * BuildStateAsync and the diagnostics read them. Until StartAsync finishes, Settings holds
 * defaults and the scheduler has only the seed images. StopAsync and DisposeAsync end the loops
 * and sync.
 */
namespace Signage.Player;

using Signage.Core.Contracts;
using Signage.Core.Licensing;
using Signage.Core.Models;
using Signage.Core.Sync;
using Signage.Weather;

/// <summary>
/// The headless player state: enrollment, sync scheduling, playlist scheduling, and weather refresh.
/// </summary>
public sealed class PlayerHost : IAsyncDisposable
{
    private readonly AppServices _services;
    /// <summary>
    /// The weather loop and the SyncScheduler both wait through this delegate. The beacon loop
    /// calls Task.Delay directly, so a substituted delay does not shorten its 24-hour wait.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// This is how often the loop checks the cache, not how often it fetches. A fetch happens only
    /// when WeatherCacheState reports that a refresh is needed.
    /// </summary>
    private readonly TimeSpan _weatherPollInterval;
    private readonly IReadOnlyList<SeedImage> _seeds;

    private CancellationTokenSource? _weatherCts;
    private Task? _weatherLoop;
    private CancellationTokenSource? _beaconCts;
    private Task? _beaconLoop;

    /// <summary>
    /// The weather loop writes these four fields and BuildStateAsync and BuildDiagnosticsAsync read
    /// them. A change of weather settings clears the first three together.
    /// </summary>
    private WeatherSnapshot? _weather;
    private DateTimeOffset? _weatherFetchedUtc;
    private DateTimeOffset? _weatherNotBeforeUtc;
    private ResolvedLocation? _weatherLocation;

    public PlayerHost(
        AppServices services,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        TimeSpan? weatherPollInterval = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        _services = services;
        _delay = delay ?? ((wait, ct) => Task.Delay(wait, ct));
        _weatherPollInterval = weatherPollInterval ?? TimeSpan.FromMinutes(1);
        Settings = PlayerSettings.Default;
        _seeds = SeedSlideshow.Load(services.Paths.SeedRoot);
        // Until StartAsync replaces it, this scheduler plays from an empty state that carries only
        // the seed images.
        Scheduler = new SlideScheduler(PlaybackState.Empty with { Seeds = _seeds });
    }

    public PlayerSettings Settings { get; private set; }

    public SlideScheduler Scheduler { get; private set; }

    public SyncScheduler? Sync { get; private set; }

    public TrialStatus? Trial { get; private set; }

    public string? WeatherLocationName => _weatherLocation?.DisplayName;

    public event EventHandler<PlaybackStateChangedEventArgs>? StateChanged;

    /// <summary>Enrolls or restores the device, loads settings, evaluates trial, and starts background loops.</summary>
    public async Task<PlayerStartResult> StartAsync(CancellationToken ct)
    {
        // Both recovery steps run before settings or any store is read.
        await _services.Maintenance.ApplyRecoveryFileIfPresentAsync(ct).ConfigureAwait(false);
        await _services.Staging.RecoverOrphansAsync(ct).ConfigureAwait(false);
        var settings = await _services.Settings.LoadAsync(ct).ConfigureAwait(false);
        // Settings must be set here because ResolveWeatherLocationAsync reads it. The sync lambda
        // below reads the property on each call, so settings saved later by
        // CompleteFirstSetupAsync reach later syncs.
        Settings = settings;

        _weatherLocation = await ResolveWeatherLocationAsync(ct).ConfigureAwait(false);

        // A stored enrollment is reused. EnrollAsync runs only when GetEnrollmentAsync returns
        // null.
        var device = await _services.Identity.GetEnrollmentAsync(ct).ConfigureAwait(false)
                     ?? await _services.Identity.EnrollAsync(ct).ConfigureAwait(false);

        var trial = await _services.Trial.EvaluateAsync(ct).ConfigureAwait(false);
        Trial = trial;

        var sync = new SyncScheduler(
            _services.Sync,
            token => _services.BuildSourceConfigAsync(Settings, token),
            device.DevicePublicKeyThumbprint,
            delay: _delay,
            failureMessageProvider: _services.CollectProviderFailureMessage);
        sync.SyncCompleted += OnSyncCompleted;
        Sync = sync;

        // Sync is already assigned, so SharingFixNeeded comes from the new scheduler. The weather
        // fields are still empty on a first start because the weather loop starts later.
        var initial = await BuildStateAsync(ct).ConfigureAwait(false);
        Scheduler = new SlideScheduler(initial);

        await sync.StartAsync(ct).ConfigureAwait(false);

        // Both loops are linked to the token given to StartAsync, so cancelling that token also
        // ends them.
        StartWeatherLoop(ct);
        StartBeaconLoop(ct);

        return new PlayerStartResult(Scheduler.Current, Settings, Trial);
    }

    public async Task StopAsync(CancellationToken ct)
    {
        if (Sync is not null)
        {
            // The handler is detached before stopping, so completions after this point are not
            // logged.
            Sync.SyncCompleted -= OnSyncCompleted;
            await Sync.StopAsync(ct).ConfigureAwait(false);
        }

        await StopWeatherLoopAsync(ct).ConfigureAwait(false);

        if (_beaconCts is not null)
        {
            await _beaconCts.CancelAsync().ConfigureAwait(false);
            if (_beaconLoop is not null)
            {
                // WaitAsync(ct) limits how long shutdown waits for the loop. A cancellation,
                // either from the loop or from ct, is swallowed.
                try { await _beaconLoop.WaitAsync(ct).ConfigureAwait(false); } catch (OperationCanceledException) { }
            }
            _beaconCts.Dispose();
            // Clearing the fields makes this block a no-op on later calls, such as the StopAsync
            // inside DisposeAsync.
            _beaconCts = null;
            _beaconLoop = null;
        }
    }

    /// <summary>Saves first-run settings and sets the trial clock origin (once) for a new install.</summary>
    public async Task<TrialStatus> CompleteFirstSetupAsync(PlayerSettings settings, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var current = await _services.Settings.LoadAsync(ct).ConfigureAwait(false);
        // The trial origin is kept once set. The first call stores the clock time, and every later
        // call reuses that stored value.
        var startedUtc = current.TrialStartUtc ?? _services.Clock.UtcNow;
        // The caller's settings are saved as given, except for these two fields.
        var withTrial = settings with { FirstSetupCompleted = true, TrialStartUtc = startedUtc };
        await _services.Settings.SaveAsync(withTrial, ct).ConfigureAwait(false);
        // The saved settings are read back so Settings matches what the store returns.
        Settings = await _services.Settings.LoadAsync(ct).ConfigureAwait(false);

        // While the host runs, a changed weather ZIP, unit or on/off takes effect at once: the
        // place is resolved again, the old place's forecast dropped and the loop restarted.
        if (Sync is not null && (current.WeatherEnabled, current.WeatherZip, current.WeatherUnit)
            != (Settings.WeatherEnabled, Settings.WeatherZip, Settings.WeatherUnit))
        {
            await StopWeatherLoopAsync(ct).ConfigureAwait(false);
            _weatherLocation = await ResolveWeatherLocationAsync(ct).ConfigureAwait(false);
            (_weather, _weatherFetchedUtc, _weatherNotBeforeUtc) = (null, null, null);
            // The restarted loop is not tied to the caller's token, so it outlives this call until
            // StopWeatherLoopAsync ends it.
            StartWeatherLoop(CancellationToken.None);
        }

        var license = await _services.LicenseStore.GetAsync(ct).ConfigureAwait(false);
        // A local trial is started only when no license exists or the license has no server start
        // time.
        if (license?.State.ServerStartUtc is null)
        {
            await _services.Trial.StartTrialAsync(Guid.NewGuid(), startedUtc, provisionedOnline: false, ct)
                .ConfigureAwait(false);
        }

        Trial = await _services.Trial.EvaluateAsync(ct).ConfigureAwait(false);
        return Trial;
    }

    /// <summary>Advances to the next slide, rebuilding state from the store first.</summary>
    public async Task<SlideDescriptor> AdvanceAsync(CancellationToken ct)
    {
        var scheduler = Scheduler;
        // The state is rebuilt from the store on each advance, so a newly synced playlist or a
        // trial change shows up on the next slide.
        var state = await BuildStateAsync(ct).ConfigureAwait(false);
        scheduler.Publish(state);
        var slide = Scheduler.Advance();
        StateChanged?.Invoke(this, new PlaybackStateChangedEventArgs(Scheduler.AdoptedState));
        return slide;
    }

    /// <summary>
    /// Uses the current scheduler without rebuilding state from the store.
    /// </summary>
    public SlideDescriptor NextAfter() => Scheduler.NextAfter();

    public async Task<string> BuildDiagnosticsAsync(CancellationToken ct)
    {
        var device = await _services.Identity.GetEnrollmentAsync(ct).ConfigureAwait(false);
        var trial = await _services.Trial.EvaluateAsync(ct).ConfigureAwait(false);
        // Falls back to "0.0.0" when the assembly carries no version.
        var appVersion = typeof(PlayerHost).Assembly.GetName().Version?.ToString() ?? "0.0.0";
        var runtime = Environment.Version.ToString();
        var os = Environment.OSVersion.VersionString;
        var settings = Settings;
        // Before StartAsync, Sync is null and the export gets an empty result list and no failure
        // message.
        var syncResults = Sync?.RecentResults() ?? Array.Empty<SyncRunResult>();
        var syncFailure = Sync?.LastFailureMessage;
        var weatherFetched = _weatherFetchedUtc;
        var weatherNotBefore = _weatherNotBeforeUtc;
        var weatherLocationName = WeatherLocationName;
        var grace = await _services.Beacon.GetGraceNoteAsync(ct).ConfigureAwait(false);

        return DiagnosticsExport.Build(new DiagnosticsInput(
            appVersion, runtime, os, settings, syncResults, syncFailure, trial,
            WeatherCacheState.Evaluate(weatherFetched, _services.Clock, weatherNotBefore),
            weatherLocationName, device, grace));
    }

    /// <summary>
    /// Maps each asset id to a file under "&lt;root&gt;/assets". For example, root "C:\cache" and
    /// LocalFileName "a.mp4" give "C:\cache\assets\a.mp4". Entries whose asset the store does not
    /// return get no path, and a repeated id keeps its last path. The method also updates Trial as
    /// a side effect.
    /// </summary>
    public async Task<PlaybackState> BuildStateAsync(CancellationToken ct)
    {
        var revision = await _services.PlaylistStore.GetCurrentRevisionAsync(ct).ConfigureAwait(false);
        var paths = new Dictionary<Guid, string>();
        if (revision is not null && revision.Entries.Count > 0)
        {
            var ids = revision.Entries.Select(e => e.AssetId);
            var assets = await _services.PlaylistStore.GetAssetsAsync(ids, ct).ConfigureAwait(false);
            // A blank Settings.CacheRoot falls back to the platform cache root.
            string root = string.IsNullOrWhiteSpace(Settings.CacheRoot) ? _services.Paths.CacheRoot : Settings.CacheRoot;
            var assetsDir = Path.Combine(root, "assets");
            foreach (var asset in assets)
            {
                paths[asset.AssetId] = Path.Combine(assetsDir, asset.LocalFileName);
            }
        }
        var trial = await _services.Trial.EvaluateAsync(ct).ConfigureAwait(false);
        Trial = trial;
        return new PlaybackState(
            revision,
            paths,
            Settings.WeatherEnabled,
            _weather,
            WeatherCacheState.Evaluate(_weatherFetchedUtc, _services.Clock, _weatherNotBeforeUtc),
            trial.IsLicensed,
            trial.IsExpired,
            trial.Remaining,
            _seeds,
            trial.UpdatesUntilUtc,
            trial.MaintenanceOrUnlicensed,
            Sync?.SharingFixNeeded ?? false);
    }

    /// <summary>
    /// Stops everything first, then disposes the sync scheduler. The Sync property stays assigned
    /// afterwards.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        if (Sync is not null)
        {
            await Sync.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Only logs the outcome and item counts. Playback state is not rebuilt here.
    /// </summary>
    private void OnSyncCompleted(object? sender, SyncCompletedEventArgs e) =>
        _services.Log.Write("sync", $"{e.Result.Outcome} added={e.Result.ItemsAdded} removed={e.Result.ItemsRemoved}");

    private void StartWeatherLoop(CancellationToken ct)
    {
        // Without a weather provider or a resolved place, no loop starts and the weather fields
        // stay as they are.
        if (_services.Weather is null || _weatherLocation is null)
        {
            return;
        }
        _weatherCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Task.Run gets CancellationToken.None so the loop always starts, and the loop itself
        // watches the linked token.
        _weatherLoop = Task.Run(() => WeatherLoopAsync(_weatherCts.Token), CancellationToken.None);
    }

    private async Task<ResolvedLocation?> ResolveWeatherLocationAsync(CancellationToken ct)
    {
        // If any of these conditions fails, the location is null and StartWeatherLoop never
        // starts the loop.
        if (Settings.WeatherEnabled && Settings.WeatherZip is not null && _services.Locations is { } locations)
        {
            return await locations.ResolveAsync(Settings.WeatherZip, ct).ConfigureAwait(false);
        }
        return null;
    }

    /// <summary>
    /// This follows the same pattern as the beacon shutdown in StopAsync: cancel, wait with a
    /// bound, swallow cancellation, dispose, and clear the fields.
    /// </summary>
    private async Task StopWeatherLoopAsync(CancellationToken ct)
    {
        if (_weatherCts is not null)
        {
            await _weatherCts.CancelAsync().ConfigureAwait(false);
            if (_weatherLoop is not null)
            {
                try { await _weatherLoop.WaitAsync(ct).ConfigureAwait(false); } catch (OperationCanceledException) { }
            }
            _weatherCts.Dispose();
            _weatherCts = null;
            _weatherLoop = null;
        }
    }

    private void StartBeaconLoop(CancellationToken ct)
    {
        _beaconCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _beaconLoop = Task.Run(() => BeaconLoopAsync(_beaconCts.Token), CancellationToken.None);
    }

    /// <summary>
    /// The first check runs at once, and later checks run every 24 hours. A failed check is logged
    /// and retried on the next cycle, and cancellation during the wait ends the loop quietly.
    /// </summary>
    private async Task BeaconLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try { await _services.Beacon.CheckAsync(ct).ConfigureAwait(false); }
                catch (Exception ex) when (!ct.IsCancellationRequested) { _services.Log.Write("beacon", ex.Message); }
                await Task.Delay(TimeSpan.FromHours(24), ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private async Task WeatherLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var cacheState = WeatherCacheState.Evaluate(
                    _weatherFetchedUtc, _services.Clock, _weatherNotBeforeUtc);
                // Only an NwsWeatherProvider is ever asked for a forecast. Any other provider type
                // leaves the weather empty.
                if (cacheState.NeedsRefresh && _services.Weather is NwsWeatherProvider provider && _weatherLocation is { } location)
                {
                    try
                    {
                        var fetch = await provider.GetForecastWithCacheHintAsync(location, Settings.WeatherUnit, ct)
                            .ConfigureAwait(false);
                        // A null result keeps the previous snapshot and timestamps. NotBeforeUtc
                        // carries the provider's cache hint, which delays the next refresh.
                        if (fetch is not null)
                        {
                            _weather = fetch.Snapshot;
                            _weatherFetchedUtc = fetch.Snapshot.FetchedUtc;
                            _weatherNotBeforeUtc = fetch.NotBeforeUtc;
                        }
                    }
                    catch (Exception ex) when (!ct.IsCancellationRequested)
                    {
                        // A failed or timed-out fetch is logged and retried after the next poll
                        // interval; only the loop's own token ends the loop.
                        _services.Log.Write("weather", ex.Message);
                    }
                }
                // The wait follows every pass, including one that fetched. The first cache check
                // happens as soon as the loop starts.
                await _delay(_weatherPollInterval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
