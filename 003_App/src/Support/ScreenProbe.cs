/*
 * Turns WPF elements into screen pixel rectangles, copies those rectangles off the screen through
 * GDI as top-down 32-bit BGRA buffers, and scores them by luminance. One-off checks grab two
 * frames directly. FrameRecorder instead polls a fixed 160x90 downscale on a background thread and
 * hands the timestamped frames to FrameSequence on Stop. FrameSequence measures motion,
 * low-contrast runs and reverting changes over fractional sub-rectangles, reusing cached per-step
 * difference scores, and can tile frames into a PNG.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace Support;
/// <summary>Captures screen areas of elements and compares the luminance of captured frames.</summary>
static class ScreenProbe
{
    public readonly record struct CaptureArea2(int X, int Y, int Width, int Height);
    public static CaptureArea2? GetElementArea(FrameworkElement e)
    {
        // PointToScreen needs the element attached to a PresentationSource, so detached or hidden
        // elements, or ones under 8 units on a side, yield null before any conversion.
        if (!e.IsVisible || PresentationSource.FromVisual(e) is null || e.ActualWidth < 8 || e.ActualHeight < 8) return null;
        var p = e.PointToScreen(new(0, 0)); var q = e.PointToScreen(new(e.ActualWidth, e.ActualHeight));
        var x = (int)Math.Round(p.X); var y = (int)Math.Round(p.Y);
        // Width and height come from the two converted corners, so they are screen pixels rather
        // than layout units; the 8-pixel minimum is checked again on that result.
        var a = new CaptureArea2(x, y, (int)Math.Round(q.X - p.X), (int)Math.Round(q.Y - p.Y));
        return a.Width >= 8 && a.Height >= 8 ? a : null;
    }
    // One-shot check: two frames taken a quarter second apart do not differ strongly.
    public static bool IsAreaStill(CaptureArea2 a) { var f1 = Grab(a, 160, 90); Thread.Sleep(250); var f2 = Grab(a, 160, 90); return f1 is not null && f2 is not null && Diff(f1, f2, 160, 90, new(0, 0, 1, 1)) <= 0.3; }
    // BGRA frame of the area at full size
    internal static byte[]? CaptureArea(CaptureArea2 a) => Grab(a, a.Width, a.Height);
    // Mean luminance difference of two full-size frames of the same area
    internal static double CompareArea(byte[] c1, byte[] c2, CaptureArea2 a) => Diff(c1, c2, a.Width, a.Height, new(0, 0, 1, 1));
    /// <summary>
    /// Stretches the area into a w x h bitmap and returns null when the copy or the read fails; the
    /// finally block releases the GDI handles on both paths.
    /// </summary>
    static byte[]? Grab(CaptureArea2 a, int w, int h)
    {
        var screen = GetDC(0);
        var dc = CreateCompatibleDC(screen);
        var bmp = CreateCompatibleBitmap(screen, w, h);
        var old = SelectObject(dc, bmp);
        try
        {
            SetStretchBltMode(dc, 3);
            // The source rectangle is in desktop screen coordinates; when w and h equal the area
            // size this is a plain copy.
            if (!StretchBlt(dc, 0, 0, w, h, screen, a.X, a.Y, a.Width, a.Height, SrcCopy)) return null;
            // The bitmap is deselected before GetDIBits reads it, since GetDIBits expects a bitmap
            // that is not selected into a DC.
            SelectObject(dc, old);
            // A negative height asks for top-down rows, so row 0 of the buffer is the top of the
            // area; 32 bits per pixel gives 4 bytes per pixel, blue, green, red, then a fourth
            // byte.
            var info = new BitmapInfoHeader { cbSize = Marshal.SizeOf<BitmapInfoHeader>(), width = w, height = -h, planes = 1, bitCount = 32 };
            var bits = new byte[w * h * 4];
            return GetDIBits(dc, bmp, 0, (uint)h, bits, ref info, 0) == 0 ? null : bits;
        }
        finally { SelectObject(dc, old); DeleteObject(bmp); DeleteDC(dc); ReleaseDC(0, screen); }
    }
    /// <summary>
    /// Weighted sum of the blue, green and red bytes at offset p; white gives 255, black 0.
    /// </summary>
    static double Lum(byte[] b, int p) => 0.114 * b[p] + 0.587 * b[p + 1] + 0.299 * b[p + 2];
    // Pixel rect of a 0..1 sub-area of a w x h frame
    static (int X0, int Y0, int X1, int Y1) Sub(Rect r, int w, int h)
    {
        // Edges are rounded to pixels and clamped so the end exceeds the start, with exclusive
        // ends; r = (0.5, 0, 0.25, 0.5) on 160x90 gives columns 80..119 and rows 0..44. An empty
        // or off-frame rect still covers one pixel.
        var x0 = Math.Clamp((int)Math.Round(r.Left * w), 0, w - 1);
        var y0 = Math.Clamp((int)Math.Round(r.Top * h), 0, h - 1);
        return (x0, y0, Math.Clamp((int)Math.Round(r.Right * w), x0 + 1, w), Math.Clamp((int)Math.Round(r.Bottom * h), y0 + 1, h));
    }
    /// <summary>
    /// Contrast is the population standard deviation of luminance over the sub-area, so a flat
    /// colour gives 0.
    /// </summary>
    static (double Mean, double Contrast) Stats(byte[] bits, int w, int h, Rect sub)
    {
        var (x0, y0, x1, y1) = Sub(sub, w, h);
        var ls = new List<double>((x1 - x0) * (y1 - y0));
        for (var y = y0; y < y1; y++) for (var x = x0; x < x1; x++) ls.Add(Lum(bits, (y * w + x) * 4));
        var mean = ls.Average();
        return (mean, Math.Sqrt(ls.Average(l => (l - mean) * (l - mean))));
    }
    /// <summary>
    /// Mean absolute per-pixel luminance change; both buffers must share the w x h layout. Sub
    /// yields at least one pixel, so the divisor is never zero.
    /// </summary>
    static double Diff(byte[] c1, byte[] c2, int w, int h, Rect sub)
    {
        var (x0, y0, x1, y1) = Sub(sub, w, h);
        double d = 0; var n = 0;
        for (var y = y0; y < y1; y++) for (var x = x0; x < x1; x++) { var p = (y * w + x) * 4; d += Math.Abs(Lum(c1, p) - Lum(c2, p)); n++; }
        return d / Math.Max(1, n);
    }
    const int SrcCopy = 0x00CC0020;
    [DllImport("user32.dll")] static extern nint GetDC(nint hWnd);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint hWnd, nint hdc);
    [DllImport("gdi32.dll")] static extern nint CreateCompatibleDC(nint hdc);
    [DllImport("gdi32.dll")] static extern nint CreateCompatibleBitmap(nint hdc, int w, int h);
    [DllImport("gdi32.dll")] static extern nint SelectObject(nint hdc, nint h);
    [DllImport("gdi32.dll")] static extern int SetStretchBltMode(nint hdc, int mode);
    [DllImport("gdi32.dll")] static extern bool StretchBlt(nint h, int x, int y, int cx, int cy, nint srcDc, int sx, int sy, int cw, int ch, int rop);
    [DllImport("gdi32.dll")] static extern int GetDIBits(nint hdc, nint hbm, uint start, uint lines, [Out] byte[] bits, ref BitmapInfoHeader info, uint colors);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint h);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(nint hdc);
    /// <summary>
    /// Passed by ref to GetDIBits, which takes the requested format from it; compression stays 0,
    /// the uncompressed format.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct BitmapInfoHeader { public int cbSize, width, height; public short planes, bitCount; public int compression, sizeImage, xPelsPerMeter, yPelsPerMeter, clrUsed, clrImportant; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] reserved; }
    /// <summary>Grabs a downscaled copy of a screen area on a background thread until stopped.</summary>
    internal sealed class FrameRecorder
    {
        /// <summary>
        /// FrameSequence reads every recorded buffer with these same sizes.
        /// </summary>
        public const int SampleWidth = 160, SampleHeight = 90;
        readonly CaptureArea2 area;
        readonly Thread thread;
        /// <summary>
        /// Volatile so the capture loop sees the write from Stop without taking a lock.
        /// </summary>
        volatile bool stop;
        /// <summary>
        /// The capture thread appends while Stop copies, so both touch the list only under
        /// lock(frames).
        /// </summary>
        readonly List<(double Ms, byte[] Bgra)> frames = [];
        public FrameRecorder(CaptureArea2 area)
        {
            this.area = area;
            // Recording starts as soon as the recorder is constructed; a background thread does
            // not keep the process alive.
            thread = new(Capture) { IsBackground = true, Name = "frame-recorder" };
            thread.Start();
        }
        void Capture()
        {
            // Timestamps are milliseconds since the loop began, so spacing depends on how long
            // each Grab takes; failed grabs are dropped, leaving a wider gap.
            var sw = Stopwatch.StartNew();
            while (!stop)
            {
                var bits = Grab(area, SampleWidth, SampleHeight);
                if (bits is not null) lock (frames) frames.Add((sw.Elapsed.TotalMilliseconds, bits));
                Thread.Sleep(1);
            }
        }
        public FrameSequence Stop()
        {
            // Waits at most three seconds; the snapshot below is a copy, so frames added
            // afterwards never reach the returned sequence.
            stop = true; thread.Join(3000);
            lock (frames) return new([.. frames]);
        }
    }
    /// <summary>Recorded frames with their timestamps, and measures over sub-areas of them.</summary>
    internal sealed record FrameSequence(IReadOnlyList<(double Ms, byte[] Bgra)> Frames)
    {
        const int W = FrameRecorder.SampleWidth, H = FrameRecorder.SampleHeight;
        /// <summary>
        /// One score array per distinct Rect value, filled by Diff on first use.
        /// </summary>
        readonly Dictionary<Rect, double[]> diffCache = [];
        /// <summary>
        /// Mean spacing between frames: 11 frames spanning 0 to 500 ms give 50.
        /// </summary>
        public double MsPerFrame => Frames.Count >= 2 ? (Frames[^1].Ms - Frames[0].Ms) / (Frames.Count - 1) : 0;
        // share of frame steps in which any of the rectangles changes
        public double MotionRatio(IReadOnlyList<Rect> rects) => Frames.Count >= 2 && rects.Count != 0 ? (double)Enumerable.Range(1, Frames.Count - 1).Count(i => rects.Any(q => Diff(q, i) > 0.5)) / (Frames.Count - 1) : 0;
        // longest run in which the rectangle's contrast stays below margin, and where it starts
        public (double Dur, double Start) LongestDarkRun(Rect rect, double margin)
        {
            // A frame counts as still here when its contrast inside rect is below margin.
            var s = Frames.Select(f => (f.Ms, still: ScreenProbe.Stats(f.Bgra, W, H, rect).Contrast < margin)).ToArray();
            // Requiring non-still frames at both ends means s[i - 1] exists whenever s[i] is
            // still, and every run closes.
            if (s.Length < 3 || s[0].still || s[^1].still) return (0, 0);
            double best = 0, gapStart = 0; double? start = null;
            // A run is timed from the last non-still frame before it to the first one after; times
            // 0, 10, 20, 30 with pattern F, T, T, F give (30, 0). Ties keep the earlier run.
            for (var i = 0; i < s.Length; i++)
                if (s[i].still) start ??= s[i - 1].Ms;
                else { if (start is { } st && s[i].Ms - st > best) { best = s[i].Ms - st; gapStart = st; } start = null; }
            return (best, gapStart);
        }
        // pairs of changing frames no more than maxEdge apart where the later frame matches the one before the first;
        // each with its start, duration and the smaller of the two change scores
        public List<(double Start, double Dur, double Diff)> FindChanges(Rect rect, double margin, double maxEdge)
        {
            var result = new List<(double Start, double Dur, double Diff)>();
            // Starts at 1 so frame i - 1 exists, and stops before the last frame so a later
            // partner j is possible.
            for (var i = 1; i < Frames.Count - 1; i++)
            {
                if (Diff(rect, i) <= margin) continue;
                for (var j = i + 1; j < Frames.Count && Frames[j].Ms - Frames[i].Ms <= maxEdge; j++)
                {
                    // A partner must itself change by more than margin and match frame i - 1
                    // within margin / 3, so the area returns to its earlier state. With margin 9,
                    // scores 20 at frame 5 and 15 at frame 7, and frame 7 within 3 of frame 4,
                    // this records (Ms5, Ms7 − Ms5, 15).
                    if (Diff(rect, j) <= margin || ScreenProbe.Diff(Frames[i - 1].Bgra, Frames[j].Bgra, W, H, rect) > margin / 3) continue;
                    result.Add((Frames[i].Ms, Frames[j].Ms - Frames[i].Ms, Math.Round(Math.Min(Diff(rect, i), Diff(rect, j)))));
                    // Resumes after j, so recorded pairs never overlap; without a partner the
                    // search moves on to i + 1.
                    i = j; break;
                }
            }
            return result;
        }
        // Scores every frame of a rectangle in one call, computed once and kept
        double Diff(Rect rect, int i)
        {
            // Entry i scores frames i - 1 against i; entry 0 is 0 so indexes line up with Frames.
            if (!diffCache.TryGetValue(rect, out var d)) diffCache[rect] = d = Enumerable.Range(1, Frames.Count - 1).Select(j => ScreenProbe.Diff(Frames[j - 1].Bgra, Frames[j].Bgra, W, H, rect)).Prepend(0).ToArray();
            return d[i];
        }
        // chosen frames as a PNG contact sheet, columns frames per row
        public void SaveContactSheet(string path, IEnumerable<(double Ms, byte[] Bgra)> chosen, int columns = 10)
        {
            var cs = chosen.ToArray(); if (cs.Length == 0) return;
            // Rows round up: 23 frames at 10 columns take 3 rows, a 1620x276 sheet.
            var rows = (cs.Length + columns - 1) / columns;
            const int gutter = 2;
            // Each cell adds a 2-pixel gutter on its right and bottom, left zero until the alpha
            // pass.
            var cellW = W + gutter;
            var cellH = H + gutter;
            var sheetW = columns * cellW;
            var sheetH = rows * cellH;
            var sheet = new byte[sheetW * sheetH * 4];
            for (var i = 0; i < cs.Length; i++)
            {
                // With 10 columns, frame 12 lands at x 324, y 92.
                var ox = i % columns * cellW;
                var oy = i / columns * cellH;
                // Copied row by row because the sheet's stride differs from a frame's.
                for (var y = 0; y < H; y++) Buffer.BlockCopy(cs[i].Bgra, y * W * 4, sheet, ((oy + y) * sheetW + ox) * 4, W * 4);
            }
            // every pixel opaque, the gutter included
            for (var i = 3; i < sheet.Length; i += 4) sheet[i] = 255;
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(BitmapSource.Create(sheetW, sheetH, 96, 96, PixelFormats.Bgra32, null, sheet, sheetW * 4)));
            // File.Create replaces any existing file at path.
            using var fs = File.Create(path);
            enc.Save(fs);
        }
    }
}
