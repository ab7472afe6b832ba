using System.Windows;
using Signage.Core.Models;

namespace Signage.Windows.Views;

/// <summary>
/// Theme resource keys describing a condition glyph: the body and accent geometry keys,
/// whether each part is filled, their brush keys, and the glow opacity.
/// </summary>
public sealed record WeatherGlyphSpec(
    string BodyKey,
    string? AccentKey,
    bool BodyFilled,
    bool AccentFilled,
    string BodyBrushKey = "WeatherGlyphBrush",
    string AccentBrushKey = "WeatherGlyphWarmBrush",
    double GlowOpacity = 0);
