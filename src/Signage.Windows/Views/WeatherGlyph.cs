/*
 * Maps a weather icon key to one of ten fixed glyph specs. Resolve notes whether the key has a
 * night segment, then keeps only the text after the last slash. It tests that name for substrings
 * in a fixed priority order, so a name that matches several groups takes the first group that
 * matches. A blank key always gives the cloudy glyph.
 */
using System;

namespace Signage.Windows.Views
{
    /// <summary>
    /// Icon key -> layered glyph description.  This only maps keys to geometry.  `skc` stays
    /// `skc`, so a genuinely clear day still renders the clear glyph.
    /// </summary>
    public static class WeatherGlyph
    {
        // Semantic BrushResources (DesignTokens.xaml) so the glyph colours can theme.
        private const string White = "WeatherGlyphBrush";
        private const string Warm = "WeatherGlyphWarmBrush";
        private const string Cool = "WeatherGlyphCoolBrush";

        public static WeatherGlyphSpec Resolve(string iconKey)
        {
            if (string.IsNullOrWhiteSpace(iconKey))
                return Cloudy;

            // Night is read from the whole key before the path is stripped, so "land/night/few"
            // counts as night even though its name, "few", carries no night marker.
            var night = iconKey.StartsWith("night/", StringComparison.OrdinalIgnoreCase)
                     || iconKey.Contains("/night/", StringComparison.OrdinalIgnoreCase);

            var slash = iconKey.LastIndexOf('/');
            // With no slash the whole key is the name. For example, "day/tsra_hi" gives "tsra_hi",
            // which matches Storm.
            var name = slash < 0 ? iconKey : iconKey[(slash + 1)..];

            if (Contains(name, "tsra") || Contains(name, "hurricane") || Contains(name, "tropical"))
                return Storm;

            // These checks come before rain, so a name such as "rain_snow" or "fzra" resolves to
            // Snow and never reaches the rain check.
            if (Contains(name, "fzra") || Contains(name, "sleet") || Contains(name, "snow") || Contains(name, "blizzard"))
                return Snow;

            if (Contains(name, "rain") || Contains(name, "showers"))
                return Rain;

            if (Contains(name, "fog") || Contains(name, "haze") || Contains(name, "smoke") || Contains(name, "dust"))
                return Fog;

            if (Contains(name, "wind"))
                return Wind;

            // "hot" and "cold" names show the clear sky, swapped for the moon at night.
            if (Contains(name, "skc") || Contains(name, "hot") || Contains(name, "cold"))
                return night ? ClearNight : Clear;

            if (Contains(name, "few") || Contains(name, "sct"))
                return night ? PartlyCloudyNight : PartlyCloudy;

            if (Contains(name, "bkn") || Contains(name, "ovc"))
                return Cloudy;

            // An unrecognised name falls back to the moon at night and to the cloud by day.
            return night ? ClearNight : Cloudy;
        }

        /// <summary>
        /// Matching ignores case, so "SCT" and "sct" resolve alike.
        /// </summary>
        private static bool Contains(string haystack, string needle) =>
            haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

        private static readonly WeatherGlyphSpec Clear = new("GlyphSunFilled", null, true, false, Warm, Warm, 1.0);
        private static readonly WeatherGlyphSpec ClearNight = new("GlyphMoon", null, true, false, White, White, 0.5);
        private static readonly WeatherGlyphSpec PartlyCloudy = new("GlyphSunBehind", "GlyphCloudLow", true, true, Warm, White, 0.75);
        private static readonly WeatherGlyphSpec PartlyCloudyNight = new("GlyphMoonSmall", "GlyphCloudLow", true, true, White, White, 0.35);
        /// <summary>
        /// The five specs without a final number take that constructor parameter's default.
        /// </summary>
        private static readonly WeatherGlyphSpec Cloudy = new("GlyphCloud", null, true, false, White, White);
        private static readonly WeatherGlyphSpec Rain = new("GlyphCloud", "GlyphRainDrops", true, true, White, Cool);
        private static readonly WeatherGlyphSpec Storm = new("GlyphCloud", "GlyphBolt", true, true, White, Warm, 0.3);
        private static readonly WeatherGlyphSpec Snow = new("GlyphCloud", "GlyphSnowFilled", true, true, White, Cool);
        private static readonly WeatherGlyphSpec Fog = new("GlyphFogBars", null, true, false, White, White);
        private static readonly WeatherGlyphSpec Wind = new("GlyphWind", null, false, false, White, White);
    }
}
