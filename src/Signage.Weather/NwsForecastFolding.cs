using System.Globalization;
using System.Text;
using Signage.Core.Constants;
using Signage.Core.Models;

namespace Signage.Weather;

// The pure seam of the NWS forecast adapter: NWS names its forecast "periods"
// day/night, not "days", so the periods pair up into one row per local calendar day
// for the 7-day widget. The daytime period owns the day — its wording, icon, wind and
// precipitation chance — with the night filling in when a (partial) first day opens at
// night. The high comes from the daytime period and the low from the night, each
// converted from its own reported unit. Wind is the source's own text ("N 5 mph"), so
// it is formatted here rather than left to the client.
// No I/O: deterministic.
public static class NwsForecastFolding
{
    // The days carried out to the widget; more source days than this are trimmed.
    public static IReadOnlyList<DailyForecast> Fold(IReadOnlyList<NwsPeriod> periods, TemperatureUnit unit, int days = SignageLimits.WeatherForecastDays)
    {
        ArgumentNullException.ThrowIfNull(periods);
        if (periods.Count == 0 || days <= 0)
        {
            return [];
        }

        var ordered = periods.OrderBy(static p => p.StartTime).ToList();
        var daysByDate = ordered.GroupBy(LocalDate).ToDictionary(static g => g.Key, g => (IReadOnlyList<NwsPeriod>)[.. g]);
        var first = LocalDate(ordered[0]);
        var result = new List<DailyForecast>(days);
        // Rows count from the first period's date, not from the dates present: a date with no
        // periods still yields a row of nulls, and source dates past days are dropped.
        for (var offset = 0; offset < days; offset++)
        {
            var date = first.AddDays(offset);
            daysByDate.TryGetValue(date, out var dayPeriods);
            var day = dayPeriods?.FirstOrDefault(static p => p.IsDaytime);
            var night = dayPeriods?.FirstOrDefault(static p => !p.IsDaytime);
            var wording = day ?? night;
            var wind = day ?? night;
            // The high is read only from a daytime period and the low only from a night one, so
            // either stays null when that half of the day is absent.
            result.Add(new DailyForecast(
                date,
                string.IsNullOrWhiteSpace(wording?.ShortForecast) ? null : wording.ShortForecast,
                IconKey(wording?.Icon),
                TemperatureConversion.Convert(day?.Temperature, day?.TemperatureUnitCode, unit),
                TemperatureConversion.Convert(night?.Temperature, night?.TemperatureUnitCode, unit),
                FormatWind(wind?.WindDirection, wind?.WindSpeed),
                wind?.PrecipChancePercent));
        }
        return result;
    }

    // NWS wind arrives as "N", "NNE", "WSW" with "5 mph" or "5 to 15 mph"; the client
    // shows one compact slot, so the figure becomes "5" or "5-15" with the direction in
    // front when there is one. Null when the source said nothing.
    public static string? FormatWind(string? direction, string? speed)
    {
        // Leading zeros drop, "05" becoming "5"; a run too long for int stays as written.
        static string Normalise(string raw) => int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            ? n.ToString(CultureInfo.InvariantCulture)
            : raw;

        if (string.IsNullOrWhiteSpace(speed))
        {
            return null;
        }
        var numbers = new List<string>(2);
        var digits = new StringBuilder();
        // Each run of ASCII digits is one number, so "5 to 15 mph" gives 5 and 15; any numbers
        // after the second are ignored.
        foreach (var c in speed)
        {
            if (char.IsAsciiDigit(c))
            {
                digits.Append(c);
            }
            else if (digits.Length > 0)
            {
                numbers.Add(Normalise(digits.ToString()));
                digits.Clear();
            }
        }
        if (digits.Length > 0)
        {
            numbers.Add(Normalise(digits.ToString()));
        }
        if (numbers.Count == 0)
        {
            return null;
        }
        var figure = numbers.Count >= 2 ? $"{numbers[0]}-{numbers[1]}" : numbers[0];
        var bearing = direction?.Trim();
        return string.IsNullOrEmpty(bearing) ? figure : $"{bearing} {figure}";
    }

    /// <summary>
    /// DateTimeOffset.DateTime is the clock time at the period's own offset, not UTC, so a night
    /// starting 19:00 at -05:00 stays on its own date instead of moving to the next UTC day.
    /// </summary>
    private static DateOnly LocalDate(NwsPeriod p) => DateOnly.FromDateTime(p.StartTime.DateTime);

    // NWS icon URLs are "{scheme}://{host}/icons/{set}[/{time}]/{condition}[,{percent}]".
    // The key is the path after "/icons/" without the query string, with any ",{percent}"
    // suffix dropped from each segment and the segments joined by '/'.
    // Returns null when the URL names nothing.
    private static string? IconKey(string? iconUrl)
    {
        if (string.IsNullOrWhiteSpace(iconUrl))
        {
            return null;
        }

        var path = iconUrl;
        var query = path.IndexOf('?', StringComparison.Ordinal);
        if (query >= 0)
        {
            path = path[..query];
        }
        var icons = path.IndexOf("/icons/", StringComparison.OrdinalIgnoreCase);
        if (icons >= 0)
        {
            path = path[(icons + "/icons/".Length)..];
        }
        // Each segment loses its ",{percent}" part on its own, so "land/day/rain,30/tsra,60"
        // becomes "land/day/rain/tsra".
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(static s => s.Split(',', 2)[0])
            .Where(static s => s.Length > 0)
            .ToArray();
        return segments.Length == 0 ? null : string.Join('/', segments);
    }
}
