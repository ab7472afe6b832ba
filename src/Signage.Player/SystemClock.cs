using Signage.Core.Contracts;

namespace Signage.Player;

/// <summary>Reference <see cref="IClock" /> using UTC and a monotonic tick source.</summary>
public sealed class SystemClock : IClock
{
    private readonly long _startTimestamp = Environment.TickCount64;

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    /// <summary>Elapsed since this instance was constructed (monotonic).</summary>
    public TimeSpan MonotonicElapsed =>
        TimeSpan.FromMilliseconds(Environment.TickCount64 - _startTimestamp);
}
