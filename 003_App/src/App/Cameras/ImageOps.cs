using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.Cameras;

internal static class ImageOps
{
    /// <summary>
    /// OnLoad reads the whole stream before it is disposed, and Freeze lets the frame cross
    /// threads; only the first frame is used.
    /// </summary>
    public static BitmapSource DecodeImage(byte[] imageBytes) { using (MemoryStream stream = new MemoryStream(imageBytes)) { BitmapFrame frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0]; frame.Freeze(); return frame; } }
    /// <summary>
    /// Stretches width only; ratios within 3% of the target, or a zero height or aspect, return the
    /// input unchanged.
    /// </summary>
    public static BitmapSource ScaleToAspect(BitmapSource bitmap, double aspect) { if (aspect <= 0.0 || bitmap.PixelHeight == 0) return bitmap; double current = (double)bitmap.PixelWidth / (double)bitmap.PixelHeight; if (Math.Abs(current - aspect) / aspect < 0.03) return bitmap; TransformedBitmap scaled = new TransformedBitmap(bitmap, new ScaleTransform(aspect / current, 1.0d)); scaled.Freeze(); return scaled; }
    /// <summary>
    /// Only shrinks: scale is capped at 1, and Max(1, …) avoids dividing by a zero width.
    /// </summary>
    public static (byte[] Pixels, int Width, int Height) ToGrayscaleBytes(BitmapSource bitmap, int maxWidth) { double scale = Math.Min(1.0d, (double)maxWidth / (double)Math.Max(1, bitmap.PixelWidth)); FormatConvertedBitmap converted = new FormatConvertedBitmap(new TransformedBitmap(bitmap, new ScaleTransform(scale, scale)), PixelFormats.Gray8, null, 0.0d); int width = converted.PixelWidth, height = converted.PixelHeight; byte[] pixels = new byte[width * height]; converted.CopyPixels(pixels, width, 0); return (pixels, width, height); }
    /// <summary>
    /// When rounding leaves the scaled crop off target size, rows are copied into a zero-filled
    /// buffer of exactly targetWidth×targetHeight×3 bytes, truncating or padding.
    /// </summary>
    public static byte[] CropToBgrBytes(BitmapSource bitmap, Int32Rect region, int targetWidth, int targetHeight) { FormatConvertedBitmap converted = new FormatConvertedBitmap(new TransformedBitmap(new CroppedBitmap(bitmap, region), new ScaleTransform((double)targetWidth / (double)region.Width, (double)targetHeight / (double)region.Height)), PixelFormats.Bgr24, null, 0.0d); int width = converted.PixelWidth, height = converted.PixelHeight; int stride = width * 3; byte[] pixels = new byte[stride * height]; converted.CopyPixels(pixels, stride, 0); if (width == targetWidth && height == targetHeight) return pixels; byte[] result = new byte[targetWidth * targetHeight * 3]; for (int row = 0; row < Math.Min(height, targetHeight); row++) System.Buffer.BlockCopy(pixels, row * stride, result, row * targetWidth * 3, Math.Min(width, targetWidth) * 3); return result; }
}
