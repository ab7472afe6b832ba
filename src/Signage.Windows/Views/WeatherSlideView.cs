using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Signage.Core.Constants;
using Signage.Core.Models;

namespace Signage.Windows.Views;

/// <summary>
/// Seven-day forecast slide. Rows are built from the supplied <see cref="WeatherSnapshot"/>,
/// with glyph geometry and brushes resolved from the host's theme resources on every
/// <see cref="Update"/>. Orientation follows the control's aspect at <see cref="Update"/> time
/// and on every size change.
/// </summary>
public partial class WeatherSlideView
{
    /// <summary>No-data wording for an absent value.</summary>
    public const string Unavailable = "unavailable";

    /// <summary>Placeholder text for the forecast while no daily data is available.</summary>
    public const string NoForecast = "Not yet available";

    /// <summary>Source attribution rendered when the snapshot carries none.</summary>
    public const string SourceAttributionFallback = "National Weather Service";

    /// <summary>Card heading text.</summary>
    public const string ForecastHeading = "7 DAY FORECAST";

    /// <summary>
    /// Apply a fresh snapshot. The location, heading, meta line, unit line and rows update in
    /// place; glyph resources resolve from the theme at the moment of the call, so the caller
    /// drives a theme change by calling Update again.
    /// </summary>
    public void Update(WeatherSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        LocationText.Text = snapshot.Location.DisplayName;
        HeadingText.Text = ForecastHeading;
        MetaText.Text = BuildMeta(snapshot);
        UnitText.Text = BuildUnitLabel(snapshot.Unit);

        // One list instance feeds both layouts, so a size change only switches visibility and
        // never rebuilds rows or resolves resources again.
        var days = BuildLines(snapshot, this);
        LandscapeDays.ItemsSource = days;
        PortraitDays.ItemsSource = days;
        // Runs after the rows are bound so the visible layout matches the control's aspect at the
        // moment of this call.
        ApplyOrientation();
    }

    /// <summary>
    /// Meta line from the snapshot alone: the fetched time in the current culture's short-time
    /// pattern plus the source attribution. Empty attribution falls back to
    /// <see cref="SourceAttributionFallback"/>.
    /// Example: <c>Updated 7:42 AM · Source: National Weather Service</c>.
    /// </summary>
    public static string BuildMeta(WeatherSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var attribution = string.IsNullOrWhiteSpace(snapshot.SourceAttribution)
            ? SourceAttributionFallback
            : snapshot.SourceAttribution;
        // Format "t" follows the culture's short-time pattern, for example 7:42 AM or 07:42.
        var hour = snapshot.FetchedUtc.ToLocalTime().ToString("t", CultureInfo.CurrentCulture);
        return "Updated " + hour + " · Source: " + attribution;
    }

    /// <summary>
    /// Unit label for the card foot: Celsius yields "High / low °C", any other unit
    /// "High / low °F".
    /// </summary>
    public static string BuildUnitLabel(TemperatureUnit unit) =>
        unit == TemperatureUnit.Celsius ? "High / low °C" : "High / low °F";

    /// <summary>
    /// One <see cref="WeatherDayLine"/> per snapshot day, each resolved from the snapshot and
    /// the host's theme resources, with today taken as the current local date.
    /// </summary>
    public static IReadOnlyList<WeatherDayLine> BuildLines(WeatherSnapshot snapshot, FrameworkElement host)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(host);

        // Read once so every row compares against the same date, even if building runs across
        // midnight.
        var today = DateOnly.FromDateTime(DateTime.Now);
        // Seven is only a capacity hint; any number of days works, and an empty Days gives an
        // empty list.
        var lines = new List<WeatherDayLine>(SignageLimits.WeatherForecastDays);
        lines.AddRange(System.Linq.Enumerable.Select(
            snapshot.Days,
            day => ToLine(day, snapshot.Unit, today, host)));
        return new ReadOnlyLineList<WeatherDayLine>(lines);
    }

    /// <summary>
    /// One forecast row: texts from <paramref name="day"/> (temperatures already in
    /// <paramref name="unit"/>, which the card foot names), the glyph geometry and brushes
    /// resolved from <paramref name="host"/>'s resources. A missing temperature reads
    /// <see cref="Unavailable"/>; a day with neither condition nor temperatures reads
    /// <see cref="NoForecast"/>.
    /// </summary>
    public static WeatherDayLine ToLine(DailyForecast day, TemperatureUnit unit, DateOnly today, FrameworkElement host)
    {
        ArgumentNullException.ThrowIfNull(day);
        ArgumentNullException.ThrowIfNull(host);

        var hasForecast = !string.IsNullOrWhiteSpace(day.ConditionText) || day.HighTemp is not null || day.LowTemp is not null;
        var isToday = day.Date == today;
        var glyph = WeatherGlyph.Resolve(day.ConditionIconKey ?? string.Empty);
        var bodyBrush = FindBrush(host, glyph.BodyBrushKey);
        var accentBrush = FindBrush(host, glyph.AccentBrushKey);
        var caption = BuildCaption(day);

        return new WeatherDayLine(
            DayName: isToday ? "Today" : day.Date.ToString("ddd", CultureInfo.CurrentCulture),
            DateText: day.Date.ToString("MMM d", CultureInfo.CurrentCulture),
            Condition: hasForecast && !string.IsNullOrWhiteSpace(day.ConditionText) ? day.ConditionText : NoForecast,
            High: FormatTemperature(day.HighTemp),
            Low: FormatTemperature(day.LowTemp),
            HasHigh: day.HighTemp is not null,
            HasForecast: hasForecast,
            IsToday: isToday,
            GlyphBody: FindGeometry(host, glyph.BodyKey),
            GlyphAccent: FindGeometry(host, glyph.AccentKey),
            // An outline part is stroked only; a filled part is filled and stroked in one brush.
            GlyphBodyFill: glyph.BodyFilled ? bodyBrush : null,
            GlyphBodyStroke: bodyBrush,
            GlyphAccentFill: glyph.AccentFilled ? accentBrush : null,
            GlyphAccentStroke: accentBrush,
            GlyphStrokeThickness: glyph.BodyFilled ? 1d : 3d,
            Caption: caption,
            HasCaption: caption.Length > 0,
            HasLow: day.LowTemp is not null,
            GlyphGlowOpacity: glyph.GlowOpacity);
    }

    private static string FormatTemperature(double? value) =>
        value is double degrees
            ? Math.Round(degrees, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.CurrentCulture) + "°"
            : Unavailable;

    /// <summary>
    /// Secondary caption from the day's detail, wind then precipitation:
    /// "7-15 mph ENE · 50% rain". Returns empty when neither value is carried.
    /// </summary>
    public static string BuildCaption(DailyForecast day)
    {
        ArgumentNullException.ThrowIfNull(day);

        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(day.WindSummary))
        {
            sb.Append(day.WindSummary);
        }

        // A null or zero chance adds nothing: wind "7-15 mph ENE" with 0% renders as "7-15 mph
        // ENE" alone.
        if (day.PrecipChance is int percent && percent > 0)
        {
            // The separator goes in only after wind text, so a lone chance reads "50% rain".
            if (sb.Length > 0)
            {
                sb.Append(" · ");
            }

            sb.Append(percent.ToString(CultureInfo.CurrentCulture)).Append("% rain");
        }

        return sb.ToString();
    }

    /// <summary>
    /// A null key skips the lookup; a missing resource or one that is not a Geometry also yields
    /// null.
    /// </summary>
    private static Geometry? FindGeometry(FrameworkElement host, string? key) =>
        key is null ? null : host.TryFindResource(key) as Geometry;

    private static Brush? FindBrush(FrameworkElement host, string key) =>
        host.TryFindResource(key) as Brush;

    /// <summary>
    /// Portrait shows the stacked day column with a smaller lockup, rule and heading;
    /// landscape shows the horizontal row. Runs at Update time and on every size change.
    /// </summary>
    private void ApplyOrientation()
    {
        // Equal sides count as landscape, and so does the zero size seen before the first layout
        // pass.
        var portrait = ActualHeight > ActualWidth;
        LandscapeDays.Visibility = portrait ? Visibility.Collapsed : Visibility.Visible;
        PortraitDays.Visibility = portrait ? Visibility.Visible : Visibility.Collapsed;
        HeaderLockup.Height = portrait ? 48d : 72d;
        HeaderRule.Height = portrait ? 36d : 52d;
        HeadingText.FontSize = portrait ? 38d : 52d;
    }
}

/// <summary>
/// One forecast row with its texts, flags, glyph geometry and glyph brushes already resolved,
/// ready for binding.
/// </summary>
public sealed record WeatherDayLine(
    string DayName,
    string DateText,
    string Condition,
    string High,
    string Low,
    bool HasHigh,
    bool HasForecast,
    bool IsToday,
    Geometry? GlyphBody,
    Geometry? GlyphAccent,
    Brush? GlyphBodyFill,
    Brush? GlyphBodyStroke,
    Brush? GlyphAccentFill,
    Brush? GlyphAccentStroke,
    double GlyphStrokeThickness,
    string Caption = "",
    bool HasCaption = false,
    bool HasLow = true,
    double GlyphGlowOpacity = 0d);

/// <summary>
/// The read-only row list both day layouts bind to; it implements the non-generic
/// <see cref="System.Collections.IList"/> that WPF's item controls index directly.
/// </summary>
public sealed class ReadOnlyLineList<T>(IList<T> lines) : System.Collections.ObjectModel.ReadOnlyCollection<T>(lines);
