/*
 * Drives short entry and exit animations for WPF elements while the user's motion setting is on.
 * For a page change, the caller first calls BeginSnapshotTransition to photograph the leaving
 * elements into a GhostAdorner. It then attaches the new view, passes the new controls to
 * SetArriving, and disposes the Transition. Disposal queues Start, which fades the ghost out and
 * slides or zooms the arriving controls that sit under a captured rectangle. PrepareEnter handles
 * single popups such as context menus and combo box drop-downs. Three weak tables keyed by element
 * hold the saved opacity, an entry counter and the installed transform, so this state goes away
 * with the element.
 */
namespace App.Licensing;

using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using App.Cameras;
using CaltaRio.App;
using Localization;

/// <summary>
/// Application-wide page transition runner. The view always appears in its
/// final layout, so nothing waits on the 140ms "show" animation; leaving
/// views are captured as bitmaps and fade out on their original rectangle so
/// the persisting parts of the chrome cross-fade.
/// </summary>
internal static class ElementMotion
{
    /// <summary>
    /// Shared by the ghost fade, the fade-in, the slide and the zoom, so every effect in one
    /// transition ends together.
    /// </summary>
    public static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(140);

    /// <summary>
    /// Read on each call, so changing the setting affects the next transition at once; when false,
    /// BeginSnapshotTransition returns null and PrepareEnter does nothing.
    /// </summary>
    public static bool Enabled => UserSettings.Current.MotionEffects;

    // Vertical distance of the entry slide.
    private const double RiseOffset = 8;

    /// <summary>
    /// Holds the local Opacity value, possibly UnsetValue, from before PrepareEnter set it to 0. An
    /// entry lives only until StartFadeIn removes it, so a second PrepareEnter in that window keeps
    /// the first saved value rather than the 0.
    /// </summary>
    private static readonly ConditionalWeakTable<UIElement, StrongBox<object>> OriginalOpacity =
        new ConditionalWeakTable<UIElement, StrongBox<object>>();
    /// <summary>
    /// Incremented by every PrepareEnter; a fade-in's Completed handler compares against it to tell
    /// whether it is still the latest entry.
    /// </summary>
    private static readonly ConditionalWeakTable<UIElement, StrongBox<int>> Generations =
        new ConditionalWeakTable<UIElement, StrongBox<int>>();
    /// <summary>
    /// Remembers the transform SetTransform installed, so CanOwnTransform can let a later animation
    /// replace it while refusing transforms set by anyone else.
    /// </summary>
    private static readonly ConditionalWeakTable<UIElement, Transform> OwnedTransforms =
        new ConditionalWeakTable<UIElement, Transform>();
    /// <summary>
    /// A zoom grows the element from 96% of its size to 100% over Duration.
    /// </summary>
    private const double ZoomFrom = 0.96;

    public enum Anchor
    {
        Centre,
        Top,
        Bottom,
    }

    /// <summary>
    /// Returned by BeginSnapshotTransition; nothing animates until Dispose, and a second Dispose
    /// does nothing.
    /// </summary>
    internal sealed class Transition : IDisposable
    {
        private readonly UIElement host;
        private readonly AdornerLayer layer;
        private readonly GhostAdorner ghost;
        private readonly UIElement[] leaving;
        private bool disposed;
        private UIElement[] arriving = Array.Empty<UIElement>();

        internal Transition(UIElement host, AdornerLayer layer, GhostAdorner photo, UIElement[] leaving)
        {
            this.host = host;
            this.layer = layer;
            this.ghost = photo;
            this.leaving = leaving;
        }

        /// <summary>Animates the newly rendered controls. Call after the view is attached.</summary>
        public void SetArriving(params UIElement[] arriving) => this.arriving = arriving;

        /// <summary>
        /// Until Start runs, the ghost stays on the adorner layer at full opacity over the captured
        /// rectangles.
        /// </summary>
        public void Dispose()
        {
            if (this.disposed)
                return;
            this.disposed = true;
            // Run once the arriving view has been laid out.
            this.host.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(this.Start));
        }

        private void Start()
        {
            // This fade has no FillBehavior.Stop, so the ghost holds at 0 instead of snapping back
            // to 1 before RemoveGhost runs.
            var fade = new DoubleAnimation(1, 0, ElementMotion.Duration) { EasingFunction = CreateEasing() };
            fade.Completed += this.RemoveGhost;
            this.ghost.BeginAnimation(UIElement.OpacityProperty, fade);

            // Distinct stops a control passed twice from getting two animations; arriving controls
            // always use the Centre anchor.
            foreach (var control in this.arriving.Distinct().Where(this.ShouldAnimate))
                ElementMotion.Animate(control, ElementMotion.Anchor.Centre);
        }

        private void RemoveGhost(object? aa, EventArgs ab) => this.layer.Remove(this.ghost);

        /// <summary>
        /// Animates only a visible control that was not itself leaving and lies inside a captured
        /// rectangle. BoundsIn gives Rect.Empty for controls outside the host, and Rect.Contains
        /// returns false for an empty rect, so those are skipped.
        /// </summary>
        private bool ShouldAnimate(UIElement aa) =>
            aa.IsVisible && !this.leaving.Contains(aa) && this.ghost.Intersects(ElementMotion.BoundsIn(this.host, aa));
    }

    /// <summary>
    /// Draws frozen bitmaps at host coordinates over the new view; hit testing is off so input
    /// reaches the live controls beneath.
    /// </summary>
    internal sealed class GhostAdorner : Adorner
    {
        private readonly (ImageSource Source, Rect Rect)[] parts;

        public GhostAdorner(UIElement host, (ImageSource Source, Rect Rect)[] parts) : base(host)
        {
            this.parts = parts;
            this.IsHitTestVisible = false;
            // Each bitmap is sized in device pixels for its rectangle, so nearest-neighbour draws
            // it 1:1 instead of resampling it.
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
        }

        /// <summary>
        /// Needs full containment, with one unit of slack for rounding. A part at (0,0,200,100)
        /// becomes (-1,-1,202,102), so a control at (0,0,200.5,100.4) still counts as covered.
        /// </summary>
        public bool Intersects(Rect aa) => this.parts.Any(part => Rect.Inflate(part.Rect, 1, 1).Contains(aa));

        protected override void OnRender(DrawingContext aa)
        {
            foreach (var (source, rect) in this.parts)
                aa.DrawImage(source, rect);
        }
    }

    /// <summary>
    /// Removing the animation on completion drops the clock and lets the property show its base
    /// value again, such as 1 for a scale or 0 for a translate.
    /// </summary>
    private static AnimationTimeline ClearOnCompleted(AnimationTimeline aa, IAnimatable ab, DependencyProperty ac)
    {
        aa.Completed += (_, _) => ab.BeginAnimation(ac, null);
        return aa;
    }

    private static EasingFunctionBase CreateEasing() => new CubicEase { EasingMode = EasingMode.EaseOut };

    /// <summary>
    /// Maps the element's own size into host coordinates, including any transforms between them;
    /// gives Rect.Empty for non-FrameworkElements and for elements outside the host.
    /// </summary>
    private static Rect BoundsIn(UIElement host, UIElement child) =>
        child is FrameworkElement element && host.IsAncestorOf(element)
            ? element.TransformToAncestor(host).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight))
            : Rect.Empty;

    /// <summary>
    /// Captures the leaving elements as bitmaps on the host's adorner layer and
    /// returns a transition that fades them out once disposed.
    /// </summary>
    public static Transition? BeginSnapshotTransition(UIElement host, params UIElement[] leaving)
    {
        // Null means no snapshot: motion is off, the host has no adorner layer, or no element
        // could be captured.
        if (!Enabled || AdornerLayer.GetAdornerLayer(host) is not { } layer)
            return null;

        var parts = leaving.Distinct().Select(child => CaptureSnapshot(host, child))
            .Where(part => part.HasValue).Select(part => part!.Value).ToArray();
        if (parts.Length == 0)
            return null;

        var photo = new GhostAdorner(host, parts);
        layer.Add(photo);
        // The full leaving array is passed, including uncaptured elements, so ShouldAnimate still
        // excludes all of them.
        return new Transition(host, layer, photo, leaving);
    }

    private static (ImageSource Source, Rect Rect)? CaptureSnapshot(UIElement host, UIElement child)
    {
        // Skips non-FrameworkElements, hidden elements, elements of 1 unit or less in either
        // dimension, and elements outside the host.
        if (child is not FrameworkElement element || !child.IsVisible ||
            element.ActualWidth <= 1 || element.ActualHeight <= 1 || !host.IsAncestorOf(element))
            return null;

        var dpi = VisualTreeHelper.GetDpi(element);
        var rect = new Rect(0, 0, element.ActualWidth, element.ActualHeight);
        var drawing = new DrawingVisual();
        // With absolute Viewbox and Viewport equal to the element's own bounds, the brush paints
        // the element unscaled at the origin; its position comes back later from BoundsIn.
        using (var dc = drawing.RenderOpen())
            dc.DrawRectangle(new VisualBrush(element) { Stretch = Stretch.None, ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = rect, ViewportUnits = BrushMappingMode.Absolute, Viewport = rect }, null, rect);

        // Converts layout units to device pixels: a 200×100 element at 150% scaling gives a
        // 300×150 bitmap at 144 PPI.
        var bitmap = new RenderTargetBitmap(
            (int)Math.Round(rect.Width * dpi.DpiScaleX),
            (int)Math.Round(rect.Height * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        // Freezing makes the bitmap immutable, so the adorner can keep drawing it after the source
        // element has changed or gone.
        bitmap.Freeze();
        return (bitmap, BoundsIn(host, element));
    }

    /// <summary>
    /// Hides the element and fades it in on the next layout pass, together
    /// with a slide or zoom from the given anchor.
    /// </summary>
    public static void PrepareEnter(UIElement? element, Anchor anchor)
    {
        // The null check follows the construction; the null-forgiving operator only silences the
        // compiler.
        var state = new EntryState { Element = element!, EntryAnchor = anchor };
        if (state.Element == null || !Enabled)
            return;

        state.generation = Generations.GetOrCreateValue(state.Element);
        state.generation.Value++;
        if (!OriginalOpacity.TryGetValue(state.Element, out _))
            OriginalOpacity.Add(state.Element, new StrongBox<object>(state.Element.ReadLocalValue(UIElement.OpacityProperty)));

        // Any running opacity animation is removed first, since it would otherwise hide the 0 set
        // next.
        state.Element.BeginAnimation(UIElement.OpacityProperty, null);
        state.Element.Opacity = 0;
        state.Element.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(state.StartFadeIn));
    }

    private static void Animate(UIElement element, Anchor anchor)
    {
        // MotionStyle.None skips only the slide or zoom; the fades still run.
        MotionStyle style = UserSettings.Current.MotionStyle;
        if (style == MotionStyle.None || !CanOwnTransform(element))
            return;

        if (style == MotionStyle.Zoom)
        {
            var scale = new ScaleTransform();
            // The zoom grows from the anchored edge: Top keeps the top centre fixed, Bottom the
            // bottom centre, and Centre the middle.
            element.RenderTransformOrigin = anchor switch
            {
                Anchor.Top => new Point(0.5, 0),
                Anchor.Bottom => new Point(0.5, 1),
                _ => new Point(0.5, 0.5),
            };
            SetTransform(element, scale);
            var zoomX = new DoubleAnimation(ZoomFrom, 1, Duration) { EasingFunction = CreateEasing(), FillBehavior = FillBehavior.Stop };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, ClearOnCompleted(zoomX, scale, ScaleTransform.ScaleXProperty));
            var zoomY = new DoubleAnimation(ZoomFrom, 1, Duration) { EasingFunction = CreateEasing(), FillBehavior = FillBehavior.Stop };
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, ClearOnCompleted(zoomY, scale, ScaleTransform.ScaleYProperty));
            return;
        }

        var shift = new TranslateTransform();
        SetTransform(element, shift);
        // A Top anchor slides down from -8 to 0; Centre and Bottom rise from +8 to 0.
        var rise = new DoubleAnimation(anchor == Anchor.Top ? -RiseOffset : RiseOffset, 0, Duration)
        {
            EasingFunction = CreateEasing(),
            FillBehavior = FillBehavior.Stop,
        };
        shift.BeginAnimation(TranslateTransform.YProperty, ClearOnCompleted(rise, shift, TranslateTransform.YProperty));
    }

    // An element's render transform may only be replaced when it is unset and
    // neutral, or when it is the one this class installed earlier.
    private static bool CanOwnTransform(UIElement element)
    {
        if (element.ReadLocalValue(UIElement.RenderTransformProperty) == DependencyProperty.UnsetValue &&
            element.RenderTransform.Value.IsIdentity)
            return true;
        return OwnedTransforms.TryGetValue(element, out var owned) && ReferenceEquals(owned, element.RenderTransform);
    }

    private static void SetTransform(UIElement element, Transform transform)
    {
        element.RenderTransform = transform;
        // AddOrUpdate replaces any earlier record, so only the latest installed transform counts
        // as owned.
        OwnedTransforms.AddOrUpdate(element, transform);
    }

    /// <summary>Honour WPF's legacy keys so app-owned combo/context popups also stop animating.</summary>
    public static void DisablePopupAnimations()
    {
        // Writing these keys into application resources sets PopupAnimation.None for menu, tooltip
        // and combo box popups.
        foreach (var key in new ResourceKey[]
        {
            SystemParameters.MenuPopupAnimationKey,
            SystemParameters.ToolTipPopupAnimationKey,
            SystemParameters.ComboBoxPopupAnimationKey,
        })
            Application.Current.Resources[key] = PopupAnimation.None;

        // Loaded and SizeChanged both call HookDropDown; because it detaches before attaching,
        // repeated calls leave one handler per box.
        EventManager.RegisterClassHandler(typeof(ComboBox), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((aa, _) => HookDropDown(aa)));
        EventManager.RegisterClassHandler(typeof(ComboBox), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler((aa, _) => HookDropDown(aa)));
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent,
            new RoutedEventHandler((aa, _) => PrepareEnter(aa as UIElement, Anchor.Top)));
    }

    /// <summary>
    /// A ComboBox's drop-down is a separate popup child; it enters from the top.
    /// </summary>
    private static void OnDropDownOpened(object? sender, EventArgs aa)
    {
        // Nothing happens when the box has no template, the template part is missing or not a
        // Popup, or the popup has no child.
        if (sender is ComboBox box && box.Template?.FindName(StringTable.aDt(), box) is Popup popup && popup.Child is { } child)
            PrepareEnter(child, Anchor.Top);
    }

    /// <summary>Attaches the drop-down handler to a combo box exactly once.</summary>
    internal static void HookDropDown(object? aa)
    {
        if (aa is not ComboBox box)
            return;
        box.DropDownOpened -= OnDropDownOpened;
        box.DropDownOpened += OnDropDownOpened;
    }

    private sealed class EntryState
    {
        public UIElement Element = null!;
        public StrongBox<int> generation = null!;
        public Anchor EntryAnchor;

        internal void StartFadeIn()
        {
            // If PrepareEnter ran twice before layout, the first StartFadeIn consumes the saved
            // opacity and later ones return here, so only one fade runs.
            if (!ElementMotion.OriginalOpacity.TryGetValue(this.Element, out var original))
                return;
            ElementMotion.OriginalOpacity.Remove(this.Element);
            // Restore only a local value; otherwise leave Opacity to its style.
            if (ReferenceEquals(original.Value, DependencyProperty.UnsetValue))
                this.Element.ClearValue(UIElement.OpacityProperty);
            else
                this.Element.SetValue(UIElement.OpacityProperty, original.Value);

            // Captures the counter at the start of this fade, for comparison in Completed.
            int counter = this.generation.Value;
            var fade = new DoubleAnimation(0, 1, ElementMotion.Duration) { EasingFunction = CreateEasing(), FillBehavior = FillBehavior.Stop };
            void Completed(object? aa, EventArgs ab)
            {
                // A newer entry on the same element owns the animation now.
                if (this.generation.Value == counter)
                    this.Element.BeginAnimation(UIElement.OpacityProperty, null);
            }
            fade.Completed += Completed;
            // The fade runs over the restored base value; FillBehavior.Stop and the Completed
            // clear hand control back to that value.
            this.Element.BeginAnimation(UIElement.OpacityProperty, fade);
            // The slide or zoom runs in step with the fade.
            ElementMotion.Animate(this.Element, this.EntryAnchor);
        }
    }
}
