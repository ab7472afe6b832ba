using Signage.Core.Contracts;
using SkiaSharp;

namespace Signage.Linux.Media;

/// <summary>
/// Reads an image's header (SkiaSharp's codec, no pixels decoded) to check it is a real JPEG or
/// PNG within <see cref="MaxDecodedPixels"/> before the player commits it, as the Windows
/// program's WpfMediaValidator does.
/// </summary>
public sealed class AvaloniaMediaValidator : IMediaValidator
{
    /// <summary>Largest decoded image the kiosk hands the renderer (forty megapixels).</summary>
    public const long MaxDecodedPixels = 40_000_000;

    /// <summary>Runs synchronously; cancellation is checked once, before any IO.</summary>
    public Task<MediaValidation> ValidateAsync(string path, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        try
        {
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The format comes from the content, never the extension.
            using var codec = SKCodec.Create(stream);
            if (codec is null)
                return Result(false, null, null, "not a readable image");
            if (codec.EncodedFormat is not (SKEncodedImageFormat.Jpeg or SKEncodedImageFormat.Png))
                return Result(false, null, null, "not a JPEG or PNG");
            // A codec exists only for a header that describes a first frame; FrameCount counts
            // animation frames and is zero for a still picture, so it is not a frame test here.
            var width = codec.Info.Width;
            var height = codec.Info.Height;
            if (width <= 0 || height <= 0)
                return Result(false, null, null, "image reports no usable dimensions");
            if ((long)width * height > MaxDecodedPixels)
                return Result(false, width, height, $"larger than {MaxDecodedPixels / 1_000_000} megapixels decoded");

            return Result(true, width, height, null);
        }
        catch (Exception ex) when (IsDecodeFailure(ex))
        {
            return Result(false, null, null, "not a readable image");
        }
    }

    /// <summary>Failures that mean the file is not a usable image.</summary>
    internal static bool IsDecodeFailure(Exception ex) => ex is NotSupportedException
        or IOException
        or ArgumentException
        or OverflowException
        or InvalidOperationException
        or UnauthorizedAccessException;

    private static Task<MediaValidation> Result(bool ok, int? width, int? height, string? reason) =>
        Task.FromResult(new MediaValidation(ok, width, height, reason));
}
