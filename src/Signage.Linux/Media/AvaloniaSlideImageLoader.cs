using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Signage.Player;
using SkiaSharp;

namespace Signage.Linux.Media;

/// <summary>Loads a slide image and applies its EXIF orientation.</summary>
public static class AvaloniaSlideImageLoader
{
    /// <summary>
    /// Decodes and orients, or null when the file cannot be shown (a bad or vanished file is
    /// expected, not exceptional: the render keeps going). Safe off the UI thread.
    /// </summary>
    public static Bitmap? TryLoad(string path)
    {
        try
        {
            using var codec = SKCodec.Create(path);
            if (codec is null) return null;

            // SkiaSharp's origin values are the EXIF Orientation tag's (1-8).
            var orientation = ExifOrientationRules.FromExifTag((ushort)codec.EncodedOrigin);
            var info = codec.Info.WithColorType(SKColorType.Bgra8888).WithAlphaType(SKAlphaType.Premul);
            using var decoded = SKBitmap.Decode(codec, info);
            if (decoded is null) return null;

            using var turned = orientation.IsIdentity ? null : Orient(decoded, orientation);
            var oriented = turned ?? decoded;
            return new Bitmap(
                PixelFormat.Bgra8888,
                AlphaFormat.Premul,
                oriented.GetPixels(),
                new PixelSize(oriented.Width, oriented.Height),
                new Vector(96, 96),
                oriented.RowBytes);
        }
        catch (Exception ex) when (AvaloniaMediaValidator.IsDecodeFailure(ex))
        {
            return null;
        }
    }

    /// <summary>A new bitmap: the source mirrored first when asked, then turned clockwise.</summary>
    public static SKBitmap Orient(SKBitmap source, ImageOrientation orientation)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(orientation);

        var quarterTurn = orientation.RotationDegrees % 180 != 0;
        var width = quarterTurn ? source.Height : source.Width;
        var height = quarterTurn ? source.Width : source.Height;
        var result = new SKBitmap(new SKImageInfo(width, height, source.ColorType, source.AlphaType));
        using var canvas = new SKCanvas(result);
        // Applied to the picture in reverse order: centre it, mirror, turn, move into place.
        canvas.Translate(width / 2f, height / 2f);
        canvas.RotateDegrees(orientation.RotationDegrees);
        if (orientation.FlipHorizontal) canvas.Scale(-1, 1);
        canvas.Translate(-source.Width / 2f, -source.Height / 2f);
        canvas.DrawBitmap(source, 0, 0);
        return result;
    }
}
