/*
 * Turns NWS JSON payloads into plain values: ParseForecastUrl takes the forecast link from a
 * points response, and ParsePeriods maps the forecast's properties.periods array to NwsPeriod
 * records in source order. Each field is read through a helper that checks the JSON kind, so a
 * missing or mistyped property becomes null rather than an exception. Sorting, grouping into days
 * and unit conversion are left to NwsForecastFolding.Fold.
 */
using System.Globalization;
using System.Text.Json;

namespace Signage.Weather;

/// <summary>
/// Parses payloads from the NWS API (https://api.weather.gov/gridpoints/{office}/{x},
/// {y}/forecast, which delivers GeoJSON as plain application/json).
/// </summary>
public static class NwsForecastParser
{
    // The {office}/{gridX},{gridY} forecast URL behind a /points/{lat},{lon} response;
    // the points endpoint hands out grid coordinates rather than accepting them as input.
    public static string? ParseForecastUrl(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.TryGetProperty("properties", out var properties)
            ? ReadString(properties, "forecast")
            : null;
    }

    // Forecast periods in source order. Elements without a usable start instant are
    // skipped; reordering, trailing periods, and unit conversion are the fold's job.
    public static IReadOnlyList<NwsPeriod> ParsePeriods(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("properties", out var properties)
            || !properties.TryGetProperty("periods", out var periods)
            || periods.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var result = new List<NwsPeriod>(periods.GetArrayLength());
        foreach (var period in periods.EnumerateArray())
        {
            if (period.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // A period without a parseable startTime is dropped because the fold orders and groups
            // by start; a missing endTime falls back to the start instant.
            if (ReadOffset(period, "startTime") is not { } start)
            {
                continue;
            }
            // isDaytime counts only a literal JSON true, so an absent value or any other kind
            // reads as a night period.
            result.Add(new NwsPeriod(
                ReadString(period, "name"),
                start,
                ReadOffset(period, "endTime") ?? start,
                period.TryGetProperty("isDaytime", out var daytime) && daytime.ValueKind == JsonValueKind.True,
                ReadDouble(period, "temperature"),
                ReadString(period, "temperatureUnit"),
                ReadString(period, "shortForecast"),
                ReadString(period, "icon"),
                ReadString(period, "detailedForecast"),
                ReadString(period, "windSpeed"),
                ReadString(period, "windDirection"),
                ReadPrecipChance(period)));
        }
        return result;
    }

    private static int? ReadPrecipChance(JsonElement period)
    {
        if (!period.TryGetProperty("probabilityOfPrecipitation", out var prob)
            || prob.ValueKind != JsonValueKind.Object
            || ReadDouble(prob, "value") is not { } v)
        {
            return null;
        }
        // Rounds half away from zero, so 42.5 becomes 43 and -0.4 becomes 0; a result outside
        // 0–100, such as 101, is discarded as null rather than clamped.
        var pct = (int)Math.Round(v, MidpointRounding.AwayFromZero);
        return pct is < 0 or > 100 ? null : pct;
    }

    private static string? ReadString(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// A number that TryGetDouble cannot read as a double gives null, as a missing property does.
    /// </summary>
    private static double? ReadDouble(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetDouble(out var d)
            ? d
            : null;

    /// <summary>
    /// The offset written in the string is kept on the value, and the fold's LocalDate takes its
    /// DateTime clock reading, so each period lands on the source's local calendar day.
    /// </summary>
    private static DateTimeOffset? ReadOffset(JsonElement parent, string name) =>
        ReadString(parent, name) is { } raw && DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var instant)
            ? instant
            : null;
}
