/*
 * Turns a flag image into a trimmed and scaled bitmap for display and caches each result.
 * PrepareFlagImage validates the input, crops it through removeTransparentPixels, then scales it
 * by a factor derived from the zoom setting. Both steps store their output in one dictionary under
 * one lock, keyed by the caller's hash, zoom and alpha threshold. Cropping finds the bounding box
 * of pixels above the alpha threshold, removes up to two near-white or transparent columns and
 * rows on the right and bottom, then one more pixel each way. Cached images are returned as the
 * same object to every caller and kept for the process lifetime.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

using LayoutIndicator.Forms;

namespace LayoutIndicator.App_Code.Helpers
{
    public class ImageHelper
    {
        /// <summary>
        /// Upper limit for width and height, checked on the source image and again on the scaled
        /// size.
        /// </summary>
        const int MaxFlagDimension = 4096;
        /// <summary>
        /// Zoom is clamped to -10..50, which gives raw scales 0.0..6.0 before MinFlagScale raises
        /// the low end to 0.25.
        /// </summary>
        const int MinFlagZoom = -10;
        const int MaxFlagZoom = 50;
        const double MinFlagScale = 0.25;
        /// <summary>
        /// Maximum number of white or transparent columns, and separately rows, that
        /// TrimWhiteBottomRightBorder may remove.
        /// </summary>
        const int MaxFlagBorderTrimPixels = 2;

        const int FlagVisualEdgeTrimPixels = 1;

        /// <summary>
        /// Each of R, G and B must be at least this value for a pixel to count as white border.
        /// </summary>
        const int WhiteBorderThreshold = 245;
        /// <summary>
        /// Holds both "crop:" and "scaled:" entries. The single lock object guards both public
        /// methods, and PrepareFlagImage re-enters it through removeTransparentPixels, which
        /// Monitor allows on the same thread.
        /// </summary>
        private static readonly Dictionary<string, Image> imageCache = new Dictionary<string, Image>();
        private static readonly object imageCacheLock = new object();

        /// <summary>
        /// Zoom 5 gives 1.5 and zoom 0 gives 1.0. Zoom -8 gives 0.2, which is raised to 0.25. Zoom
        /// 80 is clamped to 50 and gives 6.0.
        /// </summary>
        public static double GetFlagScale(int zoom) => Math.Max(MinFlagScale, 1d + (Math.Max(MinFlagZoom, Math.Min(MaxFlagZoom, zoom)) / 10d));

        public static Image PrepareFlagImage(Image source, string hash, int zoom, int minTransparency = 48)
        {
            lock (imageCacheLock)
            {
                ValidateSource(source, hash, minTransparency);
                int normalizedZoom = Math.Max(MinFlagZoom, Math.Min(MaxFlagZoom, zoom));
                // Putting the hash length first keeps key parts unambiguous even if the hash
                // contains colons. Because the zoom is normalised, zoom 60 and zoom 50 share one
                // entry.
                string cacheKey = string.Format("scaled:{0}:{1}:{2}:{3}", hash.Length, hash, normalizedZoom, minTransparency);
                if (imageCache.TryGetValue(cacheKey, out Image cachedImage))
                    return cachedImage;

                Image trimmedImage = removeTransparentPixels(source, hash, minTransparency);
                double scale = GetFlagScale(normalizedZoom);
                // Example: a 20x15 crop at zoom 5 gives 30x22.5, rounded away from zero to 30x23.
                // Max(1, ...) keeps every side at least one pixel, and the check below throws if a
                // side exceeds 4096.
                int width = Math.Max(1, (int)Math.Round(trimmedImage.Width * scale, MidpointRounding.AwayFromZero));
                int height = Math.Max(1, (int)Math.Round(trimmedImage.Height * scale, MidpointRounding.AwayFromZero));
                ValidateDimensions(width, height);

                // When the size is unchanged, as at zoom 0, the crop image itself is stored under
                // the scaled key too, so both entries hold one object.
                if (trimmedImage.Width == width && trimmedImage.Height == height)
                {
                    imageCache[cacheKey] = trimmedImage;
                    return trimmedImage;
                }

                Bitmap scaledImage = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                try
                {
                    using (Graphics graphics = Graphics.FromImage(scaledImage))
                    {
                        graphics.Clear(Color.Transparent);
                        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        graphics.DrawImage(trimmedImage, new Rectangle(0, 0, width, height));
                    }

                    imageCache[cacheKey] = scaledImage;
                    return scaledImage;
                }
                catch
                {
                    scaledImage.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Crops to the smallest box of pixels whose alpha is above minTransparency, then applies
        /// the bottom and right trims.
        /// </summary>
        public static Image removeTransparentPixels(Image source, string hash, int minTransparency = 48)
        {
            lock (imageCacheLock)
            {
                ValidateSource(source, hash, minTransparency);
                string cacheKey = string.Format("crop:{0}:{1}:{2}", hash.Length, hash, minTransparency);
                if (imageCache.TryGetValue(cacheKey, out Image cachedImage))
                    return cachedImage;

                // Copying into a Bitmap makes GetPixel available whatever Image type was passed.
                // The copy is disposed on exit, and the result takes its own pixel copies.
                using (Bitmap original = new Bitmap(source))
                {
                    int minX = original.Width;
                    int maxX = -1;
                    int minY = original.Height;
                    int maxY = -1;

                    for (int x = 0; x < original.Width; x++)
                    {
                        for (int y = 0; y < original.Height; y++)
                        {
                            // Pixels at or below the threshold (48 by default) are treated as
                            // transparent and do not widen the box.
                            if (original.GetPixel(x, y).A <= minTransparency)
                                continue;

                            if (x < minX) minX = x;
                            if (x > maxX) maxX = x;
                            if (y < minY) minY = y;
                            if (y > maxY) maxY = y;
                        }
                    }

                    // If no pixel passes, maxX stays -1, which is below minX, so the image is
                    // rejected.
                    if (maxX < minX || maxY < minY)
                        throw new InvalidOperationException(string.Format("Flag '{0}' has no pixels with alpha greater than {1}.", hash, minTransparency));

                    int width = maxX - minX + 1;
                    int height = maxY - minY + 1;
                    // Example: a 24x17 box whose last column and last row are white becomes 23x16,
                    // then 22x15 after the fixed edge trim.
                    TrimWhiteBottomRightBorder(original, ref minX, ref minY, ref width, ref height, minTransparency);
                    TrimBottomRightVisualEdge(ref width, ref height);
                    // Only the right and bottom edges move, so minX and minY stay put and the
                    // inclusive ends are recomputed from the new size.
                    maxX = minX + width - 1;
                    maxY = minY + height - 1;

                    Bitmap resultImage = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                    try
                    {
                        // Pixels are copied one by one, alpha included, into a fresh 32-bit ARGB
                        // image.
                        for (int x = minX; x <= maxX; x++)
                        for (int y = minY; y <= maxY; y++)
                        {
                            Color sourcePixel = original.GetPixel(x, y);
                            resultImage.SetPixel(x - minX, y - minY, sourcePixel);
                        }

                        imageCache[cacheKey] = resultImage;
                        return resultImage;
                    }
                    catch
                    {
                        resultImage.Dispose();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Runs before any cache lookup, so bad input throws even when a matching entry exists.
        /// </summary>
        static void ValidateSource(Image source, string hash, int minTransparency)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (string.IsNullOrEmpty(hash)) throw new ArgumentException("A flag cache key is required.", nameof(hash));
            if (minTransparency < 0 || minTransparency > 255) throw new ArgumentOutOfRangeException(nameof(minTransparency), "Alpha threshold must be between 0 and 255.");
            ValidateDimensions(source.Width, source.Height);
        }

        static void ValidateDimensions(int width, int height)
        {
            if (width < 1 || height < 1 || width > MaxFlagDimension || height > MaxFlagDimension)
                throw new ArgumentOutOfRangeException(nameof(width), string.Format("Flag dimensions {0}x{1} must be between 1 and {2} pixels.", width, height, MaxFlagDimension));
        }

        /// <summary>
        /// Always removes one more column and row, except that neither side goes below 1.
        /// </summary>
        static void TrimBottomRightVisualEdge(ref int width, ref int height)
        {
            width = Math.Max(1, width - FlagVisualEdgeTrimPixels);
            height = Math.Max(1, height - FlagVisualEdgeTrimPixels);
        }

        /// <summary>
        /// Columns are trimmed first; the row check then uses the already narrowed width. Each loop
        /// stops at the first line that is not removable, after two passes, or at size 1.
        /// </summary>
        static void TrimWhiteBottomRightBorder(Bitmap bitmap, ref int left, ref int top, ref int width, ref int height, int minTransparency)
        {
            for (int pass = 0; pass < MaxFlagBorderTrimPixels && width > 1 && IsRemovableColumn(bitmap, left + width - 1, top, height, minTransparency); pass++)
                width--;

            for (int pass = 0; pass < MaxFlagBorderTrimPixels && height > 1 && IsRemovableRow(bitmap, left, top + height - 1, width, minTransparency); pass++)
                height--;
        }

        static bool IsRemovableColumn(Bitmap bitmap, int x, int top, int height, int minTransparency)
        {
            for (int y = top; y < top + height; y++)
            if (!IsRemovableBorderPixel(bitmap.GetPixel(x, y), minTransparency))
                return false;
            return true;
        }

        static bool IsRemovableRow(Bitmap bitmap, int left, int y, int width, int minTransparency)
        {
            for (int x = left; x < left + width; x++)
            if (!IsRemovableBorderPixel(bitmap.GetPixel(x, y), minTransparency))
                return false;
            return true;
        }

        /// <summary>
        /// Example: (250,250,250) at full alpha is removable, (250,240,250) is not, and any pixel
        /// with alpha 48 or less is removable.
        /// </summary>
        static bool IsRemovableBorderPixel(Color color, int minTransparency)
        {
            return color.A <= minTransparency || (
                color.R >= WhiteBorderThreshold &&
                color.G >= WhiteBorderThreshold &&
                color.B >= WhiteBorderThreshold);
        }
    }
}
