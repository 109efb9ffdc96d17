/*
 * Draws annotation parts, which are polygons and two-point lines, in 640×360 pixel space, together
 * with read-only outlines of other shapes that arrive in normalized form. Load supplies the parts
 * list, the active index, those other shapes and the editor flag, and it has to run before
 * anything useful appears. In editor mode, mouse and keyboard input changes the active part's
 * Points list in place. While a shape is still open the canvas raises Drawing, and it raises
 * Finished when a shape closes or a moved point is released. Each change calls InvalidateVisual,
 * and OnRender then redraws the whole canvas from this shared state.
 */
using System.Windows;
using WD = System.Windows.Data;
using W = System.Windows;
using WC = System.Windows.Controls;
using WM = System.Windows.Media;
using WI = System.Windows.Input;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using App.Licensing;
using D;
using Localization;
using Support;

namespace Annotation
{
    /// <summary>
    /// Transparent 640×360 overlay on the plan image: editor hit-test drawing and
    /// render-only shape display. The editor listens to the events and owns the data.
    /// </summary>
    internal sealed partial class AnnotationCanvas : AutomationHostElement
    {
        /// <summary>
        /// The same 640 and 360 also appear as literals in Clamp, OnRender, DrawLabel, DrawArrow,
        /// Shape and SetShape, so changing the canvas size means changing those places as well.
        /// </summary>
        public const double CanvasWidth = 640d;

        public const double CanvasHeight = 360d;

        private const double HandleRadius = 6d;

        /// <summary>
        /// Index into parts, or a value outside its range, in which case Current returns null and
        /// editor input is ignored.
        /// </summary>
        private int activeIndex;

        private bool isEditor;

        /// <summary>
        /// A frozen brush cannot be modified, so these shared static brushes can be reused across
        /// renders and threads.
        /// </summary>
        private static Brush Frozen(Color color)
        {
            SolidColorBrush result = new SolidColorBrush(color);
            result.Freeze();
            return result;
        }

        /// <summary>Editor-only: raised when a part finishes editing (auto-close or explicit).</summary>
        public event Action<int> Finished;

        public event Action Drawing;

        /// <summary>
        /// The editor owns these part objects, and the canvas changes their points and Closed flag
        /// directly instead of working on copies.
        /// </summary>
        private IReadOnlyList<AnnotationCanvas.AnnotationPart> parts = Array.Empty<AnnotationCanvas.AnnotationPart>();

        /// <summary>
        /// Shapes of the other parts, kept in normalized 0..1 coordinates. They are always drawn
        /// closed in the dim white style, and no input ever reaches them.
        /// </summary>
        private IReadOnlyList<(bool Line, IReadOnlyList<NormalizedPoint> Shape)> others = Array.Empty<(bool, IReadOnlyList<NormalizedPoint>)>();

        /// <summary>
        /// Index of the point being dragged with the mouse in a closed part; -1 means no drag is in
        /// progress.
        /// </summary>
        private int draggingIndex = -1;

        private readonly Crosshair crosshair = new Crosshair(640.0, 360.0);

        public AnnotationCanvas()
        {
            base.Width = 640.0;
            base.Height = 360.0;
            // The canvas must be focusable to receive OnKeyDown. The focus handlers below repaint
            // it so the crosshair appears or disappears.
            base.Focusable = true;
            System.Windows.Automation.AutomationProperties.SetName(this, StringTable.CanvasAutomationName());
            SetResourceReference(FrameworkElement.FocusVisualStyleProperty, SystemParameters.FocusVisualStyleKey);
            GotKeyboardFocus += HandleGotKeyboardFocus;
            LostKeyboardFocus += HandleLostKeyboardFocus;
        }

        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            if (!isEditor)
            {
                return;
            }

            // Keyboard editing mirrors the mouse: arrow-style keys move the crosshair, and Enter
            // either places a point or picks up and drops an existing one.
            AnnotationCanvas.AnnotationPart current = Current;
            if (current == null)
            {
                return;
            }

            if (crosshair.MoveByKey(e.Key))
            {
                // While a point is held, each crosshair move is written straight into that point,
                // so keyboard dragging updates the shape live.
                if (crosshair.Holding >= 0 && crosshair.Holding < current.Points.Count)
                {
                    current.Points[crosshair.Holding] = crosshair.Position;
                }
            }
            else if (e.Key == W.Input.Key.Enter)
            {
                if (current.Closed)
                {
                    // The second Enter on a closed part drops the held point and reports the edit.
                    // Only that step raises Finished.
                    if (crosshair.Holding >= 0)
                    {
                        crosshair.Holding = -1;
                        Finished?.Invoke(activeIndex);
                    }
                    else
                    {
                        // The first Enter on a closed part grabs the vertex nearest the crosshair
                        // within 30 pixels and snaps the crosshair to it. If no vertex is that
                        // close, nothing happens.
                        int nearest = crosshair.FindNearestPoint(current.Points, 30.0);
                        if (nearest >= 0)
                        {
                            crosshair.Holding = nearest;
                            crosshair.Position = current.Points[nearest];
                        }
                    }
                }
                else
                {
                    // A click count of 1 means Enter behaves like a single click, so it never
                    // triggers the double-click close.
                    AddPoint(current, crosshair.Position, 1);
                }
            }
            else if (e.Key == W.Input.Key.Space && !current.Line)
            {
                TryCloseCurrent();
            }
            else if (e.Key == W.Input.Key.Back && !current.Closed && current.Points.Count > 0)
            {
                // Backspace undoes only the last point of a shape that is still open. Closed
                // shapes must be cleared with ClearCurrent instead.
                current.Points.RemoveAt(current.Points.Count - 1);
                Drawing?.Invoke();
            }
            else
            {
                // Unhandled keys return before e.Handled is set, so they keep bubbling to other
                // handlers.
                return;
            }

            e.Handled = true;
            InvalidateVisual();
        }

        public int Active => activeIndex;

        public IReadOnlyList<AnnotationCanvas.AnnotationPart> Parts => parts;

        public AnnotationCanvas.AnnotationPart Current
        {
            get
            {
                if (activeIndex < 0 || activeIndex >= parts.Count)
                {
                    return null;
                }

                return parts[activeIndex];
            }
        }

        /// <summary>
        /// Only an editor with an open active part counts as drawing. Viewer mode never draws.
        /// </summary>
        public bool IsDrawing
        {
            get
            {
                if (isEditor)
                {
                    AnnotationCanvas.AnnotationPart current = Current;
                    return current != null && !current.Closed;
                }

                return false;
            }
        }

        public void Load(IReadOnlyList<AnnotationCanvas.AnnotationPart> parts, int active, IReadOnlyList<(bool, IReadOnlyList<NormalizedPoint>)> others, bool editor)
        {
            this.parts = parts;
            activeIndex = active;
            this.others = others;
            isEditor = editor;
            // A drag left over from earlier data would index into the new part's points, so it is
            // cancelled here.
            draggingIndex = -1;
            // The cross cursor signals that clicks will add points, and the arrow that they will
            // only pick existing points.
            base.Cursor = (IsDrawing ? W.Input.Cursors.Cross : W.Input.Cursors.Arrow);
            InvalidateVisual();
        }

        public void SetActive(int index)
        {
            activeIndex = index;
            base.Cursor = (IsDrawing ? W.Input.Cursors.Cross : W.Input.Cursors.Arrow);
            InvalidateVisual();
        }

        public void ClearCurrent()
        {
            AnnotationCanvas.AnnotationPart current = Current;
            if (current != null)
            {
                // Reopening the part puts it back into drawing mode. Drawing is raised rather than
                // Finished because the shape is now empty and open.
                current.Points.Clear();
                current.Closed = false;
                base.Cursor = W.Input.Cursors.Cross;
                InvalidateVisual();
                Drawing?.Invoke();
            }
        }

        public bool TryCloseCurrent()
        {
            AnnotationCanvas.AnnotationPart current = Current;
            // Lines never close here. They close on their own once a second point is added. A
            // polygon needs at least MinPoints points; with MinPoints 3 and two points placed, for
            // example, this returns false and nothing changes.
            if (current == null || current.Line || current.Closed || current.Points.Count < current.MinPoints)
            {
                return false;
            }

            current.Closed = true;
            base.Cursor = W.Input.Cursors.Arrow;
            InvalidateVisual();
            Finished?.Invoke(activeIndex);
            return true;
        }

        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!isEditor)
            {
                return;
            }

            AnnotationCanvas.AnnotationPart current = Current;
            if (current == null)
            {
                return;
            }

            // Focus is taken on click so the keyboard path and the crosshair become active right
            // after any mouse use.
            Focus();
            Point p = Clamp(e.GetPosition(this));
            e.Handled = true;
            // A vertex counts as hit within 9 pixels of the clamped click.
            int hit = current.Points.FindIndex((Point q) => (q - p).Length <= 9.0);
            if (current.Closed)
            {
                if (hit >= 0)
                {
                    draggingIndex = hit;
                    // Mouse capture keeps move and button-up events arriving even when the pointer
                    // leaves the canvas during the drag.
                    CaptureMouse();
                }
            }
            else
            {
                AddPoint(current, p, e.ClickCount);
            }
        }

        private void AddPoint(AnnotationCanvas.AnnotationPart part, Point point, int clickCount)
        {
            int hit = part.Points.FindIndex((Point q) => (q - point).Length <= 9.0);
            // A polygon closes on a double-click or on a click within 9 pixels of its first vertex
            // once MinPoints is reached. If TryCloseCurrent then refuses, for example on a
            // double-click with too few points, no point is added.
            if (!part.Line && (clickCount == 2 || (hit == 0 && part.Points.Count >= part.MinPoints)))
            {
                TryCloseCurrent();
            }
            else if (hit < 0)
            {
                part.Points.Add(point);
                // Lines finish automatically at their second point, and polygons at MaxPoints.
                // Hitting that limit closes the part directly instead of going through
                // TryCloseCurrent, whose rules would reject a line.
                if (part.Line ? (part.Points.Count == 2) : (part.Points.Count >= part.MaxPoints))
                {
                    part.Closed = true;
                    base.Cursor = W.Input.Cursors.Arrow;
                    InvalidateVisual();
                    Finished?.Invoke(activeIndex);
                }
                else
                {
                    InvalidateVisual();
                    Drawing?.Invoke();
                }
            }
        }

        protected override void OnMouseRightButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            if (isEditor)
            {
                AnnotationCanvas.AnnotationPart current = Current;
                // A right-click closes a polygon in progress and is ignored for lines.
                if (current != null && !current.Line)
                {
                    TryCloseCurrent();
                    e.Handled = true;
                }
            }
        }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            if (draggingIndex >= 0)
            {
                AnnotationCanvas.AnnotationPart current = Current;
                if (current != null)
                {
                    // The dragged vertex follows the pointer but is clamped, so it cannot leave
                    // the canvas.
                    current.Points[draggingIndex] = Clamp(e.GetPosition(this));
                    InvalidateVisual();
                }
            }
        }

        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            if (draggingIndex >= 0)
            {
                draggingIndex = -1;
                ReleaseMouseCapture();
                // Releasing a drag reports the edit just as closing a shape does.
                Finished?.Invoke(activeIndex);
            }
        }

        /// <summary>Clamped to the canvas: image pixels in, 0..1 normalized at the editor
        /// boundary (the saved shape and the overlay view are normalized).</summary>
        private static Point Clamp(Point point)
        {
            return new Point(Math.Clamp(point.X, 0.0, 640.0), Math.Clamp(point.Y, 0.0, 360.0));
        }

        protected override void OnRender(DrawingContext e)
        {
            // Painting the full canvas transparently makes every pixel hit-testable, since WPF
            // routes mouse input only to areas where something is rendered.
            e.DrawRectangle(Brushes.Transparent, (Pen)null, new Rect(0.0, 0.0, 640.0, 360.0));
            // Other shapes are drawn first, so the current parts appear on top of them. Their
            // normalized points are scaled back to pixels here.
            foreach (var (line, shape) in others)
            {
                DrawShape(e, shape.Select((NormalizedPoint q) => new Point(q.X * 640.0, q.Y * 360.0)).ToList(), line, closed: true, otherStroke, otherFill, 1.4);
            }
            for (int index = 0; index < parts.Count; index++)
            {
                AnnotationCanvas.AnnotationPart part = parts[index];
                if (part.Points.Count != 0)
                {
                    // In viewer mode every part is drawn highlighted. In the editor only the
                    // active part is.
                    bool highlighted = !isEditor || index == activeIndex;
                    DrawShape(e, part.Points, part.Line, part.Closed, highlighted ? activeStroke : inactiveStroke, highlighted ? activeFill : inactiveFill, highlighted ? 2.6 : 1.8);
                    if (isEditor && index == activeIndex)
                    {
                        foreach (Point point in part.Points)
                        {
                            e.DrawEllipse(Brushes.White, new Pen(activeStroke, 2.0), point, 6.0, 6.0);
                        }
                    }
                    if (part.Line && part.Points.Count >= 1)
                    {
                        for (int i = 0; i < part.Points.Count; i++)
                        {
                            // Line endpoints are labelled: index 0 gets the start label and every
                            // later point gets the end label. Each label is offset 8 pixels right
                            // and 20 pixels up from its point.
                            DrawLabel(e, (i == 0) ? StringTable.LineStartLabel() : StringTable.LineEndLabel(), part.Points[i] + new System.Windows.Vector(8.0, -20.0), highlighted ? activeStroke : inactiveStroke);
                        }
                    }
                    if (part.Line && part.Closed && part.Points.Count == 2)
                    {
                        (string, string, bool, bool)? tuple = GetDirectionNames(part);
                        if (tuple.HasValue)
                        {
                            (string, string, bool, bool) value = tuple.GetValueOrDefault();
                            DrawDirectionArrows(e, part, value);
                        }
                    }
                    // Polygon name labels are shown only when several parts share the canvas, and
                    // each is anchored near the first vertex.
                    if (parts.Count > 1 && part.Label.Length > 0 && !part.Line)
                    {
                        DrawLabel(e, part.Label, part.Points[0] + new System.Windows.Vector(-6.0, -22.0), highlighted ? activeStroke : inactiveStroke);
                    }
                }
            }
            // The crosshair is shown only while keyboard editing is possible.
            if (isEditor && base.IsKeyboardFocused)
            {
                crosshair.Draw(e);
            }
        }

        private static void DrawShape(DrawingContext e, List<Point> points, bool line, bool closed, Brush stroke, Brush fill, double thickness)
        {
            if (points.Count == 0)
            {
                return;
            }
            Pen pen = new Pen(stroke, thickness);
            // Lines and open polygons are drawn as plain segments with no fill. A single point has
            // no segment yet, so it is shown as a 3-pixel dot.
            if (line || !closed)
            {
                for (int i = 1; i < points.Count; i++)
                {
                    e.DrawLine(pen, points[i - 1], points[i]);
                }
                if (points.Count == 1)
                {
                    e.DrawEllipse(stroke, null, points[0], 3.0, 3.0);
                }
                return;
            }
            StreamGeometry streamGeometry = new StreamGeometry();
            using (StreamGeometryContext streamGeometryContext = streamGeometry.Open())
            {
                // The figure is both filled and closed, so the last vertex joins back to the
                // first.
                streamGeometryContext.BeginFigure(points[0], true, true);
                streamGeometryContext.PolyLineTo(points.Skip(1).ToList(), true, true);
            }
            streamGeometry.Freeze();
            e.DrawGeometry(fill, pen, streamGeometry);
        }

        private static void DrawLabel(DrawingContext e, string text, Point at, Brush border)
        {
            FormattedText formattedText = new FormattedText(text, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new Typeface(StringTable.LabelFontFamily()), 12.0, Brushes.White, 1.25);
            // Math.Max keeps each clamp's upper bound from dropping below 0. Math.Clamp throws
            // when min exceeds max, which would happen for text wider or taller than the canvas.
            Rect rect = new Rect(Math.Clamp(at.X, 0.0, Math.Max(0.0, 640.0 - formattedText.Width - 8.0)), Math.Clamp(at.Y, 0.0, Math.Max(0.0, 360.0 - formattedText.Height - 4.0)), formattedText.Width + 8.0, formattedText.Height + 4.0);
            e.DrawRoundedRectangle(labelBackground, new Pen(border, 1.0), rect, CornerRadiusThemes.GetCornerTopLeft(StringTable.LabelCornerKey()), CornerRadiusThemes.GetCornerTopLeft(StringTable.LabelCornerKey()));
            e.DrawText(formattedText, new Point(rect.X + 4.0, rect.Y + 2.0));
        }

        /// <summary>
        /// The two crossing directions of a line part (001's RuleConverters.LineDirections: both,
        /// negative to positive side, positive to negative side) as labels, and which of them the
        /// part's direction counts; null when the part has no line direction.
        /// </summary>
        private static (string, string, bool, bool)? GetDirectionNames(AnnotationCanvas.AnnotationPart part)
        {
            string[] directions = global::Devices.RuleConverters.LineDirections;
            // If the part's Direction is not one of the known values, null is returned and no
            // arrows are drawn.
            int index = Array.IndexOf(directions, part.Direction);
            if (index < 0)
            {
                return null;
            }
            // The first arrow crosses from the negative to the positive side of the line (the
            // side the perpendicular (-y, x) points to), the second back.
            return (global::Devices.RuleConverters.TranslateLabel(directions[1]), global::Devices.RuleConverters.TranslateLabel(directions[2]), index != 2, index != 1);
        }

        private static void DrawDirectionArrows(DrawingContext e, AnnotationCanvas.AnnotationPart part, (string OneName, string ZeroName, bool OneActive, bool ZeroActive) names)
        {
            Point point = part.Points[0];
            Point point2 = part.Points[1];
            System.Windows.Vector vector = point2 - point;
            // A zero-length vector would become NaN when normalized, so very short lines get no
            // arrows.
            if (vector.Length < 4.0)
            {
                return;
            }
            vector.Normalize();
            // The perpendicular is (-y, x), and both arrows are 44 pixels long and cross the line
            // at right angles. Example: endpoints (100,100) and (300,100) give midpoint (200,100)
            // and offset min(26, 200/4) = 26. The first arrow then runs from (226,78) to
            // (226,122), and the second from (174,122) to (174,78).
            System.Windows.Vector vector2 = new System.Windows.Vector(0.0 - vector.Y, vector.X);
            Point point3 = point + (point2 - point) / 2.0;
            // The offset pushes the two arrows apart along the line, but never by more than a
            // quarter of its length, so they stay on short lines.
            double offset = Math.Min(26.0, (point2 - point).Length / 4.0);
            DrawArrow(e, point3 + vector * offset - vector2 * 22.0, point3 + vector * offset + vector2 * 22.0, names.OneName, names.OneActive);
            DrawArrow(e, point3 - vector * offset + vector2 * 22.0, point3 - vector * offset - vector2 * 22.0, names.ZeroName, names.ZeroActive);
        }

        private static void DrawArrow(DrawingContext e, Point from, Point to, string text, bool active)
        {
            Brush brush = (active ? activeStroke : inactiveArrow);
            Pen pen = new Pen(brush, 3.0)
            {
                StartLineCap = System.Windows.Media.PenLineCap.Round,
                EndLineCap = System.Windows.Media.PenLineCap.Round
            };
            Pen pen2 = new Pen(new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), 5.5)
            {
                StartLineCap = System.Windows.Media.PenLineCap.Round,
                EndLineCap = System.Windows.Media.PenLineCap.Round
            };
            System.Windows.Vector vector = to - from;
            vector.Normalize();
            System.Windows.Vector vector2 = new System.Windows.Vector(0.0 - vector.Y, vector.X);
            // The two arrowhead barbs sit 9 pixels back from the tip and 6 pixels to either side.
            Point point = to - vector * 9.0 + vector2 * 6.0;
            Point point2 = to - vector * 9.0 - vector2 * 6.0;
            // The wider dark pen is drawn first and the coloured pen on top of it, which gives the
            // arrow an outline. Swapping the order would hide the colour.
            Pen[] array = new Pen[2] { pen2, pen };
            foreach (Pen pen3 in array)
            {
                e.DrawLine(pen3, from, to);
                e.DrawLine(pen3, to, point);
                e.DrawLine(pen3, to, point2);
            }
            FormattedText formattedText = new FormattedText(text, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new Typeface(StringTable.LabelFontFamily()), 13.0, Brushes.White, 1.25);
            Point point3 = to + vector * 10.0;
            // The label's centre sits 10 pixels past the tip and is shifted along the arrow by
            // half the box size, so the box lies beyond the tip instead of covering it. Pointing
            // straight down, for example, moves it down by half its height.
            Rect rect = new Rect(point3.X - formattedText.Width / 2.0 - 5.0 + vector.X * (formattedText.Width / 2.0 + 5.0), point3.Y - formattedText.Height / 2.0 - 2.0 + vector.Y * (formattedText.Height / 2.0 + 2.0), formattedText.Width + 10.0, formattedText.Height + 4.0);
            rect.X = Math.Clamp(rect.X, 0.0, Math.Max(0.0, 640.0 - rect.Width));
            rect.Y = Math.Clamp(rect.Y, 0.0, Math.Max(0.0, 360.0 - rect.Height));
            e.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(active ? (byte)200 : (byte)140, 20, 20, 24)), new Pen(brush, 1.0), rect, CornerRadiusThemes.GetCornerTopLeft(StringTable.LabelCornerKey()), CornerRadiusThemes.GetCornerTopLeft(StringTable.LabelCornerKey()));
            e.DrawText(formattedText, new Point(rect.X + 5.0, rect.Y + 2.0));
        }

        private static readonly Brush activeStroke = Frozen(Color.FromRgb(40, 220, 110));

        private static readonly Brush activeFill = Frozen(Color.FromArgb(56, 40, 220, 110));

        private static readonly Brush inactiveStroke = Frozen(Color.FromArgb(220, 120, 200, byte.MaxValue));

        private static readonly Brush inactiveFill = Frozen(Color.FromArgb(36, 120, 200, byte.MaxValue));

        private static readonly Brush otherStroke = Frozen(Color.FromArgb(150, byte.MaxValue, byte.MaxValue, byte.MaxValue));

        private static readonly Brush otherFill = Frozen(Color.FromArgb(24, byte.MaxValue, byte.MaxValue, byte.MaxValue));

        private static readonly Brush labelBackground = Frozen(Color.FromArgb(200, 20, 20, 24));

        private static readonly Brush inactiveArrow = Frozen(Color.FromArgb(160, 160, 160, 160));

        private void HandleGotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs args)
        {
            InvalidateVisual();
        }

        private void HandleLostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs args)
        {
            // A point held by the keyboard is let go on focus loss, so the next Enter picks a
            // vertex again instead of releasing one.
            crosshair.Holding = -1;
            InvalidateVisual();
        }

        public sealed class AnnotationPart
        {
            private readonly string label;

            /// <summary>
            /// Defaults to 0 when the constructor is not given a code.
            /// </summary>
            private readonly int code;

            private readonly bool line;

            private readonly int minPoints;

            private readonly int maxPoints;

            private readonly List<Point> points;

            private bool closed;

            private string kind;

            private string direction;

            public AnnotationPart(string label, bool line, int minPoints, int maxPoints, int code = 0)
            {
                this.label = label;
                this.code = code;
                this.line = line;
                this.minPoints = minPoints;
                this.maxPoints = maxPoints;
                points = new List<Point>();
                // Kind and Direction start from the same string-table value. Arrows appear only
                // once Direction matches one of the known line directions.
                kind = StringTable.StringAt2();
                direction = StringTable.StringAt2();
            }

            public string Label => label;

            public int Code => code;

            public bool Line => line;

            public int MinPoints => minPoints;

            public int MaxPoints => maxPoints;

            public List<Point> Points => points;

            public bool Closed
            {
                get
                {
                    return closed;
                }
                set
                {
                    closed = value;
                }
            }

            public string Kind
            {
                get
                {
                    return kind;
                }
                set
                {
                    kind = value;
                }
            }

            public string Direction
            {
                get
                {
                    return direction;
                }
                set
                {
                    direction = value;
                }
            }

            /// <summary>Normalized (0..1) polygon.</summary>
            public IReadOnlyList<NormalizedPoint> Shape
            {
                get
                {
                    // Each point is divided by the canvas size and clamped to 0..1. For example,
                    // the pixel point (320,180) becomes (0.5,0.5).
                    return Points.Select((Point q) => new NormalizedPoint(Math.Clamp(q.X / 640.0, 0.0, 1.0), Math.Clamp(q.Y / 360.0, 0.0, 1.0))).ToArray();
                }
            }

            public void SetShape(IReadOnlyList<NormalizedPoint> shape)
            {
                Points.Clear();
                Points.AddRange(shape.Select((NormalizedPoint q) => new Point(q.X * 640.0, q.Y * 360.0)));
                // Closed is inferred from the point count. A line is closed only with exactly two
                // points, and a polygon once it has at least MinPoints points. A shape loaded
                // below that count therefore stays open and can be drawn further.
                Closed = (Line ? (Points.Count == 2) : (Points.Count >= MinPoints));
            }
        }
    }
}
