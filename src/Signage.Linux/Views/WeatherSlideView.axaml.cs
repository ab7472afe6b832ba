using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Signage.Core.Models;
using Signage.Windows.Views;

namespace Signage.Linux.Views;

/// <summary>
/// Seven-day forecast slide, laid out as the Windows program's WeatherSlideView: rows built from
/// the <see cref="WeatherSnapshot"/> with glyphs resolved from the theme resources WeatherGlyph
/// names; the layout follows the control's aspect at <see cref="Update"/> and on size changes.
/// </summary>
public partial class WeatherSlideView : UserControl
{
    /// <summary>Placeholder text for a day without forecast data.</summary>
    public const string NoForecast = "Not yet available";

    /// <summary>Source attribution rendered when the snapshot carries none.</summary>
    public const string SourceAttributionFallback = "National Weather Service";

    /// <summary>Card heading text.</summary>
    public const string ForecastHeading = "7 DAY FORECAST";

    /// <summary>Loads the view; orientation is reapplied whenever its size changes.</summary>
    public WeatherSlideView()
    {
        InitializeComponent();
        SizeChanged += (_, _) => ApplyOrientation();
    }

    /// <summary>Applies a fresh snapshot: location, heading, meta line, unit line and rows.</summary>
    public void Update(WeatherSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        LocationText.Text = snapshot.Location.DisplayName;
        HeadingText.Text = ForecastHeading;
        MetaText.Text = BuildMeta(snapshot);
        UnitText.Text = BuildUnitLabel(snapshot.Unit);

        var days = BuildLines(snapshot, this);
        LandscapeDays.ItemsSource = days;
        PortraitDays.ItemsSource = days;
        ApplyOrientation();
    }

    /// <summary>
    /// Meta line from the snapshot alone, e.g. <c>Updated 7:42 AM · Source: National Weather Service</c>.
    /// </summary>
    public static string BuildMeta(WeatherSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var attribution = string.IsNullOrWhiteSpace(snapshot.SourceAttribution)
            ? SourceAttributionFallback
            : snapshot.SourceAttribution;
        var hour = snapshot.FetchedUtc.ToLocalTime().ToString("t", CultureInfo.CurrentCulture);
        return "Updated " + hour + " · Source: " + attribution;
    }

    /// <summary>"High / low °C" for Celsius, else "High / low °F".</summary>
    public static string BuildUnitLabel(TemperatureUnit unit) =>
        unit == TemperatureUnit.Celsius ? "High / low °C" : "High / low °F";

    /// <summary>One <see cref="WeatherDayLine"/> per snapshot day, today being the local date.</summary>
    public static IReadOnlyList<WeatherDayLine> BuildLines(WeatherSnapshot snapshot, Control host)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(host);

        var today = DateOnly.FromDateTime(DateTime.Now);
        return snapshot.Days.Select(day => ToLine(day, today, host)).ToList();
    }

    /// <summary>Wind then precipitation, e.g. "7-15 mph ENE · 50% rain"; empty when neither is carried.</summary>
    public static string BuildCaption(DailyForecast day)
    {
        ArgumentNullException.ThrowIfNull(day);

        var sb = new StringBuilder(day.WindSummary ?? string.Empty);
        if (day.PrecipChance is int percent && percent > 0)
        {
            if (sb.Length > 0) sb.Append(" · ");
            sb.Append(percent.ToString(CultureInfo.CurrentCulture)).Append("% rain");
        }

        return sb.ToString();
    }

    private static WeatherDayLine ToLine(DailyForecast day, DateOnly today, Control host)
    {
        var hasForecast = day.ConditionText is not null || day.HighTemp is not null || day.LowTemp is not null;
        var spec = WeatherGlyph.Resolve(day.ConditionIconKey ?? string.Empty);
        var bodyBrush = FindResource<IBrush>(host, spec.BodyBrushKey) ?? Brushes.White;
        var accentBrush = FindResource<IBrush>(host, spec.AccentBrushKey) ?? Brushes.White;
        var isToday = day.Date == today;
        var caption = BuildCaption(day);

        return new WeatherDayLine(
            isToday ? "Today" : day.Date.ToString("ddd", CultureInfo.CurrentCulture),
            day.ConditionText ?? string.Empty,
            FormatTemperature(day.HighTemp),
            FormatTemperature(day.LowTemp),
            isToday,
            FindResource<Geometry>(host, spec.BodyKey) ?? new StreamGeometry(),
            FindResource<Geometry>(host, spec.AccentKey) ?? new StreamGeometry(),
            // Filled parts are painted, unfilled ones (the wind lines) are stroked.
            spec.BodyFilled ? bodyBrush : Brushes.Transparent,
            spec.BodyFilled ? Brushes.Transparent : bodyBrush,
            spec.AccentFilled ? accentBrush : Brushes.Transparent,
            spec.AccentFilled ? Brushes.Transparent : accentBrush,
            spec.BodyFilled ? 0d : 6d,
            spec.GlowOpacity,
            caption,
            isToday ? 64d : 56d,
            isToday ? 52d : 44d,
            isToday ? FontWeight.Bold : FontWeight.SemiBold,
            Brushes.White,
            34d,
            30d,
            hasForecast,
            day.HighTemp is not null,
            day.LowTemp is not null,
            caption.Length > 0,
            !hasForecast);
    }

    private static string FormatTemperature(double? value) =>
        value is double degrees ? Math.Round(degrees).ToString("0", CultureInfo.CurrentCulture) + "°" : string.Empty;

    /// <summary>
    /// A theme resource from the control's tree, or the application's while the control is not
    /// in a tree yet (the player fills a new view before attaching it); null when missing.
    /// </summary>
    private static T? FindResource<T>(Control host, string? key) where T : class
    {
        if (key is null) return null;
        if (host.TryFindResource(key, host.ActualThemeVariant, out var value) && value is T found) return found;
        return Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out value) ? value as T : null;
    }

    /// <summary>Portrait shows the stacked day column with a smaller header; landscape the row.</summary>
    private void ApplyOrientation()
    {
        var portrait = Bounds.Height > Bounds.Width;
        LandscapeDays.IsVisible = !portrait;
        PortraitDays.IsVisible = portrait;
        HeaderLockup.Height = portrait ? 48d : 72d;
        HeaderRule.Height = portrait ? 36d : 52d;
        HeadingText.FontSize = portrait ? 38d : 52d;
    }
}
