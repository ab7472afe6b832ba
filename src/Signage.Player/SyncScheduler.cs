using Signage.Core.Constants;
using Signage.Core.Models;
using Signage.Core.Sync;

namespace Signage.Player;

/// <summary>
/// Ticks <see cref="SyncEngine"/> on a timer: the first run waits a determinate per-device SHA-256 jitter so a
/// fleet booted together desynchronizes, then runs repeat every poll interval. After
/// <see cref="SharingFixThreshold"/> consecutive skipped runs that report a folder needing re-sharing,
/// <see cref="SharingFixNeeded"/> turns true.
/// </summary>
public sealed class SyncScheduler : IAsyncDisposable
{
    public const int MaxHistory = 20;
    public const int SharingFixThreshold = 3;

    private readonly List<SyncRunResult> _history = [];
    private readonly Lock _historyGate = new();
    private readonly SyncEngine _engine;
    private readonly Func<CancellationToken, Task<SignageSourceConfig>> _configProvider;
    private readonly TimeSpan _interval;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<string?>? _failureMessageProvider;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private int _consecutiveSharingFixSignals;

    /// <param name="configProvider">Loads the current config; return an empty-<see cref="SignageSourceConfig.Folders"/> config when none is persisted.</param>
    public SyncScheduler(
        SyncEngine engine,
        Func<CancellationToken, Task<SignageSourceConfig>> configProvider,
        string deviceThumbprint,
        TimeSpan? interval = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<string?>? failureMessageProvider = null)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(configProvider);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceThumbprint);
        _engine = engine;
        _configProvider = configProvider;
        _interval = interval ?? SignageLimits.CloudPollInterval;
        _delay = delay ?? ((wait, token) => Task.Delay(wait, token));
        _failureMessageProvider = failureMessageProvider;
        InitialJitter = ComputeInitialJitter(deviceThumbprint);
    }

    /// <summary>Fired after every completed run, on the thread that ran it.</summary>
    public event EventHandler<SyncCompletedEventArgs>? SyncCompleted;

    public TimeSpan InitialJitter { get; }

    public SyncRunResult? LastResult { get; private set; }

    /// <summary>Source-health message for the status surface: the last failure, or what the failure-message provider reports after a run.</summary>
    public string? LastFailureMessage { get; private set; }

    public bool IsRunning => _loop is not null;

    /// <summary>True once <see cref="SharingFixThreshold"/> consecutive runs have reported a folder needing re-sharing.</summary>
    public bool SharingFixNeeded => _consecutiveSharingFixSignals >= SharingFixThreshold;

    /// <summary>Determinate offset, bounded by the configured maximum, so a fleet booted at once desynchronizes. SHA-256 (never .NET's seeded <c>HashCode</c>), big-endian UInt32 mod bound.</summary>
    public static TimeSpan ComputeInitialJitter(string deviceThumbprint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceThumbprint);
        // The fixed prefix is part of the hash input. Changing it moves every device to a new
        // jitter.
        var digest = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("adaptive-solo/sync-jitter/v1:" + deviceThumbprint));
        var value = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(digest);
        var bound = (uint)SignageLimits.CloudPollInitialJitterMax.TotalMilliseconds;
        // A bound of zero turns jitter off instead of dividing by zero. The +1 makes the bound
        // itself reachable: a 60000 ms bound gives 0 to 60000 ms.
        return TimeSpan.FromMilliseconds(bound == 0 ? 0 : value % (bound + 1));
    }

    public IReadOnlyList<SyncRunResult> RecentResults()
    {
        using (_historyGate.EnterScope())
        {
            return [.. _history];
        }
    }

    public Task StartAsync(CancellationToken ct)
    {
        // A second start while the loop is running is ignored. The loop and token source are reset
        // only in StopAsync.
        if (_loop is not null)
        {
            return Task.CompletedTask;
        }

        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The loop is started with CancellationToken.None so Task.Run always launches it.
        // Cancellation reaches it only through the linked token.
        _loop = Task.Run(() => LoopAsync(_cts.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        if (_cts is null || _loop is null)
        {
            return;
        }

        await _cts.CancelAsync().ConfigureAwait(false);
        try
        {
            // If the caller's token fires first, waiting stops but the loop has already been
            // cancelled and finishes on its own.
            await _loop.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Stop was bounded by the caller's token; the loop is cancelled and will wind down on its own.
        }
        finally
        {
            // The fields are always cleared, so a later StartAsync can begin a fresh loop.
            _cts.Dispose();
            _cts = null;
            _loop = null;
        }
    }

    /// <summary>Runs one cycle immediately.</summary>
    public async Task<SyncRunResult?> RunOnceNowAsync(CancellationToken ct)
    {
        SignageSourceConfig config;
        try
        {
            config = await _configProvider(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure to load config breaks the chain of consecutive sharing signals, so
            // SharingFixNeeded goes false again.
            _consecutiveSharingFixSignals = 0;
            LastFailureMessage = ex.Message;
            return null;
        }

        if (config.Folders.Count == 0)
        {
            _consecutiveSharingFixSignals = 0;
            LastFailureMessage = "No folder configured.";
            return null;
        }

        SyncRunResult run;
        try
        {
            run = await _engine.RunOnceAsync(config, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _consecutiveSharingFixSignals = 0;
            LastFailureMessage = ex.Message;
            return null;
        }

        LastResult = run;
        // Only runs whose listing failed and that flag a folder count toward the threshold. Any other outcome
        // resets the streak to zero.
        if (run.Outcome == SyncRunOutcome.AuthoritativeListingFailed && run.AnyFolderRequiresSharingFix)
        {
            // A manual run and the loop's run can finish together, so the increment is atomic.
            Interlocked.Increment(ref _consecutiveSharingFixSignals);
        }
        else
        {
            _consecutiveSharingFixSignals = 0;
        }

        // After a successful run this replaces any earlier failure message. With no provider it
        // becomes null.
        LastFailureMessage = _failureMessageProvider?.Invoke();

        using (_historyGate.EnterScope())
        {
            _history.Add(run);
            // Only the newest MaxHistory results are kept, with the oldest removed first.
            // RecentResults returns a copy taken under the same lock.
            if (_history.Count > MaxHistory)
            {
                _history.RemoveRange(0, _history.Count - MaxHistory);
            }
        }

        // The handler runs on the loop's thread, or on the caller's thread for RunOnceNowAsync,
        // after history has been updated.
        SyncCompleted?.Invoke(this, new SyncCompletedEventArgs(run, LastFailureMessage));
        return run;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        _cts?.Dispose();
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        try
        {
            // The jitter delay happens once, before the first run. Every later run waits the full
            // interval.
            if (InitialJitter > TimeSpan.Zero)
            {
                await _delay(InitialJitter, ct).ConfigureAwait(false);
            }

            while (!ct.IsCancellationRequested)
            {
                await RunOnceNowAsync(ct).ConfigureAwait(false);
                // The interval is counted from the end of a run, so a slow run pushes all later
                // runs back.
                await _delay(_interval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Graceful shutdown.
        }
    }
}
