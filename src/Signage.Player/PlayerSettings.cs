/*
 * Holds the player's configuration as one immutable record, with a fallback for the "Buy
 * Maintenance" link and a shared default instance. Validate checks folder URLs, timing ranges and
 * the weather ZIP, and IsValid and IsUsZip build on it.
 */
using Signage.Core.Constants;
using Signage.Core.Models;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Signage.Player;

public sealed record PlayerSettings(
    IReadOnlyList<string> FolderUrls,
    TimeSpan SlideDuration,
    ImageScaling Scaling,
    SlideTransition Transition,
    TimeSpan TransitionDuration,
    SlideOrdering Ordering,
    string? SelectedMonitorId,
    bool WeatherEnabled,
    string? WeatherZip,
    TemperatureUnit WeatherUnit,
    PinHashRecord? Pin,
    bool StartAtLogon,
    string? CacheRoot,
    bool FirstSetupCompleted,
    DateTimeOffset? TrialStartUtc,
    string? MaintenanceBuyUrl = null)
{
    /// <summary>
    /// Only Validate enforces this limit; constructing a record with more URLs still succeeds.
    /// </summary>
    public const int MaxFolderUrls = 2;

    /// <summary>
    /// Fallback "Buy Maintenance" target when no other link has been stored.
    /// </summary>
    public const string DefaultMaintenanceBuyUrl = "https://www.maintenance-shop.example";

    /// <summary>
    /// The stored "Buy Maintenance" link, or <see cref="DefaultMaintenanceBuyUrl"/>
    /// when none is set.
    /// </summary>
    public string MaintenanceBuyUrlOrDefault =>
        !string.IsNullOrWhiteSpace(MaintenanceBuyUrl) ? MaintenanceBuyUrl! : DefaultMaintenanceBuyUrl;

    /// <summary>
    /// Starts with no folders, weather off and no PIN, so the first-setup and trial fields are left
    /// unset.
    /// </summary>
    public static PlayerSettings Default { get; } = new(
        FolderUrls: Array.Empty<string>(),
        SlideDuration: SignageLimits.DefaultSlideDuration,
        Scaling: ImageScaling.Fit,
        Transition: SlideTransition.Fade,
        TransitionDuration: SignageLimits.DefaultTransition,
        Ordering: SlideOrdering.Natural,
        SelectedMonitorId: null,
        WeatherEnabled: false,
        WeatherZip: null,
        WeatherUnit: TemperatureUnit.Fahrenheit,
        Pin: null,
        StartAtLogon: false,
        CacheRoot: null,
        FirstSetupCompleted: false,
        TrialStartUtc: null,
        MaintenanceBuyUrl: null);

    /// <summary>
    /// Gathers every failed rule instead of stopping at the first, so an empty list means the
    /// settings are valid.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var issues = new List<string>();
        if (FolderUrls.Count > MaxFolderUrls)
        {
            issues.Add($"At most {MaxFolderUrls} folder URLs are supported (one per provider).");
        }

        if (FolderUrls.Any(string.IsNullOrWhiteSpace))
        {
            issues.Add("A folder URL cannot be blank.");
        }

        // Comparison ignores case, so "A" and "a" count as duplicates; two blank entries would
        // also trip this rule.
        if (FolderUrls.Distinct(StringComparer.OrdinalIgnoreCase).Count() != FolderUrls.Count)
        {
            issues.Add("Folder URLs must be distinct.");
        }

        if (SlideDuration < SignageLimits.MinSlideDuration || SlideDuration > SignageLimits.MaxSlideDuration)
        {
            issues.Add($"Seconds per image must be between {SignageLimits.MinSlideDuration.TotalSeconds:0} and {SignageLimits.MaxSlideDuration.TotalSeconds:0} seconds.");
        }

        // Both ends are inclusive: exactly 0 or exactly 5 seconds passes.
        if (TransitionDuration < TimeSpan.Zero || TransitionDuration > TimeSpan.FromSeconds(5))
        {
            issues.Add("Transition duration must be between 0 and 5 seconds.");
        }

        // The ZIP is only checked while weather is enabled, so a stale or invalid ZIP is allowed
        // when weather is off.
        if (WeatherEnabled && !IsUsZip(WeatherZip))
        {
            issues.Add("Weather needs a five-digit US ZIP code.");
        }

        return issues;
    }

    /// <summary>
    /// Runs the full Validate on every read.
    /// </summary>
    public bool IsValid => Validate().Count == 0;

    /// <summary>
    /// Null fails the length pattern; "02134" passes, while "2134" and "0213a" fail, and non-ASCII
    /// digits are rejected.
    /// </summary>
    public static bool IsUsZip(string? value) => value is { Length: 5 } && value.All(char.IsAsciiDigit);
}
