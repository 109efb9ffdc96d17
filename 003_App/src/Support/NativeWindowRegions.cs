using System.Runtime.InteropServices;

namespace Support;

/// <summary>
/// Window regions of the native video hosts. At rest a host gets a region only for its rounded
/// bottom corners; while regions are enabled (during a window resize, when the video child keeps
/// its old size) every host is clipped to its current size, square or rounded.
/// </summary>
internal static class NativeWindowRegions
{
    private const int RgnOr = 2;

    private static bool enabled;

    /// <summary>The last size and radius of each host, to re-apply when the mode changes.</summary>
    private static readonly Dictionary<nint, (int Width, int Height, double Radius)> hosts = new();

    /// <summary>
    /// Clips the window to width x height device pixels with its bottom corners rounded by
    /// <paramref name="radius"/> device pixels (0 for square corners).
    /// </summary>
    internal static void ApplyRoundRegion(nint hwnd, int width, int height, double radius)
    {
        if (hwnd == 0)
            return;
        hosts[hwnd] = (width, height, radius);
        Apply(hwnd, width, height, radius);
    }

    internal static void SetRegionsEnabled(bool value)
    {
        if (enabled == value)
            return;
        enabled = value;
        foreach (var (hwnd, (width, height, radius)) in hosts.ToArray())
        {
            if (!IsWindow(hwnd))
            {
                hosts.Remove(hwnd);
                continue;
            }
            // Only square hosts change: rounded ones keep their region in both modes.
            if (radius <= 0)
                Apply(hwnd, width, height, radius);
        }
    }

    private static void Apply(nint hwnd, int width, int height, double radius)
    {
        if (radius <= 0 && !enabled)
        {
            SetWindowRgn(hwnd, 0, true);
            return;
        }
        nint region = CreateRectRgn(0, 0, width, height);
        if (radius > 0)
        {
            int r = (int)Math.Round(radius);
            // The round rectangle rounds all four corners; OR-ing the upper part back in keeps
            // the top corners square.
            nint round = CreateRoundRectRgn(0, 0, width + 1, height + 1, 2 * r, 2 * r);
            nint top = CreateRectRgn(0, 0, width, Math.Max(0, height - r));
            CombineRgn(region, round, top, RgnOr);
            DeleteObject(round);
            DeleteObject(top);
        }
        // The system owns the region once SetWindowRgn succeeds.
        if (SetWindowRgn(hwnd, region, true) == 0)
            DeleteObject(region);
    }

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(nint hwnd, nint region, bool redraw);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hwnd);

    [DllImport("gdi32.dll")]
    private static extern nint CreateRectRgn(int left, int top, int right, int bottom);

    [DllImport("gdi32.dll")]
    private static extern nint CreateRoundRectRgn(int left, int top, int right, int bottom, int widthEllipse, int heightEllipse);

    [DllImport("gdi32.dll")]
    private static extern int CombineRgn(nint destination, nint first, nint second, int mode);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);
}
