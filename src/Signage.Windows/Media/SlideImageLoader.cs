using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Signage.Player;

namespace Signage.Windows.Media
{
    /// <summary>Loads a slide image and applies its EXIF orientation.</summary>
    public static class SlideImageLoader
    {
        /// <summary>
        /// Decodes and orients, or <c>null</c> when the file cannot be shown, which is expected
        /// rather than exceptional: a decoded-pixel cap, a turned-away validation race, a file
        /// growing under a downloader, EXIF-corrupt metadata.  The render keeps the previous slide,
        /// so returning null and carrying on is the intended behaviour.  The catch is scoped to
        /// genuine decode or IO failures so a real defect elsewhere stays visible.
        /// </summary>
        public static BitmapSource? TryLoad(string path)
        {
            // Orientation is read in a separate open and decode, so the file is opened twice; a
            // file replaced between the two reads can pair one image's tag with another's pixels.
            try
            {
                var orientation = WpfMediaValidator.ReadOrientation(path);

                var image = new BitmapImage();
                using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    image.BeginInit();
                    // OnLoad copies the pixels during EndInit, which is what lets the stream close
                    // at the end of the using block while the bitmap stays usable.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                    image.StreamSource = stream;
                    image.EndInit();
                }

                // Freezing makes the bitmap usable from threads other than the one that loaded it.
                image.Freeze();
                return Orient(image, orientation);
            }
            catch (Exception ex) when (
                ex is NotSupportedException or System.IO.FileFormatException or System.IO.IOException or
                      ArgumentException or OverflowException or InvalidOperationException or
                      UnauthorizedAccessException)
            {
                // The same exception set as the validator's decode-failure test, so a file the
                // validator turns away also loads as null here.
                return null;
            }
        }

        /// <summary>Rotates and mirrors a decoded bitmap per its EXIF tag; identity reuses the source.</summary>
        /// <remarks>
        /// <c>TransformedBitmap</c> derives its dimensions lazily, so until it is frozen the display
        /// keeps the raw aspect and scales phone portraits sideways.  We freeze it to commit, and
        /// leave it unfrozen if a particular image cannot be frozen.
        /// </remarks>
        public static BitmapSource Orient(BitmapSource source, ImageOrientation orientation)
        {
            // Null arguments throw rather than returning null, unlike TryLoad.
            ArgumentNullException.ThrowIfNull(source);
            ArgumentNullException.ThrowIfNull(orientation);

            // Returning the source untouched avoids wrapping an unrotated image in a
            // TransformedBitmap.
            if (orientation.IsIdentity)
                return source;

            var transform = new TransformGroup();

            // The flip is added before the rotation, so a transposed EXIF orientation mirrors
            // first and then turns.
            if (orientation.FlipHorizontal)
                transform.Children.Add(new ScaleTransform(-1, 1));

            if (orientation.RotationDegrees != 0)
                transform.Children.Add(new RotateTransform(orientation.RotationDegrees));

            // The transform is frozen before it is handed to the bitmap.
            transform.Freeze();

            var oriented = new TransformedBitmap(source, transform);
            if (oriented.CanFreeze)
                oriented.Freeze();
            return oriented;
        }
    }
}
