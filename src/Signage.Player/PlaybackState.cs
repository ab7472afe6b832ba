using Signage.Core.Licensing;
using Signage.Core.Models;
using Signage.Weather;
using System;
using System.Collections.Generic;

namespace Signage.Player;

// One assembled revision's playback context: the snapshot plus the inputs the weather overlay needs.
// The weather inputs are cached with the revision so the overlay can tear itself down offline. A
// weather on/off flip needs no refetch, and weather-off hides the overlay without a weather fetch.
// So both travel with the snapshot instead of being re-read from the DB at flip time.
// SharingMisconfigured travels for the same reason as Seeds. Immutable: assembly runs on a background
// task while the Player constructs a revision.
public sealed record PlaybackState(
    PlaylistRevision? Revision,           // null only before the first sync ever assembles one
    IReadOnlyDictionary<Guid, string> AssetPaths,
    bool WeatherEnabled,
    WeatherSnapshot? Weather,
    WeatherCacheState WeatherState,
    bool IsLicensed,
    bool TrialExpired,
    TimeSpan TrialRemaining,
    IReadOnlyList<SeedImage> Seeds,       // cached at assembly
    DateTimeOffset? UpdatesUntilUtc = null, // display-only: the renew-by date, not an expiry
    MaintenanceState? Maintenance = null,   // a snapshot with no signal degrades to Unlicensed (fail-toward-restriction)
    bool SharingMisconfigured = false)      // cached for offline (same pattern as Seeds)
{
    /// <summary>
    /// Code that reads this instead of Maintenance gets the same restricted answer whether the
    /// signal was never set or was set to Unlicensed.
    /// </summary>
    public MaintenanceState MaintenanceOrUnlicensed => Maintenance ?? MaintenanceState.Unlicensed;
    /// <summary>
    /// The state before any sync has assembled a revision: no assets, no seeds, weather off,
    /// unlicensed and with zero trial time. One instance is shared, which the record's immutability
    /// allows.
    /// </summary>
    public static PlaybackState Empty { get; } = new(
        null, new Dictionary<Guid, string>(), false, null, new WeatherCacheState(false, null, false, true, true),
        false, false, TimeSpan.Zero, Array.Empty<SeedImage>(), null, MaintenanceState.Unlicensed, false);
}
