namespace Signage.Player;

/// <summary>
/// How a picture must be turned to stand upright: mirrored first when
/// <see cref="FlipHorizontal"/>, then turned clockwise by <see cref="RotationDegrees"/>.
/// </summary>
/// <param name="RotationDegrees">Clockwise turn: 0, 90, 180 or 270.</param>
/// <param name="FlipHorizontal">Mirror left to right before turning.</param>
public sealed record ImageOrientation(int RotationDegrees, bool FlipHorizontal)
{
    /// <summary>True when the picture is shown as stored.</summary>
    public bool IsIdentity => RotationDegrees == 0 && !FlipHorizontal;
}
