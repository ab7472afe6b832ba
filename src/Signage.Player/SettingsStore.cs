/*
 * Maps a flat string key/value store to and from a typed PlayerSettings record. Loading reads
 * every stored pair in one call and runs each key through a small parser. The parser returns the
 * built-in default, or null for the optional text fields, when a value is missing, empty or fails
 * to parse. Saving validates the whole record first, then formats each field as invariant-culture
 * text and writes all keys in one batch. The parse helpers mirror the save formats, so a saved
 * value reads back as the same setting, within the rounding of its format.
 */
using System.Globalization;
using Signage.Core.Models;
using Signage.Storage.Sqlite;

namespace Signage.Player;

/// <summary>
/// Persists <see cref="PlayerSettings"/> via <see cref="ISettingsKeyValueStore"/>. All keys use
/// the prefixes <c>source.*</c>, <c>playback.*</c>, <c>weather.*</c>, <c>maintenance.*</c>,
/// <c>system.*</c> and <c>license.*</c>.
/// </summary>
public sealed class SettingsStore
{
    /// <summary>
    /// These strings are the persisted key names. If one changes, values stored under the old name
    /// are no longer found, and LoadAsync returns the default for that setting.
    /// </summary>
    private const string KeyFolderUrls = "source.folderUrls";
    private const string KeySlideDuration = "playback.slideDurationSeconds";
    private const string KeyScaling = "playback.scaling";
    private const string KeyTransition = "playback.transition";
    private const string KeyTransitionMs = "playback.transitionMs";
    private const string KeyOrdering = "playback.ordering";
    private const string KeyMonitor = "playback.monitorId";
    private const string KeyWeatherEnabled = "weather.enabled";
    private const string KeyWeatherZip = "weather.zip";
    private const string KeyWeatherUnit = "weather.unit";
    private const string KeyPin = "maintenance.pin";
    private const string KeyStartAtLogon = "system.startAtLogon";
    private const string KeyCacheRoot = "system.cacheRoot";
    private const string KeyFirstSetup = "system.firstSetupCompleted";
    private const string KeyTrialStart = "license.trialStartUtc";
    private const string KeyMaintenanceBuyUrl = "license.maintenanceBuyUrl";

    /// <summary>
    /// This is the only state the class holds; no settings are cached, so each LoadAsync reflects
    /// what is currently stored.
    /// </summary>
    private readonly ISettingsKeyValueStore _keyValues;

    public SettingsStore(ISettingsKeyValueStore keyValues)
    {
        _keyValues = keyValues ?? throw new ArgumentNullException(nameof(keyValues));
    }

    /// <summary>Returns a settings snapshot, falling back to <see cref="PlayerSettings.Default"/> for any missing key.</summary>
    public async Task<PlayerSettings> LoadAsync(CancellationToken ct)
    {
        // A single GetAllAsync call gives one snapshot, so every field comes from the same read
        // rather than from separate per-key lookups.
        var raw = await _keyValues.GetAllAsync(ct).ConfigureAwait(false);
        var defaults = PlayerSettings.Default;

        var urls = ReadUrls(raw);
        var slideDuration = ReadSeconds(raw, KeySlideDuration, defaults.SlideDuration);
        var scaling = ReadEnum(raw, KeyScaling, defaults.Scaling);
        var transition = ReadEnum(raw, KeyTransition, defaults.Transition);
        var transitionMs = ReadMilliseconds(raw, KeyTransitionMs, defaults.TransitionDuration);
        var ordering = ReadEnum(raw, KeyOrdering, defaults.Ordering);
        // The monitor, ZIP code, cache root and buy URL have no default here; a missing or empty
        // value comes back as null.
        var monitor = Read(raw, KeyMonitor);
        var weatherEnabled = ReadBool(raw, KeyWeatherEnabled, defaults.WeatherEnabled);
        var weatherZip = Read(raw, KeyWeatherZip);
        var weatherUnit = ReadEnum(raw, KeyWeatherUnit, defaults.WeatherUnit);
        var pin = ReadPin(raw);
        var startAtLogon = ReadBool(raw, KeyStartAtLogon, defaults.StartAtLogon);
        var cacheRoot = Read(raw, KeyCacheRoot);
        var setupDone = ReadBool(raw, KeyFirstSetup, defaults.FirstSetupCompleted);
        var trialStart = ReadTimestamp(raw, KeyTrialStart);
        var maintenanceBuyUrl = Read(raw, KeyMaintenanceBuyUrl);

        return new PlayerSettings(urls, slideDuration, scaling, transition, transitionMs,
            ordering, monitor, weatherEnabled, weatherZip, weatherUnit, pin, startAtLogon,
            cacheRoot, setupDone, trialStart, maintenanceBuyUrl);
    }

    /// <summary>Persists the provided settings. PIN is stored as "alg|iter|salt|hash"; null PIN clears the entry.</summary>
    public async Task SaveAsync(PlayerSettings settings, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Reject invalid configuration before anything is persisted.
        var violations = settings.Validate();
        // Validation throws before SetManyAsync is reached, so an invalid record writes nothing
        // and the stored values stay as they were.
        if (violations.Count > 0)
        {
            throw new SettingsValidationException(violations);
        }

        // Every key is included on each save, and some entries may be null: an empty URL list, no
        // PIN, no trial start, or an unset text field. Seconds keep up to three decimals, so 7.5 s
        // is written as "7.5" and 0.0004 s as "0". Milliseconds are rounded to whole numbers, so
        // 250.6 ms is written as "251". Booleans become "1" or "0". The trial start is converted
        // to UTC and written in round-trip "O" format.
        var values = new Dictionary<string, string?>(StringComparer.Ordinal)
        {
            [KeyFolderUrls] = settings.FolderUrls.Count == 0 ? null : string.Join('\n', settings.FolderUrls),
            [KeySlideDuration] = settings.SlideDuration.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture),
            [KeyScaling] = settings.Scaling.ToString(),
            [KeyTransition] = settings.Transition.ToString(),
            [KeyTransitionMs] = settings.TransitionDuration.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture),
            [KeyOrdering] = settings.Ordering.ToString(),
            [KeyMonitor] = settings.SelectedMonitorId,
            [KeyWeatherEnabled] = settings.WeatherEnabled ? "1" : "0",
            [KeyWeatherZip] = settings.WeatherZip,
            [KeyWeatherUnit] = settings.WeatherUnit.ToString(),
            [KeyPin] = settings.Pin is null ? null :
                string.Join('|', settings.Pin.Algorithm,
                    settings.Pin.Iterations.ToString(CultureInfo.InvariantCulture),
                    settings.Pin.SaltBase64, settings.Pin.HashBase64),
            [KeyStartAtLogon] = settings.StartAtLogon ? "1" : "0",
            [KeyCacheRoot] = settings.CacheRoot,
            [KeyMaintenanceBuyUrl] = settings.MaintenanceBuyUrl,
            [KeyFirstSetup] = settings.FirstSetupCompleted ? "1" : "0",
            [KeyTrialStart] = settings.TrialStartUtc is { } ts ? ts.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) : null,
        };
        await _keyValues.SetManyAsync(values, ct).ConfigureAwait(false);
    }

    /// <summary>Convenience: read a single key without parsing into <see cref="PlayerSettings"/>.</summary>
    public Task<string?> GetRawAsync(string key, CancellationToken ct) => _keyValues.GetAsync(key, ct);

    /// <summary>Convenience: persist a single key, overwriting any previous value.</summary>
    public Task SetRawAsync(string key, string? value, CancellationToken ct) => _keyValues.SetAsync(key, value, ct);

    /// <summary>Convenience: persist a batch of keys in one call.</summary>
    public Task SetManyRawAsync(IReadOnlyDictionary<string, string?> values, CancellationToken ct)
        => _keyValues.SetManyAsync(values, ct);

    /// <summary>
    /// An empty string counts as missing, so every helper built on this one falls back both for an
    /// absent key and for "".
    /// </summary>
    private static string? Read(IReadOnlyDictionary<string, string?> raw, string key)
        => raw.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v) ? v : null;

    private static IReadOnlyList<string> ReadUrls(IReadOnlyDictionary<string, string?> raw)
    {
        var joined = Read(raw, KeyFolderUrls);
        // Save joins the URLs with '\n'. Here blank lines are dropped and each entry is trimmed,
        // so "a\n\n b " reads back as ["a", "b"].
        return joined is null
            ? Array.Empty<string>()
            : joined.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Only "1", "true" and "True" read as true. Any other non-empty text, such as "TRUE" or "yes",
    /// reads as false. The fallback applies only to a missing or empty value.
    /// </summary>
    private static bool ReadBool(IReadOnlyDictionary<string, string?> raw, string key, bool fallback)
        => Read(raw, key) switch
        {
            "1" or "true" or "True" => true,
            null => fallback,
            _ => false,
        };

    /// <summary>
    /// Parsing uses the invariant culture to match the save format, so "7.5" means 7.5 seconds
    /// whatever the machine culture is; text that does not parse gives the fallback.
    /// </summary>
    private static TimeSpan ReadSeconds(IReadOnlyDictionary<string, string?> raw, string key, TimeSpan fallback)
        => Read(raw, key) is { } s && double.TryParse(s, CultureInfo.InvariantCulture, out var d)
            ? TimeSpan.FromSeconds(d)
            : fallback;

    /// <summary>
    /// Works the same way as ReadSeconds but in milliseconds, so "251" becomes 251 ms.
    /// </summary>
    private static TimeSpan ReadMilliseconds(IReadOnlyDictionary<string, string?> raw, string key, TimeSpan fallback)
        => Read(raw, key) is { } s && double.TryParse(s, CultureInfo.InvariantCulture, out var d)
            ? TimeSpan.FromMilliseconds(d)
            : fallback;

    /// <summary>
    /// RoundtripKind keeps the offset written by the "O" format, so the stored UTC instant comes
    /// back unchanged; text that does not parse gives null.
    /// </summary>
    private static DateTimeOffset? ReadTimestamp(IReadOnlyDictionary<string, string?> raw, string key)
        => Read(raw, key) is { } s && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt)
            ? dt
            : null;

    /// <summary>
    /// Matching ignores case, so a name stored in any casing parses. Enum.TryParse also accepts
    /// numeric text such as "2".
    /// </summary>
    private static TEnum ReadEnum<TEnum>(IReadOnlyDictionary<string, string?> raw, string key, TEnum fallback)
        where TEnum : struct, Enum
        => Read(raw, key) is { } s && Enum.TryParse<TEnum>(s, ignoreCase: true, out var e) ? e : fallback;

    private static PinHashRecord? ReadPin(IReadOnlyDictionary<string, string?> raw)
    {
        var s = Read(raw, KeyPin);
        if (s is null)
        {
            return null;
        }
        // The stored value must have exactly the four '|'-separated fields that SaveAsync writes:
        // algorithm, iterations, salt and hash. For example, "A|1000|S|H" gives 1000 iterations.
        var parts = s.Split('|');
        // A wrong field count or a non-integer iteration count returns null, the same result as
        // having no stored PIN.
        if (parts.Length != 4 || !int.TryParse(parts[1], CultureInfo.InvariantCulture, out var iterations))
        {
            return null;
        }
        return new PinHashRecord(parts[0], iterations, parts[2], parts[3]);
    }
}
