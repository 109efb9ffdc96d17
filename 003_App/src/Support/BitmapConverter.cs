/*
 * Re-encodes bitmap bytes as JPEG at quality 90 and exposes a fixed list of supported file
 * extensions; input without the bitmap signature passes through as the same array.
 */
using System.IO;
using System.Windows.Media.Imaging;
using Localization;

namespace Support;

internal static class BitmapConverter
{
    public static readonly string[] SupportedExtensions = [StringTable.afb(), StringTable.afC(), StringTable.afc()];

    public static byte[] ConvertBmpToJpeg(byte[] data)
    {
        if (data.Length < 2 || data[0] != (byte)'B' || data[1] != (byte)'M')
        {
            return data;
        }
        // Only the first decoded frame is encoded, and OnLoad reads the whole stream while
        // decoding.
        BitmapFrame frame = BitmapDecoder.Create(new MemoryStream(data), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
        encoder.Frames.Add(frame);
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
