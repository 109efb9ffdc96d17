/*
 * Bitmap helpers used around detection. They decode bytes into a frozen frame, stretch the width
 * to an aspect ratio, copy scaled pixels out as Gray8 or Bgr24 byte arrays, and pad a crop
 * rectangle by a margin. The bitmaps these helpers create are frozen, so they can be passed to
 * worker threads.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.Cameras;

internal static class ImageOps
{
    /// <summary>
    /// Only the first frame is used. OnLoad reads all pixels before the stream is disposed, and
    /// PreservePixelFormat keeps the source format so that later conversions pick the output
    /// format.
    /// </summary>
    public static BitmapSource DecodeImage(byte[] imageBytes) { using (MemoryStream stream = new MemoryStream(imageBytes)) { BitmapFrame frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0]; frame.Freeze(); return frame; } }
    /// <summary>
    /// Only the width is scaled, by aspect divided by the current ratio. Within 3% relative error
    /// the input is returned unchanged. Example: 1000×500 has ratio 2; asking for 1.5 gives an
    /// error of 0.33, so the width is scaled by 0.75 to 750×500.
    /// </summary>
    public static BitmapSource ScaleToAspect(BitmapSource bitmap, double aspect) { if (aspect <= 0.0 || bitmap.PixelHeight == 0) return bitmap; double current = (double)bitmap.PixelWidth / (double)bitmap.PixelHeight; if (Math.Abs(current - aspect) / aspect < 0.03) return bitmap; TransformedBitmap scaled = new TransformedBitmap(bitmap, new ScaleTransform(aspect / current, 1.0d)); scaled.Freeze(); return scaled; }
    /// <summary>
    /// Scales both axes by the same factor so the width fits maxWidth, and never enlarges: 1280
    /// wide with maxWidth 320 gives 0.25. Gray8 uses one byte per pixel, so the stride equals the
    /// width. A zero width counts as 1 so the division is defined.
    /// </summary>
    public static (byte[] Pixels, int Width, int Height) ToGrayscaleBytes(BitmapSource bitmap, int maxWidth) { double scale = Math.Min(1.0d, (double)maxWidth / (double)Math.Max(1, bitmap.PixelWidth)); FormatConvertedBitmap converted = new FormatConvertedBitmap(new TransformedBitmap(bitmap, new ScaleTransform(scale, scale)), PixelFormats.Gray8, null, 0.0d); int width = converted.PixelWidth, height = converted.PixelHeight; byte[] pixels = new byte[width * height]; converted.CopyPixels(pixels, width, 0); return (pixels, width, height); }
    /// <summary>
    /// Crops, scales each axis toward the target, and converts to three bytes per pixel in B, G, R
    /// order. If the converted size differs from the target, the rows are copied into a zeroed
    /// buffer of exactly targetWidth×targetHeight×3. Extra pixels are cut and missing ones stay
    /// zero, so callers can always index by the target size.
    /// </summary>
    public static byte[] CropToBgrBytes(BitmapSource bitmap, Int32Rect region, int targetWidth, int targetHeight) { FormatConvertedBitmap converted = new FormatConvertedBitmap(new TransformedBitmap(new CroppedBitmap(bitmap, region), new ScaleTransform((double)targetWidth / (double)region.Width, (double)targetHeight / (double)region.Height)), PixelFormats.Bgr24, null, 0.0d); int width = converted.PixelWidth, height = converted.PixelHeight; int stride = width * 3; byte[] pixels = new byte[stride * height]; converted.CopyPixels(pixels, stride, 0); if (width == targetWidth && height == targetHeight) return pixels; byte[] result = new byte[targetWidth * targetHeight * 3]; for (int row = 0; row < Math.Min(height, targetHeight); row++) System.Buffer.BlockCopy(pixels, row * stride, result, row * targetWidth * 3, Math.Min(width, targetWidth) * 3); return result; }
    /// <summary>
    /// The region widened by margin times its size on each side and clamped to the frame; no
    /// region means the whole frame. At least one pixel wide and high.
    /// </summary>
    public static Int32Rect FitRegion(BitmapSource bitmap, Int32Rect? region, double margin) { if (region is not Int32Rect r || r.Width <= 0 || r.Height <= 0) return new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight); int dx = (int)Math.Round(r.Width * margin), dy = (int)Math.Round(r.Height * margin); int x0 = Math.Clamp(r.X - dx, 0, bitmap.PixelWidth - 1), y0 = Math.Clamp(r.Y - dy, 0, bitmap.PixelHeight - 1); int x1 = Math.Clamp(r.X + r.Width + dx, x0 + 1, bitmap.PixelWidth), y1 = Math.Clamp(r.Y + r.Height + dy, y0 + 1, bitmap.PixelHeight); return new Int32Rect(x0, y0, x1 - x0, y1 - y0); }
}
