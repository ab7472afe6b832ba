using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Signage.Core.Contracts;
using Signage.Player;

namespace Signage.Windows.Media
{
    /// <summary>
    /// Decodes an image's header to check it is a real, drawable JPEG or PNG before the player
    /// commits it in place of the file already on screen.
    ///
    /// The probe reads frame zero with <c>BitmapCacheOption.None</c>, so it learns the format and
    /// the pixel dimensions without holding pixel data, and the pixel count is checked against
    /// <see cref="MaxDecodedPixels"/> from that header before a caller decodes at full resolution.
    /// That cap is the only thing standing between the kiosk and an image that weighs a few
    /// kilobytes on disk and hundreds of megabytes decoded.
    /// </summary>
    public sealed class WpfMediaValidator : IMediaValidator
    {
        /// <summary>
        /// Largest decoded image the kiosk will hand the renderer.
        ///
        /// Forty megapixels is roughly a 10240x3800 image and holds 160 MB as BGRA. A compressed
        /// payload reaches gigapixels for a few hundred kilobytes, so the cap is on the decoded
        /// surface rather than the file. It is well above any photograph a slide is made from and
        /// well below what a decoder can be tricked into allocating.
        /// </summary>
        public const long MaxDecodedPixels = 40_000_000;

        /// <summary>
        /// Despite the Task signature this runs synchronously on the caller's thread; cancellation
        /// is checked only once, before any IO.
        /// </summary>
        public Task<MediaValidation> ValidateAsync(string path, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            ArgumentException.ThrowIfNullOrWhiteSpace(path);

            try
            {
                // FileShare.Read lets other readers open the file during the probe but blocks
                // writers.
                using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);

                var decoder = BitmapDecoder.Create(
                    stream,
                    BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.None);

                // A PNG in a .jpg name decodes as a PngBitmapDecoder just fine, so the
                // extension is never trusted. Every other format is rejected.
                if (decoder is not (JpegBitmapDecoder or PngBitmapDecoder))
                    return Result(false, null, null, "not a JPEG or PNG");

                // A decoder can report success with an empty frame list, so the count is checked
                // before Frames[0] is indexed.
                if (decoder.Frames.Count == 0)
                    return Result(false, null, null, "image contains no frames");

                // Frame zero is the candidate: it is what the slide actually shows, and an
                // encoder that stores a thumbnail alongside it must not let that thumbnail stand
                // in for the picture the operator uploaded.
                var frame = decoder.Frames[0];
                var width = frame.PixelWidth;
                var height = frame.PixelHeight;

                // Zero or negative sizes are rejected before the multiplication, so the cap check
                // never sees a negative product.
                if (width <= 0 || height <= 0)
                    return Result(false, null, null, "image reports no usable dimensions");

                // The widening to long matters: two int dimensions of 50,000 multiply to 2.5e9,
                // which overflows int but is correctly caught here as 2,500 megapixels.
                if ((long)width * height > MaxDecodedPixels)
                    return Result(false, width, height, $"larger than {MaxDecodedPixels / 1_000_000} megapixels decoded");

                return Result(true, width, height, null);
            }
            catch (Exception ex) when (IsDecodeFailure(ex))
            {
                // Every listed failure collapses to a single reason, so a locked file and a
                // corrupt one report the same text.
                return Result(false, null, null, "not a readable image");
            }
        }

        /// <summary>Failures that mean the file is not a usable image.</summary>
        private static bool IsDecodeFailure(Exception ex) => ex is NotSupportedException
            or FileFormatException
            or IOException
            or ArgumentException
            or OverflowException
            or InvalidOperationException
            or UnauthorizedAccessException;

        private static Task<MediaValidation> Result(bool ok, int? width, int? height, string? reason) =>
            Task.FromResult(new MediaValidation(ok, width, height, reason));

        /// <summary>
        /// Reads the EXIF orientation tag of frame zero.  Degrades to identity for a missing or
        /// corrupt tag and for a file that cannot be decoded at all.
        /// </summary>
        public static ImageOrientation ReadOrientation(string path)
        {
            try
            {
                using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);

                var decoder = BitmapDecoder.Create(
                    stream,
                    BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.None);

                // Tag 274 is the EXIF Orientation field; any value that is not a ushort, or is
                // absent, falls through to identity.
                if (decoder.Frames.Count > 0 && decoder.Frames[0].Metadata is BitmapMetadata metadata
                    && metadata.GetQuery("/app1/ifd/{ushort=274}") is ushort tag)
                {
                    return ExifOrientationRules.FromExifTag(tag);
                }
            }
            catch (Exception ex) when (IsDecodeFailure(ex))
            {
                // Identity: the image still shows, just unturned.
            }

            return ExifOrientationRules.Identity;
        }
    }
}
