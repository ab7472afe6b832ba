namespace Signage.Player;

/// <summary>
/// A bundled image: a friendly <paramref name="Name"/> and its landscape and portrait
/// image paths, either of which may be null.
/// </summary>
public sealed record SeedImage(string Name, string? LandscapePath, string? PortraitPath);
