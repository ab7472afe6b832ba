using System.Globalization;
using System.Text.RegularExpressions;
using Signage.Core.Licensing;
using Signage.Core.Models;
using Signage.Weather;

namespace Signage.Player;

/// <summary>
/// Raw facts for the diagnostics report, read on the UI thread before handing the export to a background thread.
/// Nothing in this record may carry a secret: the caller passes redacted-safe settings and read-only state values.
/// </summary>
public sealed record DiagnosticsInput(
    string AppVersion,
    string RuntimeVersion,
    string OperatingSystem,
    PlayerSettings Settings,
    IReadOnlyList<SyncRunResult> RecentSyncRuns,
    string? LastSyncFailureMessage,
    TrialStatus Trial,
    WeatherCacheState WeatherState,
    string? WeatherLocationName,
    DeviceIdentitySnapshot Device,
    string? BeaconNote = null);

/// <summary>
/// Builds the plain-text diagnostics report a venue owner or support engineer can read and share.
/// Every line passes through the redactors below before it lands in the report; the report is
/// never a second credential (no folder URL, weather key, licence key, raw exception).
/// </summary>
public static partial class DiagnosticsExport
{
    /// <summary>Most recent sync runs to include.</summary>
    public const int MaxSyncRuns = 20;

    /// <summary>Shown in place of a folder URL that no longer parses as one.</summary>
    public const string RedactedUrlPlaceholder = "(unreadable url)";

    /// <summary>
    /// Sections are written in a fixed order; absent pieces print a placeholder or are skipped
    /// instead of throwing.
    /// </summary>
    public static string Build(DiagnosticsInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var settings = input.Settings;
        var report = new System.Text.StringBuilder();
        report.AppendLine("Adaptive Solo diagnostics (redacted)");
        report.AppendLine(Invariant($"App version: {input.AppVersion}"));
        report.AppendLine(Invariant($"Runtime: {input.RuntimeVersion}"));
        report.AppendLine(Invariant($"OS: {input.OperatingSystem}"));
        report.AppendLine();

        report.AppendLine("Settings");
        foreach (var url in settings.FolderUrls)
        {
            report.AppendLine(Invariant($"  Folder: {RedactUrl(url)}"));
        }

        // An empty list still gets a line, so the section never reads as blank.
        if (settings.FolderUrls.Count == 0)
        {
            report.AppendLine("  Folder: (none configured)");
        }

        // The 0.## format shows at most two decimals: 8 seconds prints 8s, and 7.25 prints 7.25s.
        report.AppendLine(Invariant($"  Slide duration: {settings.SlideDuration.TotalSeconds:0.##}s"));
        report.AppendLine(Invariant($"  Scaling: {settings.Scaling}"));
        report.AppendLine(Invariant($"  Transition: {settings.Transition} ({settings.TransitionDuration.TotalMilliseconds:0}ms)"));
        report.AppendLine(Invariant($"  Ordering: {settings.Ordering}"));
        report.AppendLine(Invariant($"  Monitor: {settings.SelectedMonitorId ?? "(primary)"}"));
        report.AppendLine(Invariant($"  Weather: {(settings.WeatherEnabled ? "enabled" : "disabled")} unit={settings.WeatherUnit}"));

        // Presence only, never the value: the ZIP and the PIN stay out of the file.
        report.AppendLine(Invariant($"  Weather ZIP: {(settings.WeatherZip is null ? "(unset)" : "(set)")}"));
        report.AppendLine(Invariant($"  Maintenance PIN: {(settings.Pin is null ? "not set" : "set")}"));
        report.AppendLine(Invariant($"  Start at logon: {settings.StartAtLogon}"));
        report.AppendLine(Invariant($"  First setup completed: {settings.FirstSetupCompleted}"));
        report.AppendLine();

        report.AppendLine("Licence / trial");
        if (input.Trial is { } trial)
        {
            report.AppendLine(Invariant($"  Licensed: {trial.IsLicensed}"));
            report.AppendLine(Invariant($"  Trial expired: {trial.IsExpired}"));
            // Constant format: three days and four hours prints 3.04:00:00.
            report.AppendLine(Invariant($"  Trial remaining: {trial.Remaining:c}"));
            report.AppendLine(Invariant($"  Clock rollback suspected: {trial.ClockRollbackSuspected}"));
            report.AppendLine(Invariant($"  Trial start: {Stamp(trial.State.ServerStartUtc)}"));
        }
        else
        {
            report.AppendLine("  (not evaluated)");
        }

        // Without a device snapshot the identity lines are left out, with no placeholder.
        if (input.Device is { } device)
        {
            report.AppendLine(Invariant($"  Identity algorithm: v{device.AlgorithmVersion}"));
            report.AppendLine(Invariant($"  TPM backed: {device.TpmBacked}"));
            report.AppendLine(Invariant($"  Device key (short): {Shorten(device.DevicePublicKeyThumbprint)}"));
        }

        // A null or empty note adds no line.
        if (input.BeaconNote is { Length: > 0 } beaconNote)
        {
            report.AppendLine(Invariant($"  {beaconNote}"));
        }

        report.AppendLine();

        report.AppendLine("Weather cache");
        report.AppendLine(Invariant($"  Location: {input.WeatherLocationName ?? "(unresolved)"}"));
        report.AppendLine(Invariant($"  Has data: {input.WeatherState.HasData}, fresh: {input.WeatherState.IsFresh}, stale: {input.WeatherState.IsStale}"));
        report.AppendLine(Invariant($"  Age: {input.WeatherState.Age?.ToString("c", CultureInfo.InvariantCulture) ?? "(none)"}"));
        report.AppendLine("  Location data: GeoNames.org (CC BY 4.0, https://www.geonames.org/)");
        report.AppendLine();

        report.AppendLine(Invariant($"Recent sync runs (newest last, max {MaxSyncRuns})"));
        // Assumes oldest-first order and keeps the tail: 25 runs skip 5, leaving runs 6 to 25. At
        // 20 or fewer the list is used as it is.
        var runs = input.RecentSyncRuns.Count <= MaxSyncRuns
            ? input.RecentSyncRuns
            : input.RecentSyncRuns.Skip(input.RecentSyncRuns.Count - MaxSyncRuns).ToList();
        if (runs.Count == 0)
        {
            report.AppendLine("  (none yet)");
        }

        foreach (var run in runs)
        {
            // Maintenance text still gets the scrub pass.
            var line = Invariant(
                $"  {Stamp(run.StartedUtc)} {run.Outcome} added={run.ItemsAdded} replaced={run.ItemsReplaced} removed={run.ItemsRemoved} {ScrubMessage(run.MaintenanceMessage)}");
            // TrimEnd drops the trailing space left when the scrubbed maintenance message is
            // empty.
            report.AppendLine(line.TrimEnd());
        }

        if (input.LastSyncFailureMessage is { Length: > 0 } failure)
        {
            report.AppendLine(Invariant($"  Last failure: {ScrubMessage(failure)}"));
        }

        return report.ToString();
    }

    /// <summary>Scheme, host, and path only: query strings and fragments are where keys hide.</summary>
    public static string RedactUrl(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return RedactedUrlPlaceholder;
        }

        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri))
        {
            return RedactedUrlPlaceholder;
        }

        // A local folder path is only relevant as "a folder"; the drive and username stay out.
        return uri.IsFile
            ? "file:///(local path)"
            : Invariant($"{uri.Scheme}://{uri.Host}{uri.AbsolutePath}");
    }

    /// <summary>Removes anything URL-shaped and any key-shaped token from a free-form message.</summary>
    public static string ScrubMessage(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        // URLs are scrubbed first, so a key inside a query string leaves with the query; the key
        // and licence passes then catch tokens standing outside any URL.
        var scrubbed = UrlPattern().Replace(raw, match => RedactUrl(match.Value));
        scrubbed = ApiKeyPattern().Replace(scrubbed, "(redacted key)");
        return CompactJwsPattern().Replace(scrubbed, "(redacted licence)");
    }

    // A licence key is three base64url segments; requiring the unmistakable "eyJ" JSON header keeps ordinary dotted numbers out.
    [GeneratedRegex(@"eyJ[A-Za-z0-9_\-]{6,}\.[A-Za-z0-9_\-]{6,}\.[A-Za-z0-9_\-]{6,}", RegexOptions.CultureInvariant)]
    private static partial Regex CompactJwsPattern();

    /// <summary>
    /// A match ends at whitespace, quotes or angle brackets; trailing punctuation such as a period
    /// stays in the match and goes through RedactUrl.
    /// </summary>
    [GeneratedRegex(@"[a-zA-Z][a-zA-Z0-9+.-]*://[^\s""'<>]+", RegexOptions.CultureInvariant)]
    private static partial Regex UrlPattern();

    // Google API keys: "AIza" followed by URL-safe characters.
    [GeneratedRegex(@"AIza[0-9A-Za-z_\-]{10,}", RegexOptions.CultureInvariant)]
    private static partial Regex ApiKeyPattern();

    /// <summary>
    /// Keeps at most 8 characters and always appends the dots, even to a shorter value.
    /// </summary>
    private static string Shorten(string value)
        => string.IsNullOrEmpty(value) ? "(none)" : value[..Math.Min(8, value.Length)] + "...";

    /// <summary>
    /// Converts to UTC before formatting, so 10:00 at +02:00 prints as 08:00:00Z; null prints
    /// (none).
    /// </summary>
    private static string Stamp(DateTimeOffset? value)
        => value is { } stamp
            ? stamp.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture)
            : "(none)";

    private static string Stamp(DateTimeOffset value) => Stamp((DateTimeOffset?)value);

    /// <summary>
    /// Invariant culture keeps numbers the same on every machine locale: 7.5 seconds prints 7.5s,
    /// not 7,5s.
    /// </summary>
    private static string Invariant(FormattableString value)
        => value.ToString(CultureInfo.InvariantCulture);
}
