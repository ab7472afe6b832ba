using Signage.Core.Models;

namespace Signage.Weather;

/// <summary>
/// One fetch's outcome for the UI: the snapshot as far as it was obtained, plus the
/// instant (UTC) before which the source's published data cannot change. Null when the
/// source can name no instant.
/// </summary>
public sealed record WeatherFetch(WeatherSnapshot Snapshot, DateTimeOffset? NotBeforeUtc);
