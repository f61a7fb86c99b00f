/*
 * Manages the avatar image files in a per-user local application data folder. A configured path is
 * used first, then the saved avatar.png, and finally a default picture copied out of the
 * application's embedded resources. It also loads bitmaps without holding their files open, clips
 * images to a circle and checks a bitmap for transparency. SaveCroppedAvatar turns the crop
 * window's viewport geometry back into a source-pixel rectangle and writes a square PNG.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxdaVia
{
    public static class AvatarHelper
    {
        public static readonly string AvatarDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxbeTra", "avatars");

        public static readonly string SavedAvatarPath = Path.Combine(AvatarDir, "avatar.png");
        public static readonly string DefaultAvatarPath = Path.Combine(AvatarDir, "default.png");

        private const string DefaultResourceName = "avatars/default_avatar.png";

        /// <summary>
        /// Rewrites default.png from the embedded resource on every call. Errors are swallowed, so
        /// the path comes back even if nothing was written; LoadAvatar then returns null for the
        /// missing file.
        /// </summary>
        public static string EnsureDefaultAvatar()
        {
            try
            {
                if (!Directory.Exists(AvatarDir)) Directory.CreateDirectory(AvatarDir);
                var res = Application.GetResourceStream(
                    new Uri("pack://application:,,,/" + DefaultResourceName));
                if (res != null)
                {
                    using (var src = res.Stream)
                    using (var dst = new FileStream(DefaultAvatarPath, FileMode.Create, FileAccess.Write))
                    {
                        src.CopyTo(dst);
                    }
                }
            }
            catch { }
            return DefaultAvatarPath;
        }

        public static string GetEffectiveAvatarPath(string configuredPath)
        {
            if (!string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath))
                return configuredPath;
            if (File.Exists(SavedAvatarPath))
                return SavedAvatarPath;
            return null;
        }

        /// <summary>
        /// If the configured or saved file exists but fails to decode, it falls back to the default
        /// instead of returning null.
        /// </summary>
        public static BitmapImage LoadEffectiveAvatar(string configuredPath)
        {
            var p = GetEffectiveAvatarPath(configuredPath);
            if (p != null)
            {
                var bmp = LoadAvatar(p);
                if (bmp != null) return bmp;
            }
            return LoadAvatar(EnsureDefaultAvatar());
        }

        public static BitmapImage LoadAvatar(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // IgnoreImageCache makes WPF reread the file, so a newly rewritten avatar.png at
                // the same path is shown instead of a cached copy. OnLoad releases the file after
                // decoding, and Freeze makes the bitmap immutable so it can be shared across
                // threads.
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }

        public static void ApplyCircleClip(Image image, double size)
        {
            // The ellipse fills a size-by-size square. For 64 it is centred at (32,32) with radius
            // 32.
            image.Clip = new EllipseGeometry(new Point(size / 2, size / 2), size / 2, size / 2);
        }

        public static void DeleteSavedAvatar()
        {
            try { if (File.Exists(SavedAvatarPath)) File.Delete(SavedAvatarPath); } catch { }
        }

        /// <summary>
        /// Quick check for whether the bitmap has any meaningful transparency (alpha &lt; threshold).
        /// Samples are downscaled for speed. Used to detect background-removed PNGs.
        /// </summary>
        public static bool HasTransparentPixels(BitmapSource source)
        {
            try
            {
                int w = source.PixelWidth, h = source.PixelHeight;
                if (w <= 0 || h <= 0) return false;

                double longEdge = Math.Max(w, h);
                // Downscales so the long edge is about 128 px but never upscales. Example:
                // 1024x512 gives scale 8 and a 128x64 sample, and 100x50 stays at 100x50.
                double scale = Math.Max(1.0, longEdge / 128.0);
                int sampleWidth = Math.Max(1, (int)(w / scale));
                int sampleHeight = Math.Max(1, (int)(h / scale));

                var scaler = new ScaleTransform((double)sampleWidth / w, (double)sampleHeight / h);
                var scaled = new TransformedBitmap(source, scaler);
                // Pbgra32 fixes the layout at 4 bytes per pixel with alpha last, which the stride
                // and the index arithmetic below rely on.
                var converted = new FormatConvertedBitmap(scaled, PixelFormats.Pbgra32, null, 0);

                int stride = sampleWidth * 4;
                var pixels = new byte[sampleHeight * stride];
                converted.CopyPixels(pixels, stride, 0);

                // Sample rows and columns at step sampleEvery, check alpha byte (index 3 within each 4-byte pixel)
                int sampleEvery = Math.Max(1, sampleWidth / 32);
                for (int y = 0; y < sampleHeight; y += sampleEvery)
                {
                    for (int x = 0; x < sampleWidth; x += sampleEvery)
                    {
                        int idx = y * stride + x * 4 + 3;
                        if (pixels[idx] < 240) return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        public static bool SaveCroppedAvatar(BitmapSource source, double editorSize, double circleRadius,
            double displayScale, double userScale, double panX, double panY, int outputSize)
        {
            try
            {
                if (!Directory.Exists(AvatarDir)) Directory.CreateDirectory(AvatarDir);

                double effective = displayScale * userScale;
                if (effective <= 0) return false;

                // Inverts the crop window's transform: pan in DIPs divided by the effective scale
                // gives source pixels, and the circle centre is the image centre minus that
                // offset.
                double circleCenterInSrcPxX = source.PixelWidth / 2.0 - panX / effective;
                double circleCenterInSrcPxY = source.PixelHeight / 2.0 - panY / effective;
                double circleRadiusInSrcPx = circleRadius / effective;

                // Example: 640x480 at effective 1.0 with panX 180, panY 0 gives centre (140,240)
                // and radius 140. That is cropX 0, cropY 100 and cropSize min(280, 640, 380) =
                // 280, scaled by 256/280.
                int cropX = (int)Math.Max(0, Math.Round(circleCenterInSrcPxX - circleRadiusInSrcPx));
                int cropY = (int)Math.Max(0, Math.Round(circleCenterInSrcPxY - circleRadiusInSrcPx));
                // The top-left is clamped at 0 and the size is limited by the right and bottom
                // edges. When the circle extends past the image, the square shrinks and is no
                // longer centred on it.
                int cropSize = (int)Math.Min(Math.Round(circleRadiusInSrcPx * 2), Math.Min(source.PixelWidth - cropX, source.PixelHeight - cropY));
                if (cropSize <= 0) return false;

                var cropped = new CroppedBitmap(source, new Int32Rect(cropX, cropY, cropSize, cropSize));
                var scaled = new TransformedBitmap(cropped,
                    new ScaleTransform((double)outputSize / cropSize, (double)outputSize / cropSize));

                // FileMode.Create overwrites any previous avatar.png. Any exception along the way
                // makes the method return false.
                using (var fs = new FileStream(SavedAvatarPath, FileMode.Create, FileAccess.Write))
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(scaled));
                    encoder.Save(fs);
                }
                return true;
            }
            catch { return false; }
        }
    }
}
