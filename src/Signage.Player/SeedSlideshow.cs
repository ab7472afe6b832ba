namespace Signage.Player;

/// <summary>
/// Loads the seed slideshow images from a directory:
/// <list type="bullet">
/// <item><description><c>{Name}.png</c> — the landscape background.</description></item>
/// <item><description><c>{Name}-portrait.png</c> — the portrait background.</description></item>
/// </list>
/// </summary>
public static class SeedSlideshow
{
    /// <summary>Filename suffix that marks a portrait variant; everything else is a landscape background.</summary>
    public const string PortraitSuffix = "-portrait";

    /// <summary>
    /// Read every landscape background under <paramref name="seedRoot"/>, pairing each with its
    /// portrait variant (same base name + suffix) when one exists. Missing directory or read
    /// errors return an empty list rather than throwing.
    /// </summary>
    public static IReadOnlyList<SeedImage> Load(string seedRoot)
    {
        if (string.IsNullOrWhiteSpace(seedRoot) || !Directory.Exists(seedRoot))
        {
            return [];
        }
        List<string> all;
        try
        {
            // Ordinal sorting makes the seed order the same on every platform and culture.
            all = Directory.EnumerateFiles(seedRoot, "*.png").OrderBy(p => p, StringComparer.Ordinal).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
        var seeds = new List<SeedImage>();
        foreach (var landscape in all)
        {
            var baseName = Path.GetFileNameWithoutExtension(landscape);
            // A file named "x-portrait-portrait.png" also ends in the suffix and is skipped, so it
            // is never loaded as a landscape.
            if (baseName.EndsWith(PortraitSuffix, StringComparison.Ordinal))
            {
                continue; // handled as the portrait member of some other base name
            }
            // When no portrait file exists, the landscape path fills the portrait slot, so PathFor
            // always returns an existing candidate.
            var portrait = Path.Combine(seedRoot, $"{baseName}{PortraitSuffix}.png");
            seeds.Add(new SeedImage(
                baseName,
                landscape,
                File.Exists(portrait) ? portrait : landscape));
        }
        return seeds;
    }

    /// <summary>True when a seed image file exists on disk. Landscape file stands in for the whole pair.</summary>
    public static bool IsPresent(SeedImage seed)
    {
        ArgumentNullException.ThrowIfNull(seed);
        // Only the landscape file is checked, so a portrait deleted after Load still reports as
        // present.
        return File.Exists(seed.LandscapePath);
    }

    /// <summary>
    /// Choose the image file to render for a window of the given size: a window taller than
    /// it is wide gets the portrait variant, anything else gets the landscape. Seeds without
    /// a portrait carry the landscape file as their portrait path.
    /// </summary>
    public static string PathFor(SeedImage seed, double windowWidth, double windowHeight)
    {
        ArgumentNullException.ThrowIfNull(seed);
        // A square window counts as landscape, because equal sizes fail the strict comparison.
        return windowHeight > windowWidth ? seed.PortraitPath : seed.LandscapePath;
    }
}
