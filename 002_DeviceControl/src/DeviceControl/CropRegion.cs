using System;
using System.Runtime.InteropServices;

namespace DeviceControl
{
    /// <summary>The part of a decoded frame to draw: the frame shrunk by the zoom scale and moved by the
    /// offsets (-1 = left/top edge, 0 = centre, 1 = right/bottom edge), in pixels.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CropRegion
    {
        internal int Left;
        internal int Top;
        internal int Right;
        internal int Bottom;

        internal static CropRegion Create(int width, int height, double scale, double offsetX, double offsetY)
        {
            double zoom = Math.Max(1.0, scale);
            int w = Math.Max(1, (int)Math.Round(width / zoom));
            int h = Math.Max(1, (int)Math.Round(height / zoom));
            int left = (int)Math.Round((width - w) * (Math.Clamp(offsetX, -1.0, 1.0) + 1.0) / 2.0);
            int top = (int)Math.Round((height - h) * (Math.Clamp(offsetY, -1.0, 1.0) + 1.0) / 2.0);
            return new CropRegion { Left = left, Top = top, Right = left + w, Bottom = top + h };
        }
    }
}
