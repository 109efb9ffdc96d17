/*
 * Highlights occurrences of a search query inside TextBlocks by drawing an adorner over the
 * matched characters. The query is an inherited attached property, so setting it on a container
 * reaches descendant TextBlocks. OnSearchQueryChanged passes TextBlocks to Update, which creates
 * or removes a TextBlockTracker kept in a weak table. The tracker owns the HighlightAdorner and
 * its AdornerLayer: it attaches them on load, drops them on unload and invalidates them when the
 * text or size changes. The adorner gets match ranges from
 * DeviceDiscovery.SearchText.FindMatchRanges, maps them to screen rectangles through TextPointers
 * and repaints the matched text over a rounded background.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using App.Cameras;
using Localization;
using Playback;

namespace Support;

internal static class SearchHighlighter
{
    public static readonly DependencyProperty SearchQueryProperty;

    /// <summary>
    /// Weak keys let a TextBlock be collected without an explicit detach, and its tracker goes with
    /// it.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBlock, TextBlockTracker> Trackers;

    private static readonly DependencyPropertyDescriptor TextDescriptor;

    static SearchHighlighter()
    {
        // Inherits makes the value flow down the element tree, so the callback also fires for
        // descendant TextBlocks and not only for the element it is set on.
        SearchQueryProperty = DependencyProperty.RegisterAttached(
            StringTable.afD(),
            typeof(string),
            typeof(SearchHighlighter),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, OnSearchQueryChanged));
        Trackers = new ConditionalWeakTable<TextBlock, TextBlockTracker>();
        TextDescriptor = DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
        // These static subscriptions last as long as the class; they repaint highlights when the
        // SearchHighlight setting or the theme brushes read in OnRender may have changed.
        UserSettings.Changed += RefreshAll;
        ThemeManager.Changed += RefreshAll;
    }

    public static void SetSearchQuery(DependencyObject element, string query)
    {
        // Blank or whitespace queries are stored as null, which Update treats as no highlighting,
        // and it tears down the tracker.
        element.SetValue(SearchQueryProperty, string.IsNullOrWhiteSpace(query) ? null : query);
    }

    public static string GetSearchQuery(DependencyObject element)
    {
        return (string)element.GetValue(SearchQueryProperty);
    }

    private static void OnSearchQueryChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is TextBlock text)
        {
            Update(text);
        }
    }

    private static void Update(TextBlock text)
    {
        string query = GetSearchQuery(text);
        Trackers.TryGetValue(text, out TextBlockTracker? tracker);
        // A null query, or a TextBlock under an excluded ancestor, detaches and forgets any
        // existing tracker.
        if (query == null || IsExcluded(text))
        {
            if (tracker != null)
            {
                tracker.Detach();
                Trackers.Remove(text);
            }
            return;
        }
        // An existing tracker is reused on later query changes, so the event handlers are attached
        // only once per TextBlock.
        if (tracker == null)
        {
            tracker = new TextBlockTracker(text);
            Trackers.Add(text, tracker);
        }
        tracker.SetQuery(query);
    }

    private static bool IsExcluded(DependencyObject element)
    {
        // Walks up the visual parents. A DataGrid column header, text box or GridView column
        // header reached first excludes the TextBlock, while an ItemsControl reached first ends
        // the walk as not excluded. A TextBlock not yet in the visual tree has no parent and is
        // never excluded. The check runs only when Update runs.
        for (DependencyObject parent = VisualTreeHelper.GetParent(element); parent != null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is DataGridColumnHeader || parent is TextBoxBase || parent is GridViewColumnHeader)
            {
                return true;
            }
            if (parent is ItemsControl)
            {
                return false;
            }
        }
        return false;
    }

    internal static void RefreshAll()
    {
        // Refresh is queued at Loaded priority on each TextBlock's own dispatcher instead of
        // running inline.
        foreach ((TextBlock _, TextBlockTracker tracker) in Trackers)
        {
            tracker.ScheduleRefresh();
        }
    }

    /// <summary>
    /// Keeps one adorner in step with the TextBlock's life. The query is held here and read by the
    /// adorner through a closure, so changing it needs no new adorner.
    /// </summary>
    private sealed class TextBlockTracker
    {
        private readonly TextBlock textBlock;
        private HighlightAdorner? adorner;
        private AdornerLayer? layer;
        private bool listening;
        private string query;

        public TextBlockTracker(TextBlock text)
        {
            query = StringTable.StringAt2();
            textBlock = text;
            // SizeChanged stays hooked for the whole life of the tracker. The Text value-change
            // handler is registered on the descriptor, which holds it strongly, so it is switched
            // on and off with the load state.
            text.SizeChanged += OnTextChanged;
            text.Loaded += OnLoaded;
            text.Unloaded += OnUnloaded;
            if (text.IsLoaded)
            {
                SetListening(true);
            }
        }

        private void SetListening(bool listen)
        {
            // This guard makes repeated calls harmless and keeps the descriptor handler from being
            // added twice.
            if (listen == listening)
            {
                return;
            }
            if (listen)
            {
                TextDescriptor.AddValueChanged(textBlock, OnTextChanged);
            }
            else
            {
                TextDescriptor.RemoveValueChanged(textBlock, OnTextChanged);
            }
            listening = listen;
        }

        public void SetQuery(string value)
        {
            query = value;
            // Runs the load path directly, so a tracker that had no adorner layer yet, or whose
            // adorner was dropped, gets an adorner now if a layer exists.
            OnLoaded(null, null);
            adorner?.InvalidateVisual();
        }

        public void Detach()
        {
            textBlock.SizeChanged -= OnTextChanged;
            textBlock.Loaded -= OnLoaded;
            textBlock.Unloaded -= OnUnloaded;
            // With the events already unhooked, the unload path stops listening and removes the
            // adorner.
            OnUnloaded(null, null);
        }

        private void OnUnloaded(object? sender, RoutedEventArgs? e)
        {
            SetListening(false);
            if (adorner != null)
            {
                layer?.Remove(adorner);
            }
            adorner = null;
            layer = null;
        }

        public void OnTextChanged(object? sender, EventArgs e)
        {
            adorner?.InvalidateVisual();
        }

        public void ScheduleRefresh()
        {
            textBlock.Dispatcher.BeginInvoke(new Action(Refresh), DispatcherPriority.Loaded);
        }

        private void OnLoaded(object? sender, RoutedEventArgs? e)
        {
            // GetAdornerLayer returns null when no ancestor supplies an adorner layer; nothing is
            // attached then, and a later Loaded event or refresh tries again.
            AdornerLayer currentLayer = AdornerLayer.GetAdornerLayer(textBlock);
            if (currentLayer == null)
            {
                return;
            }
            SetListening(true);
            // An adorner already in the same layer is kept. If the layer differs, the old adorner
            // is removed and a new one is added to the current layer.
            if (adorner != null && currentLayer == layer)
            {
                return;
            }
            OnUnloaded(null, null);
            adorner = new HighlightAdorner(textBlock, () => query);
            currentLayer.Add(adorner);
            layer = currentLayer;
            // OnUnloaded above turned listening off, so it is switched back on here.
            SetListening(true);
        }

        private void Refresh()
        {
            OnLoaded(null, null);
            adorner?.InvalidateVisual();
        }
    }

    private sealed class HighlightAdorner : Adorner
    {
        private readonly TextBlock textBlock;
        private readonly Func<string> queryProvider;

        public HighlightAdorner(TextBlock text, Func<string> query) : base(text)
        {
            textBlock = text;
            queryProvider = query;
            // The overlay ignores hit testing, so mouse input reaches the TextBlock underneath.
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            string text = textBlock.Text;
            // Nothing is drawn while the setting is off, the text is empty or the TextBlock has no
            // width.
            if (!UserSettings.Current.SearchHighlight || string.IsNullOrEmpty(text) || textBlock.RenderSize.Width <= 0d)
            {
                return;
            }
            IReadOnlyList<(int, int)> matches = DeviceDiscovery.SearchText.FindMatchRanges(text, queryProvider());
            if (matches.Count == 0)
            {
                return;
            }
            Brush highlight = Application.Current.TryFindResource(StringTable.aHX()) as Brush ?? Brushes.Khaki;
            Brush foreground = Application.Current.TryFindResource(StringTable.aHx()) as Brush ?? Brushes.Black;
            var typeface = new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch);
            double pixelsPerDip = VisualTreeHelper.GetDpi(textBlock).PixelsPerDip;

            double MeasureWidth(string value) =>
                new FormattedText(value, CultureInfo.CurrentUICulture, textBlock.FlowDirection, typeface, textBlock.FontSize, foreground, pixelsPerDip)
                    .WidthIncludingTrailingWhitespace;

            // limit is the x position where highlighting stops. When trimming is on and the full
            // text measures wider than the rendered width plus half a pixel, the width of the
            // StringTable.Rf() text is taken off. For example, a width of 200, a text width of 260
            // and an Rf width of 12 give a limit of 188.
            double limit = textBlock.RenderSize.Width;
            if (textBlock.TextTrimming != TextTrimming.None && MeasureWidth(text) > limit + 0.5)
            {
                limit -= MeasureWidth(StringTable.Rf());
            }
            // This outer clip keeps all drawing inside the TextBlock's render bounds; it is popped
            // after the loop.
            drawingContext.PushClip(new RectangleGeometry(new Rect(new Point(0d, 0d), textBlock.RenderSize)));
            TextPointer?[] places = BuildPlaces(text.Length);
            foreach ((int start, int length) in matches)
            {
                foreach ((int from, int to, Rect rect) in EnumerateLineRects(places, start, length))
                {
                    // Segments that start at or past the limit are skipped. Others get a
                    // background one pixel wider on each side, cut at the limit: with Left 180,
                    // Width 20 and a limit of 188, the background starts at 179 and is 10 wide.
                    // The matched text is then redrawn in the foreground brush, clipped at the
                    // limit.
                    if (rect.Left >= limit)
                    {
                        continue;
                    }
                    var formatted = new FormattedText(text.Substring(from, to - from), CultureInfo.CurrentUICulture, textBlock.FlowDirection, typeface, textBlock.FontSize, foreground, pixelsPerDip);
                    var background = new Rect(rect.Left - 1d, rect.Top, Math.Min(rect.Width, limit - rect.Left) + 2d, rect.Height);
                    drawingContext.DrawRoundedRectangle(highlight, null, background, 2d, 2d);
                    drawingContext.PushClip(new RectangleGeometry(new Rect(rect.Left, rect.Top, Math.Max(0d, limit - rect.Left), rect.Height)));
                    drawingContext.DrawText(formatted, rect.TopLeft);
                    drawingContext.Pop();
                }
            }
            drawingContext.Pop();
        }

        /// <summary>
        /// Splits one match into runs, one per line. Each character's rect is the union of the
        /// forward rect at its offset and the backward rect at the next offset. When a top differs
        /// from the current run's top by more than 0.5, the run is yielded as (start, end
        /// exclusive, rect) and a new run begins. A null pointer ends the enumeration, so
        /// characters that BuildPlaces left unmapped are not highlighted.
        /// </summary>
        private static IEnumerable<(int, int, Rect)> EnumerateLineRects(TextPointer?[] places, int startOffset, int span)
        {
            int? lineStart = null;
            Rect lineRect = Rect.Empty;
            int end = startOffset;
            for (int index = startOffset; index < startOffset + span && index + 1 < places.Length; index++)
            {
                TextPointer? pointer = places[index];
                if (pointer == null)
                {
                    yield break;
                }
                Rect charRect = Rect.Union(
                    pointer.GetCharacterRect(LogicalDirection.Forward),
                    places[index + 1]?.GetCharacterRect(LogicalDirection.Backward) ?? Rect.Empty);
                if (lineStart.HasValue && Math.Abs(charRect.Top - lineRect.Top) > 0.5)
                {
                    yield return (lineStart.Value, end, lineRect);
                    lineStart = null;
                    lineRect = Rect.Empty;
                }
                lineStart ??= index;
                lineRect.Union(charRect);
                end = index + 1;
            }
            if (lineStart.HasValue && !lineRect.IsEmpty)
            {
                yield return (lineStart.Value, end, lineRect);
            }
        }

        /// <summary>
        /// Maps each text offset from 0 to length to a TextPointer by walking content positions.
        /// Every offset inside a text run is stored, including the run's end. Non-text positions do
        /// not advance the offset. For runs "ab" and "cd", the first run fills 0 to 2 and the
        /// second fills 2 to 4, replacing entry 2 with the start of the second run. Entries no run
        /// reached stay null.
        /// </summary>
        private TextPointer?[] BuildPlaces(int length)
        {
            var places = new TextPointer?[length + 1];
            int offset = 0;
            for (TextPointer? pointer = textBlock.ContentStart; pointer != null && offset <= length; pointer = pointer.GetNextContextPosition(LogicalDirection.Forward))
            {
                if (pointer.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
                {
                    int run = pointer.GetTextRunLength(LogicalDirection.Forward);
                    for (int i = 0; i <= run && offset + i <= length; i++)
                    {
                        places[offset + i] = pointer.GetPositionAtOffset(i);
                    }
                    offset += run;
                }
            }
            return places;
        }
    }
}
