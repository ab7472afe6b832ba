namespace Signage.Player;

/// <summary>Maps the EXIF Orientation tag (274) to the turn that shows a picture upright.</summary>
public static class ExifOrientationRules
{
    /// <summary>No turn, no mirror.</summary>
    public static ImageOrientation Identity { get; } = new(0, false);

    /// <summary>The orientation for EXIF values 1-8; any other value is <see cref="Identity"/>.</summary>
    public static ImageOrientation FromExifTag(ushort tag) => tag switch
    {
        2 => new(0, true),
        3 => new(180, false),
        4 => new(180, true),
        5 => new(270, true),
        6 => new(90, false),
        7 => new(90, true),
        8 => new(270, false),
        _ => Identity,
    };
}
