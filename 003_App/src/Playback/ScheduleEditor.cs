/*
 * A weekly schedule editor built as a stack of three parts: a row of color presets, a 7-by-96
 * quarter-hour grid, and a row holding the summary text and bulk-edit buttons. One `cells` array
 * is decoded from the input string and edited in place, both by this class's buttons and by the
 * nested `TimeGrid`, which reads and writes `owner.cells` and `owner.selectedColor` directly.
 * `Value` re-encodes that array on every read. Edits finish through `Refresh`, which redraws the
 * grid, rebuilds the summary and raises `Changed`. During a mouse drag only the grid is redrawn,
 * and `Refresh` runs when the button is released.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Licensing;
using Localization;
using Support;

namespace Playback;

/// <summary>주간 일정 표 위젯. 드래그로 15분 칸에 고른 색을 칠하고,
/// 하루 복사·전체 채우기·전체 지우기 버튼과 선택한 요일의 요약 줄을 둔다.</summary>
internal sealed class ScheduleEditor : StackPanel
{
    /// <summary>
    /// Indexed as [day, quarter], and every loop here assumes 7 days and 96 quarters. Zero means
    /// empty. A nonzero value is a bit mask over bits 1, 2 and 4, and each set bit becomes one
    /// colored stripe in `GetBrush`.
    /// </summary>
    private readonly int[,] cells;
    private readonly TimeGrid grid;

    /// <summary>
    /// Raised only from `Refresh`, so a drag stroke raises it once, on release, and not once for
    /// each painted cell.
    /// </summary>
    public event System.Action? Changed;

    /// <summary>
    /// Nothing is cached: each read encodes the current state of `cells`.
    /// </summary>
    public string Value => Display.ScheduleCodec.EncodeText(cells);

    public ScheduleEditor(string value, bool hikvision)
    {
        // Created first because the `UpdateSummary` call near the end of the constructor writes to
        // it.
        summaryText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        selectedColor = 1;
        cells = Display.ScheduleCodec.DecodeText(value);
        // Finds the most common nonzero value. For example, 60 cells of 1 and 200 cells of 3 give
        // 3. With an all-empty schedule, `FirstOrDefault` yields 0, and since no preset has value
        // 0 the default of 1 stays selected.
        int dominantColor = cells.Cast<int>().Where(t => t != 0).GroupBy(t => t).OrderByDescending(t => t.Count()).Select(t => t.Key).FirstOrDefault();

        var presetPanel = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        // One branch offers two presets (values 1 and 2). The other offers five, where 3 and 6
        // combine two bits and draw as two stripes.
        var presets = hikvision
            ? new[] {(StringTable.ajZ(), 1), (StringTable.gu(), 2)}
            : new[] {(StringTable.ajZ(), 1), (StringTable.ajz(), 3), (StringTable.gV(), 2), (StringTable.aKA(), 4), (StringTable.aKa(), 6)};
        // The dominant value is adopted only when a preset matches it. A value such as 5 leaves
        // `selectedColor` at 1.
        if (presets.Any(k => k.Item2 == dominantColor)) selectedColor = dominantColor;
        presetPanel.Children.Add(new TextBlock { Text = StringTable.aKB(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        foreach (var (label, color) in presets)
        {
            // The swatch uses the same cached brush that the grid paints for this value, so the
            // legend matches the cells.
            var swatch = new System.Windows.Controls.Border { Width = 14, Height = 14, CornerRadius = CornerRadiusThemes.FindCornerRadius(StringTable.kV()), Margin = new Thickness(0, 0, 6, 0), Background = color == 0 ? Brushes.Transparent : ScheduleEditor.GetBrush(color), BorderThickness = new Thickness(1) };
            swatch.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, StringTable.fh());
            // The group name is suffixed with this instance's hash code, which keeps radio groups
            // from two editors in one window from unchecking each other.
            var radio = new System.Windows.Controls.RadioButton { GroupName = StringTable.aKb() + this.GetHashCode(), IsChecked = color == selectedColor, Margin = new Thickness(0, 0, 16, 0), VerticalContentAlignment = VerticalAlignment.Center, Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { swatch, new TextBlock { Text = label } } } };
            // Changing the preset only changes what later edits write. Existing cells stay as they
            // are.
            radio.Checked += (_, _) => selectedColor = color;
            presetPanel.Children.Add(radio);
        }
        Children.Add(presetPanel);

        grid = new TimeGrid(this);
        Children.Add(grid);

        var copyButton = new System.Windows.Controls.Button { Content = StringTable.aKC(), Margin = new Thickness(0, 0, 8, 0) }; copyButton.Click += OnCopyDayClick;
        var fillButton = new System.Windows.Controls.Button { Content = StringTable.aKc(), Margin = new Thickness(0, 0, 8, 0) }; fillButton.Click += OnFillClick;
        var clearButton = new System.Windows.Controls.Button { Content = StringTable.aEQ() }; clearButton.Click += OnClearClick;
        // Runs after `grid` is assigned, so the summary describes the grid's current day, which
        // starts at 0.
        UpdateSummary();

        Children.Add(new WrapPanel { Margin = new Thickness(0, 8, 0, 0), Children = { summaryText, copyButton, fillButton, clearButton } });
    }

    private readonly TextBlock summaryText;
    private int selectedColor;

    /// <summary>
    /// The order is redraw, then summary, then `Changed`, so a `Changed` handler that reads `Value`
    /// sees the finished edit.
    /// </summary>
    private void Refresh()
    {
        grid.InvalidateVisual();
        UpdateSummary();
        Changed?.Invoke();
    }

    private void UpdateSummary()
    {
        // The null-conditional falls back to day 0 if this is called before `grid` exists. Each
        // run gives a color, a start quarter and an end quarter. The renderer treats the end as
        // exclusive and draws a width of (end − start) cells.
        var ranges = Display.ScheduleCodec.GetRuns(cells, grid?.SelectedDay ?? 0);
        summaryText.Text = Display.ScheduleCodec.DayNames[grid?.SelectedDay ?? 0] + StringTable.StringAt297() + (ranges.Count == 0 ? StringTable.aKD() : string.Join(StringTable.md(), ranges.Select(r => ScheduleEditor.FormatQuarter(r.Item2) + StringTable.px() + ScheduleEditor.FormatQuarter(r.Item3))));
    }

    /// <summary>
    /// Multiplies the quarter by 15 minutes: quarter 34 becomes 510 minutes, which is 8 h 30.
    /// Quarter 96, the end-of-day boundary, returns its own string instead of a formatted time.
    /// </summary>
    private static string FormatQuarter(int quarter)
    {
        if (quarter >= 96)
            return StringTable.aKd();
        return TimeSpan.FromMinutes(quarter * 15).ToString(StringTable.kS(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Maps each color mask to a frozen brush. The cache is emptied whenever `ThemeManager.Version`
    /// changes, because the colors come from application resources.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, System.Windows.Media.Brush> brushCache = new();
    /// <summary>
    /// Starts at -1 so the first call always runs the version check and clear.
    /// </summary>
    private static int brushCacheVersion = -1;

    private static System.Windows.Media.Brush GetBrush(int color)
    {
        if (brushCacheVersion != ThemeManager.Version) { brushCache.Clear(); brushCacheVersion = ThemeManager.Version; }
        if (brushCache.TryGetValue(color, out var cached)) return cached;
        // Collects one resolved color for each set bit, in the order 1, 2, 4. For example, mask 6
        // yields the bit-2 color followed by the bit-4 color.
        var colors = (from entry in new (int bit, System.Windows.Media.Color color)[] {(1, ResolveColor(StringTable.aHY())), (2, ResolveColor(StringTable.aha())), (4, ResolveColor(StringTable.ahD()))} where (color & entry.bit) != 0 select entry.color).ToArray();
        var brush = new System.Windows.Media.LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        // Two stops per color at both edges of its band give hard-edged stripes instead of a
        // blend. With three colors the bands are 0–1/3, 1/3–2/3 and 2/3–1, running top to bottom.
        for (var index = 0; index < colors.Length; index++) { brush.GradientStops.Add(new GradientStop(colors[index], (double)index / colors.Length)); brush.GradientStops.Add(new GradientStop(colors[index], (double)(index + 1) / colors.Length)); }
        // Frozen so that one instance can be shared from the cache by every cell and swatch that
        // uses it.
        brush.Freeze();
        return brushCache[color] = brush;
    }

    private void OnCopyDayClick(object? sender, System.Windows.RoutedEventArgs routedEventArgs)
    {
        // Copies the selected day's 96 cells onto the other six days and skips the source row.
        for (var day = 0; day < 7; day++)
            if (day != grid.SelectedDay)
                for (var cell = 0; cell < 96; cell++)
                    cells[day, cell] = cells[grid.SelectedDay, cell];
        Refresh();
    }

    private void OnFillClick(object? sender, System.Windows.RoutedEventArgs routedEventArgs)
    {
        // Overwrites every cell, including painted ones, with the current preset value.
        for (var day = 0; day < 7; day++)
            for (var cell = 0; cell < 96; cell++)
                cells[day, cell] = selectedColor;
        Refresh();
    }

    private void OnClearClick(object? sender, System.Windows.RoutedEventArgs routedEventArgs)
    {
        // Sets every cell to 0, meaning empty.
        Array.Clear(cells);
        Refresh();
    }

    /// <summary>
    /// Falls back to gray when the key is missing or its resource is not a solid-color brush.
    /// </summary>
    internal static System.Windows.Media.Color ResolveColor(string key) => Application.Current.TryFindResource(key) is System.Windows.Media.SolidColorBrush brush ? brush.Color : Colors.Gray;

    /// <summary>요일 7행 × 15분 96칸의 그리드. 드래그로 셀 값을 칠한다.</summary>
    private sealed class TimeGrid : AutomationHostElement
    {
        private const double LabelWidth = 81; // 행 라벨 + 간격
        private const double HeaderHeight = 20; // 시각 눈금 행 높이
        private const double RowHeight = 26;  // 데이터 행 높이
        private const double CellWidth = 7;   // 15분당 폭

        private readonly ScheduleEditor owner;
        /// <summary>
        /// Set only between a mouse-down inside the data area and the next button-up.
        /// </summary>
        private bool isDragging;
        /// <summary>
        /// Holds the selected color for a left-button stroke and 0 for a right-button (erase)
        /// stroke.
        /// </summary>
        private int paintValue;
        private int selectedDay;
        /// <summary>
        /// The keyboard cursor column, 0–95. It is independent of the mouse position.
        /// </summary>
        private int cursorCell;
        public int SelectedDay { get => selectedDay; private set => selectedDay = value; }

        public TimeGrid(ScheduleEditor owner)
        {
            this.owner = owner;
            // 81 + 96 × 7 + 1 = 754 wide and 20 + 7 × 26 + 1 = 203 high. The extra 1 leaves room
            // for the final grid line.
            Width = LabelWidth + 96 * CellWidth + 1;
            Height = HeaderHeight + 7 * RowHeight + 1;
            HorizontalAlignment = HorizontalAlignment.Left;
            Cursor = Cursors.Hand;
            Focusable = true;
            AutomationProperties.SetName(this, StringTable.hg());
            SetResourceReference(FocusVisualStyleProperty, SystemParameters.FocusVisualStyleKey);
            // Focus changes trigger a redraw because the cursor rectangle is drawn only while the
            // grid has keyboard focus.
            GotKeyboardFocus += HandleGotKeyboardFocus; LostKeyboardFocus += HandleLostKeyboardFocus;
            // Subscribes to the static theme event only while loaded, so an unloaded grid is not
            // kept redrawing.
            Loaded += HandleLoaded; Unloaded += HandleUnloaded;
        }

        protected override void OnKeyDown(KeyEventArgs args)
        {
            // Holding Ctrl moves four cells at a time, which is one hour.
            var step = (Keyboard.Modifiers & ModifierKeys.Control) != 0 ? 4 : 1;
            var (deltaDay, deltaCell) = args.Key switch { Key.Left => (0, -step), Key.Right => (0, step), Key.Up => (-1, 0), Key.Down => (1, 0), _ => (0, 0), };
            // Space paints the cursor cell with the selected color and Delete clears it. Neither
            // key moves the cursor.
            if (args.Key == Key.Space || args.Key == Key.Delete)
            {
                owner.cells[SelectedDay, cursorCell] = args.Key == Key.Space ? owner.selectedColor : 0;
                owner.Refresh();
            }
            else if (deltaDay != 0 || deltaCell != 0)
            {
                SelectedDay = Math.Clamp(SelectedDay + deltaDay, 0, 6);
                cursorCell = Math.Clamp(cursorCell + deltaCell, 0, 95);
                // Holding Shift while moving paints the destination cell, so Shift+arrow draws a
                // run of cells.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) { owner.cells[SelectedDay, cursorCell] = owner.selectedColor; owner.Refresh(); }
                owner.UpdateSummary();
            }
            else
                return;
            args.Handled = true;
            InvalidateVisual();
        }

        /// <summary>
        /// Any click gives the grid focus, so the keyboard cursor becomes active after mouse use.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs args) { Focus(); base.OnMouseDown(args); }

        /// <summary>
        /// Clamps before truncating. Point (100, 60) gives (60 − 20) / 26 = 1.54, so day 1, and
        /// (100 − 81) / 7 = 2.71, so cell 2. A captured drag outside the grid paints the nearest
        /// edge cell.
        /// </summary>
        private (int Day, int Cell) HitTest(Point point) =>
            ((int)Math.Clamp((point.Y - HeaderHeight) / RowHeight, 0, 6), (int)Math.Clamp((point.X - LabelWidth) / CellWidth, 0, 95));

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs args)
        {
            var position = args.GetPosition(this);
            // Clicks on the hour header are ignored.
            if (position.Y < HeaderHeight)
                return;
            var day = HitTest(position).Day;
            SelectedDay = day;
            // A click in the label column only selects the day. A click in the data area also
            // starts a paint stroke.
            if (position.X >= LabelWidth)
            {
                isDragging = true;
                paintValue = owner.selectedColor;
                CaptureMouse();
                Paint(position);
            }
            else
            {
                InvalidateVisual();
                owner.UpdateSummary();
            }
            args.Handled = true;
        }

        protected override void OnMouseRightButtonDown(MouseButtonEventArgs args)
        {
            var position = args.GetPosition(this);
            // Right-clicks on the header or the label column do nothing.
            if (position.Y < HeaderHeight || position.X < LabelWidth)
                return;
            SelectedDay = HitTest(position).Day;
            isDragging = true;
            // A right-button stroke erases cells.
            paintValue = 0;
            CaptureMouse();
            Paint(position);
            args.Handled = true;
        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs args)
        {
            // Either button's release ends a stroke, and `Refresh` runs once for the whole stroke.
            if (!isDragging) return;
            isDragging = false;
            ReleaseMouseCapture();
            owner.Refresh();
            args.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs args)
        {
            if (isDragging) Paint(args.GetPosition(this));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs args)
        {
            if (!isDragging) return;
            isDragging = false;
            ReleaseMouseCapture();
            owner.Refresh();
        }

        private void Paint(Point point)
        {
            var (day, cell) = HitTest(point);
            // Skips cells that already hold the value, so moving within one cell does not keep
            // redrawing.
            if (owner.cells[day, cell] == paintValue) return;
            owner.cells[day, cell] = paintValue;
            InvalidateVisual();
        }

        protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
        {
            // Resources are looked up on every render so that theme changes apply after
            // `InvalidateVisual`.
            var labelBrush = (System.Windows.Media.Brush)FindResource(StringTable.En());
            var hourBrush = (System.Windows.Media.Brush)FindResource(StringTable.StringAt17());
            var trackBrush = (System.Windows.Media.Brush)FindResource(StringTable.fH());
            var thinPen = new System.Windows.Media.Pen((System.Windows.Media.Brush)FindResource(StringTable.StringAt330()), 1);
            var majorPen = new System.Windows.Media.Pen((System.Windows.Media.Brush)FindResource(StringTable.fh()), 0.6);
            var selectedBrush = (System.Windows.Media.Brush)FindResource(StringTable.aeI());
            var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            FormattedText MakeText(string text, System.Windows.Media.Brush brush, double size)
                => new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(StringTable.ol()), size, brush, pixelsPerDip);
            // Hour labels appear every 2 hours, centered on their tick. Each hour spans 4 cells,
            // which is 28 units.
            for (var hour = 0; hour <= 24; hour += 2)
            {
                var text = MakeText(hour.ToString(CultureInfo.InvariantCulture), hourBrush, 11);
                drawingContext.DrawText(text, new Point(LabelWidth + hour * 4 * CellWidth - text.Width / 2, 2));
            }
            for (var day = 0; day < 7; day++)
            {
                var top = HeaderHeight + day * RowHeight;
                if (day == SelectedDay) drawingContext.DrawRectangle(selectedBrush, null, new Rect(0, top, LabelWidth - 4, RowHeight));
                drawingContext.DrawText(MakeText(Display.ScheduleCodec.DayNames[day], labelBrush, 13), new Point(6, top + 5));
                drawingContext.DrawRectangle(trackBrush, null, new Rect(LabelWidth, top + 2, 96 * CellWidth, RowHeight - 4));
                // Each run of equal values is filled as a single rectangle instead of one
                // rectangle per cell.
                foreach (var (bit, rangeStart, rangeEnd) in Display.ScheduleCodec.GetRuns(owner.cells, day))
                    drawingContext.DrawRectangle(ScheduleEditor.GetBrush(bit), null, new Rect(LabelWidth + rangeStart * CellWidth, top + 2, (rangeEnd - rangeStart) * CellWidth, RowHeight - 4));
                // Draws 25 ticks, from 0 to 24 hours. Every sixth hour uses the major pen.
                for (var hour = 0; hour <= 24; hour++)
                    drawingContext.DrawLine(hour % 6 == 0 ? majorPen : thinPen, new Point(LabelWidth + hour * 4 * CellWidth, top + 2), new Point(LabelWidth + hour * 4 * CellWidth, top + RowHeight - 2));
            }
            // The cursor box is 9 units wide: one 7-unit cell plus 1 unit on each side.
            if (IsKeyboardFocused)
                drawingContext.DrawRectangle(null, new System.Windows.Media.Pen((System.Windows.Media.Brush)FindResource(StringTable.aEP()), 2), new Rect(LabelWidth + cursorCell * CellWidth - 1, HeaderHeight + SelectedDay * RowHeight + 1, 9, RowHeight - 2));
        }

        private void HandleGotKeyboardFocus(object? sender, KeyboardFocusChangedEventArgs args) => InvalidateVisual();
        private void HandleLostKeyboardFocus(object? sender, KeyboardFocusChangedEventArgs args) => InvalidateVisual();
        private void HandleLoaded(object? sender, System.Windows.RoutedEventArgs routedEventArgs) => ThemeManager.Changed += InvalidateVisual;
        private void HandleUnloaded(object? sender, System.Windows.RoutedEventArgs routedEventArgs) => ThemeManager.Changed -= InvalidateVisual;
    }
}
