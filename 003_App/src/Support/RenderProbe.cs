/*
 * Detects a window whose hardware-rendered content does not show up on screen and switches the
 * whole process to software rendering, and adds a support button at the end of a status line.
 * MonitorAsync hooks display-setting changes and window activation to CheckAsync. CheckAsync waits
 * through a list of delays and asks IsWindowRendered, which compares how white a screen capture of
 * the element is with how white the element's own rendering is. A static timestamp shared by all
 * checks throttles the unforced ones. ButtonAdorner keeps itself in an attached property on its
 * TextBlock and widens the line's right padding to make room for the button, restoring the padding
 * on detach.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CaltaRio.App;

namespace Support
{

    /// <summary>
    /// Detects a window whose hardware-rendered content does not reach the screen
    /// and switches the process to software rendering.
    /// </summary>
    internal static class RenderProbe
    {
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern nint GetForegroundWindow();
        [DllImport("user32.dll", EntryPoint = "WindowFromPoint")]
        private static extern nint WindowFromPoint(ScreenPoint point);
        /// <summary>
        /// GetAncestor with GA_ROOT maps whatever child window lies under a point to its top-level
        /// window, so it can be compared with this window's handle.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetAncestor")]
        private static extern nint GetAncestor(nint hWnd, uint gaFlags);

        /// <summary>Command-line switch or environment value that turns the probe off.</summary>
        public static bool IsEnvironmentExcluded(string[] args) =>
            args.Contains(Localization.StringTable.aeO()) || Environment.GetEnvironmentVariable(Localization.StringTable.aeo()) == Localization.StringTable.dt();

        /// <summary>True once the process renders in software.</summary>
        public static bool Software => RenderOptions.ProcessRenderMode == RenderMode.SoftwareOnly;

        /// <summary>
        /// Shared by every window and caller. MinValue lets the first check pass the 20-second
        /// throttle.
        /// </summary>
        static DateTime _lastCheck = DateTime.MinValue;

        /// <summary>
        /// Checks the window after startup, again after display settings change and whenever it is activated.
        /// </summary>
        public static async Task MonitorAsync(
            Window window, FrameworkElement element, Action<string> report)
        {
            // Nothing is subscribed once software rendering is on, since the switch is one-way,
            // nor when the command line or the environment turns the probe off.
            if (Software || IsEnvironmentExcluded(Environment.GetCommandLineArgs()))
                return;
            // The handler calls BeginInvoke so the check runs on the window's dispatcher. Forced
            // checks run 1.5 s and then 4 s more after each settings change.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += (_, _) => window.Dispatcher.BeginInvoke(() => CheckAsync(window, element, report, [1500, 4000], true));
            // Not forced, so an activation within 20 s of any earlier check, including the startup
            // one, does nothing.
            window.Activated += async (_, _) => await CheckAsync(window, element, report, [1500], false);
            // Delays are awaited one after another, so the startup checks fall about 2, 5 and 11
            // seconds after this call.
            await CheckAsync(window, element, report, [2000, 3000, 6000], true);
        }

        /// <param name="window">Window to check.</param>
        /// <param name="element">Content whose rendering is compared with the screen.</param>
        /// <param name="report">Receives the message shown after switching to software rendering.</param>
        private static async Task CheckAsync(Window window, FrameworkElement element, Action<string> report,
            int[] delays, bool force = false)
        {
            // `!force && …` binds tighter than `||`, so force skips only the throttle and never
            // the Software test. The timestamp is set before any waiting, so a check that is still
            // running also blocks unforced checks.
            if (Software || !force && DateTime.UtcNow - _lastCheck < TimeSpan.FromSeconds(20)) return;
            _lastCheck = DateTime.UtcNow;
            foreach (var delay in delays)
            {
                await Task.Delay(delay);
                // The window may have closed during the delay.
                if (Software || !window.IsLoaded) return;
                var rendered = IsWindowRendered(window, element);
                // An undecided result moves on to the next delay. If every attempt is undecided,
                // the render mode stays unchanged.
                if (!rendered.HasValue) continue;
                if (rendered.Value) return;
                // The switch applies to the whole process and is one-way, because each entry point
                // returns early once Software is true.
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
                CaltaRio.App.App.Audit.Record(Localization.StringTable.aXj(), Localization.StringTable.aXK(), null, null, null, null);
                report(Localization.StringTable.aXk());
                return;
            }
        }

        /// <summary>
        /// Null when the check cannot decide; false when the screen under the window is almost
        /// entirely white although the rendered content is not.
        /// </summary>
        internal static bool? IsWindowRendered(Window window, FrameworkElement view)
        {
            if (window.WindowState == WindowState.Minimized || !view.IsVisible) return null;
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero) return null;
            // A window that is not in the foreground may be covered, so its screen pixels would
            // not show its own content.
            if (GetForegroundWindow() != handle) return null;
            if (ScreenProbe.GetElementArea(view) is not { } area)
                return null;
            // Samples three points along the vertical middle. For an area of 1000×600 at
            // (200,100), the points are (300,400), (700,400) and (1100,400). If any of them
            // belongs to another top-level window, the window is overlapped and the check gives
            // up.
            foreach (var (x, y) in new[] { (0.1, 0.5), (0.5, 0.5), (0.9, 0.5) })
            {
                const uint GA_ROOT = 2;
                if (GetAncestor(WindowFromPoint(new ScreenPoint(
                    area.X + (int)(area.Width * x), area.Y + (int)(area.Height * y))), GA_ROOT) != handle) return null;
            }
            if (ScreenProbe.CaptureArea(area) is not { } screen) return null;
            // The bitmap is sized in device pixels. An ActualWidth of 500 at DpiScaleX 1.5 gives
            // 750, and Math.Max keeps a zero-sized element at 1.
            var dpi = VisualTreeHelper.GetDpi(view);
            var bitmap = new RenderTargetBitmap(Math.Max(1, (int)(view.ActualWidth * dpi.DpiScaleX)),
                Math.Max(1, (int)(view.ActualHeight * dpi.DpiScaleY)), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bitmap.Render(view);
            // Pbgra32 uses 4 bytes per pixel, so the stride is the width times 4.
            var pixels = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
            bitmap.CopyPixels(pixels, bitmap.PixelWidth * 4, 0);
            var renderedWhite = Bility(pixels, true);
            var screenWhite = Bility(screen, false);
            // When the content is itself mostly white, a white screen proves nothing. Otherwise, a
            // screen that is at least 97% white means the content did not reach it.
            if (renderedWhite > 0.85) return null;
            return screenWhite < 0.97;
        }

        /// <summary>
        /// Treats the array as 4-byte pixels and tests every fourth pixel. A pixel counts as white
        /// when its first three bytes are all above 245. With 400 bytes, i runs from 0 to 384,
        /// giving 25 samples; 24 white samples give 0.96. With hatch set, translucent samples still
        /// count toward the total.
        /// </summary>
        static double Bility(byte[] d, bool hatch)
        {
            int n = 0, total = 0;
            for (int i = 0; i + 3 < d.Length; i += 16 /* every fourth pixel */)
            {
                total++;
                if (hatch && d[i + 3] < 200) continue; // translucent pixels are not counted as white
                if (d[i] > 245 && d[i + 1] > 245 && d[i + 2] > 245) n++;
            }
            return total == 0 ? 0 : (double)n / total;
        }

        /// <summary>Win32 POINT in screen coordinates.</summary>
        private readonly struct ScreenPoint(int x, int y)
        {
            /// <summary>
            /// Two ints in declaration order, passed by value where WindowFromPoint expects a
            /// POINT.
            /// </summary>
            public readonly int X = x, Y = y;
        }
    }

    /// <summary>
    /// Inline button at the end of a status line that submits the line's text to support.
    /// </summary>
    internal sealed class ButtonAdorner : Adorner
    {
        /// <summary>
        /// Holds the adorner on its TextBlock, so later AttachTo calls find and reuse it instead of
        /// stacking another one.
        /// </summary>
        private static readonly DependencyProperty AdornerProperty = DependencyProperty.RegisterAttached(Localization.StringTable.eJ(), typeof(ButtonAdorner), typeof(ButtonAdorner));
        private const double ButtonMargin = 8;
        private readonly VisualCollection visuals; private readonly Button button; private readonly TextBlock line;
        /// <summary>
        /// padding is the line's original padding. It is the base for each widening, so widths
        /// never accumulate, and Detach restores it.
        /// </summary>
        private readonly Thickness padding; private string lastText = Localization.StringTable.StringAt2(); private bool busy;

        private ButtonAdorner(TextBlock textLine) : base(textLine)
        {
            this.line = textLine; this.padding = textLine.Padding;
            button = new Button { Content = Localization.StringTable.aeP(), Padding = new Thickness(8, 0, 8, 0), Height = 22, MinHeight = 0, FontSize = 12, VerticalAlignment = VerticalAlignment.Top, Focusable = true };
            AutomationProperties.SetName(button, Localization.StringTable.aeP());
            button.Click += async delegate { await SubmitAsync(); };
            visuals = new VisualCollection(this) { button };
        }
        internal static void AttachTo(TextBlock textLine, bool show)
        {
            var existing = textLine.GetValue(AdornerProperty) as ButtonAdorner;
            // Hiding the button or clearing the text removes any existing adorner.
            if (!show || string.IsNullOrWhiteSpace(textLine.Text)) { existing?.Detach(); return; }
            if (existing != null) { existing.Update(textLine.Text); return; }
            var layer = AdornerLayer.GetAdornerLayer(textLine);
            // There is no adorner layer before the TextBlock is loaded. The one-shot Loaded
            // handler removes itself and re-evaluates with StatusText.ShouldReport rather than the
            // original show value.
            if (layer == null) { FrameworkElement element = textLine; RoutedEventHandler handler = null!; element.Loaded += handler = (s, e) => { element.Loaded -= handler; AttachTo(textLine, StatusText.ShouldReport(textLine)); }; return; }
            var adorner = new ButtonAdorner(textLine);
            textLine.SetValue(AdornerProperty, adorner);
            layer.Add(adorner);
            // Detach removes this subscription again.
            textLine.IsVisibleChanged += adorner.OnVisibleChanged;
            adorner.Update(textLine.Text);
        }
        private void Update(string text)
        {
            // Unchanged text keeps the current state, including a button disabled after a
            // successful submit. New text resets the button for a fresh submit.
            if (text == this.lastText) return;
            this.lastText = text; busy = false; button.Content = Localization.StringTable.aeP(); button.ToolTip = null; button.IsEnabled = true;
            button.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // An original right padding of 4 with a 90-wide button becomes 102, so the text wraps
            // before reaching the button.
            line.Padding = new Thickness(padding.Left, padding.Top, padding.Right + button.DesiredSize.Width + ButtonMargin, padding.Bottom);
            Visibility = line.IsVisible ? Visibility.Visible : Visibility.Collapsed;
            InvalidateMeasure(); InvalidateArrange();
        }
        private void Detach()
        {
            line.IsVisibleChanged -= OnVisibleChanged;
            line.ClearValue(AdornerProperty);
            line.Padding = padding;
            AdornerLayer.GetAdornerLayer(line)?.Remove(this);
        }
        private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) => Visibility = line.IsVisible ? Visibility.Visible : Visibility.Collapsed;
        private async Task SubmitAsync()
        {
            // Stops double submits. busy stays true after a ticket is returned, so the same text
            // cannot be sent again.
            if (busy) return;
            busy = true; var text = lastText;
            using (ButtonActivity.Begin(this.button, true))
            {
                var result = await SupportReporter.SubmitTextAsync(text, line);
                // If the text changed during the await, Update has already reset the button, so
                // this result is dropped.
                if (text != lastText) return;
                if (result.Ticket is { } ticket)
                {
                    this.button.Content = Localization.StringTable.ig() + ticket;
                    this.button.ToolTip = result.Message;
                }
                else
                {
                    busy = false;
                    this.button.ToolTip = result.Message;
                }
                var window = Window.GetWindow(line);
                if (window != null) StatusToast.Show(window, result.Message, result.Tone, null, null, false);
            }
            // Placed after the using block so it takes effect once the activity scope has been
            // disposed.
            if (this.button.Content is string content && content.StartsWith('✓'))
                this.button.IsEnabled = false;
        }
        protected override int VisualChildrenCount => visuals.Count;
        protected override Visual GetVisualChild(int index) => visuals[index];

        /// <summary>
        /// The adorner takes exactly the button's size.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            this.button.Measure(constraint);
            return this.button.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var size = this.button.DesiredSize;
            // FontSize 12 with LineSpacing 1.2 gives 14.4. A 22-high button is then offset by
            // (14.4 − 22) / 2 = −3.8 from the top padding, which centres it on the first line. The
            // x position places it just left of the original right padding, inside the widened
            // area, clamped at 0.
            var lineHeight = Math.Max(this.line.FontSize * this.line.FontFamily.LineSpacing, 1);
            this.button.Arrange(new Rect(new Point(
                Math.Max(0, this.line.ActualWidth - this.padding.Right - size.Width),
                this.line.Padding.Top + (lineHeight - size.Height) / 2), size));
            return finalSize;
        }
    }
}
