using Avalonia.Media;

namespace Signage.Linux.Views;

/// <summary>
/// One produced line on the forecast board: the day's texts, the glyph
/// geometry and brushes, the font sizes per orientation and the visibility
/// flags of the card's parts.
/// </summary>
public sealed record WeatherDayLine(
    string DayName,
    string Condition,
    string High,
    string Low,
    bool IsToday,
    Geometry GlyphBody,
    Geometry GlyphAccent,
    IBrush GlyphBodyFill,
    IBrush GlyphBodyStroke,
    IBrush GlyphAccentFill,
    IBrush GlyphAccentStroke,
    double GlyphStrokeThickness,
    double GlyphGlowOpacity,
    string Caption,
    double LandscapeHighFontSize,
    double PortraitHighFontSize,
    FontWeight HighFontWeight,
    IBrush HighForeground,
    double LandscapeLowFontSize,
    double PortraitLowFontSize,
    bool GlyphVisible,
    bool HighBoxVisible,
    bool LowBoxVisible,
    bool CaptionVisible,
    bool EmptyVisible);
