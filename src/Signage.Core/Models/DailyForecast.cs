namespace Signage.Core.Models;

/// <summary>
/// One day's forecast: condition text and icon key, plus per-day highs/lows,
/// wind summary and precipitation chance.
/// </summary>
public sealed record DailyForecast(
    DateOnly Date,
    string? ConditionText,
    string? ConditionIconKey,
    double? HighTemp,
    double? LowTemp,
    string? WindSummary = null,
    int? PrecipChance = null);
