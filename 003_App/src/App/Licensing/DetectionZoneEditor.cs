/*
 * Edits an 18-by-22 on/off mask laid over a preview picture, reading and writing it as a string
 * through the codec's grid parser and formatter. The outer panel owns the cell array, the
 * select-all and clear buttons, and a status line. The nested grid reads and writes that same
 * array through its owner reference for drawing, mouse painting and keyboard moves. Changed fires
 * once per finished stroke, key toggle, Shift-move that alters a cell, or bulk set, never once for
 * each painted cell.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Charting;
using App.Recovery;
using CaltaRio.App;
using Localization;
using MeshRegionCodec = CamDiscovery.MotionMaskCodec;

namespace App.Licensing;

internal sealed class DetectionZoneEditor : StackPanel
{
    /// <summary>
    /// All loops and clamps index _cells up to these bounds, so the parsed array must be at least
    /// 18 by 22.
    /// </summary>
    private const int Rows = 18;
    private const int Columns = 22;
    /// <summary>
    /// Cell size comes from these: 640 / 22 ≈ 29.09 wide and 360 / 18 = 20 high.
    /// </summary>
    private const double GridWidth = 640;
    private const double GridHeight = 360;
    private readonly bool[,] _cells;
    private readonly MaskGrid _canvas;
    private Action? _changed;
    private readonly PreviewImageView _picture;
    private readonly string _title;

    /// <summary>
    /// Both accessors update the delegate without a lock. Each reads the field, builds the combined
    /// or reduced delegate, and swaps it in only if the field still holds what was read. Otherwise
    /// it retries with the newer value.
    /// </summary>
    public event Action? Changed
    {
        add
        {
            var handler = _changed;
            Action combined;
            do
            {
                combined = handler;
                var next = (Action)Delegate.Combine(combined, value);
                handler = Interlocked.CompareExchange(ref _changed, next, combined);
            } while (!ReferenceEquals(handler, combined));
        }
        remove
        {
            var handler = _changed;
            Action combined;
            do
            {
                combined = handler;
                var next = (Action)Delegate.Remove(combined, value);
                handler = Interlocked.CompareExchange(ref _changed, next, combined);
            } while (!ReferenceEquals(handler, combined));
        }
    }

    /// <summary>
    /// Re-encoded from the current cells on every read, so it reflects edits made since
    /// construction.
    /// </summary>
    public string Value => MeshRegionCodec.FormatGrid(_cells);
    internal PreviewImageView Picture => _picture;
    internal string Title => _title;

    /// <summary>
    /// _cells is parsed before the grid is created because the grid draws from its owner's cells.
    /// ShowError(null) at the end sets the first status text.
    /// </summary>
    public DetectionZoneEditor(string value, SnapshotCache still, string title = "Vùng phát hiện")
    {
        _title = title;
        _cells = MeshRegionCodec.ParseGrid(value);
        _canvas = new MaskGrid(this);
        _picture = new PreviewImageView(_canvas, still);
        Children.Add(new TextBlock { Text = title, Margin = new Thickness(0, 0, 0, 3) });
        Children.Add(Picture);
        var all = new Button { Content = StringTable.SelectAll(), Margin = new Thickness(0, 0, 8, 0) };
        all.Click += (_, _) => SetAll(true);
        var none = new Button { Content = StringTable.Clear() };
        none.Click += (_, _) => SetAll(false);
        Children.Add(new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0), Children = { all, none } });
        status.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());
        Children.Add(status);
        Picture.Problem += ShowError;
        ShowError(null);
    }

    /// <summary>
    /// Field initializers run before the constructor body, so status already exists when the
    /// constructor wires it up.
    /// </summary>
    private readonly TextBlock status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0),
        HorizontalAlignment = HorizontalAlignment.Center,
        TextAlignment = TextAlignment.Center,
        MaxWidth = GridWidth
    };

    /// <summary>
    /// A null exception restores the default text. The status line collapses whenever its text is
    /// empty.
    /// </summary>
    private void ShowError(System.Exception? exception)
    {
        status.Text = exception is null
            ? StringTable.StringAt2()
            : StringTable.GridInvalid() + MainWindow.DescribeException(exception) + StringTable.StringAt313();
        status.Visibility = status.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Overwrites every cell, then redraws and raises Changed once rather than once per cell.
    /// </summary>
    private void SetAll(bool value)
    {
        for (var row = 0; row < Rows; row++)
            for (var column = 0; column < Columns; column++)
                _cells[row, column] = value;
        _canvas.InvalidateVisual();
        _changed?.Invoke();
    }

    private sealed class MaskGrid : AutomationHostElement
    {
        private readonly DetectionZoneEditor _owner;
        private static readonly Brush FillBrush = new SolidColorBrush(Color.FromArgb(90, 214, 69, 65));
        private static readonly Pen gridPen = new(new SolidColorBrush(Color.FromArgb(110, 255, 255, 255)), 0.6);
        /// <summary>
        /// Null when no drag is in progress; otherwise the value the drag writes: true for the left
        /// button, false for the right.
        /// </summary>
        private bool? _paintValue;
        /// <summary>
        /// Keyboard cursor position, starting at the top-left cell.
        /// </summary>
        private int _keyboardRow;
        private int _keyboardColumn;
        private static double CellWidth => GridWidth / Columns;
        private static double CellHeight => GridHeight / Rows;

        public MaskGrid(DetectionZoneEditor owner)
        {
            _owner = owner;
            Width = GridWidth;
            Height = GridHeight;
            Cursor = Cursors.Cross;
            Focusable = true;
            AutomationProperties.SetName(this, owner.Title);
            SetResourceReference(FocusVisualStyleProperty, SystemParameters.FocusVisualStyleKey);
            GotKeyboardFocus += OnKeyboardFocusChanged;
            LostKeyboardFocus += OnKeyboardFocusChanged;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Arrow keys map to a one-cell step; every other key maps to a zero step.
            var step = e.Key switch
            {
                Key.Left => (row: 0, column: -1),
                Key.Right => (row: 0, column: 1),
                Key.Up => (row: -1, column: 0),
                Key.Down => (row: 1, column: 0),
                _ => (row: 0, column: 0)
            };
            if (e.Key == Key.Space)
            {
                // Space flips the cell under the keyboard cursor.
                _owner._cells[_keyboardRow, _keyboardColumn] = !_owner._cells[_keyboardRow, _keyboardColumn];
                _owner._changed?.Invoke();
            }
            else if (step.row != 0 || step.column != 0)
            {
                // With Shift held, the value of the cell being left is copied into the destination
                // cell, extending a painted or cleared run. At an edge the clamp keeps the cursor
                // in place, the cell equals itself, and nothing changes.
                var wasPainted = _owner._cells[_keyboardRow, _keyboardColumn];
                _keyboardRow = Math.Clamp(_keyboardRow + step.row, 0, Rows - 1);
                _keyboardColumn = Math.Clamp(_keyboardColumn + step.column, 0, Columns - 1);
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && _owner._cells[_keyboardRow, _keyboardColumn] != wasPainted)
                {
                    _owner._cells[_keyboardRow, _keyboardColumn] = wasPainted;
                    _owner._changed?.Invoke();
                }
            }
            else
            {
                // Unhandled keys leave e.Handled false so other handlers still receive them.
                return;
            }
            e.Handled = true;
            InvalidateVisual();
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            // Any mouse button focuses the grid so later key presses reach OnKeyDown.
            Focus();
            base.OnMouseDown(e);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) => Begin(true, e);
        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e) => Begin(false, e);
        /// <summary>
        /// Capturing the mouse keeps moves and the button-up arriving even outside the grid, so the
        /// stroke always ends through End. The pressed cell is painted at once.
        /// </summary>
        private void Begin(bool value, MouseButtonEventArgs e) { _paintValue = value; CaptureMouse(); Paint(e.GetPosition(this)); e.Handled = true; }
        protected override void OnMouseMove(MouseEventArgs e) { if (_paintValue.HasValue) Paint(e.GetPosition(this)); }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) => End();
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e) { End(); e.Handled = true; }

        /// <summary>
        /// Changed fires here once per stroke because Paint itself never raises it.
        /// </summary>
        private void End()
        {
            var wasDrawing = _paintValue.HasValue;
            if (!wasDrawing) return;
            _paintValue = null;
            ReleaseMouseCapture();
            _owner._changed?.Invoke();
        }

        private void Paint(Point point)
        {
            // Dividing the position by the cell size gives the cell. For example X = 100 gives 100
            // / 29.09 ≈ 3.44, so column 3. Clamping maps captured moves past an edge to the edge
            // cell.
            var column = (int)Math.Clamp(point.X / CellWidth, 0, Columns - 1);
            var row = (int)Math.Clamp(point.Y / CellHeight, 0, Rows - 1);
            // Skips the redraw when the cell already holds the stroke's value.
            if (_owner._cells[row, column] == _paintValue) return;
            _owner._cells[row, column] = _paintValue.GetValueOrDefault();
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The transparent fill makes the whole area hit-testable, so mouse events also arrive
            // over empty cells.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, GridWidth, GridHeight));
            for (var row = 0; row < Rows; row++)
                for (var column = 0; column < Columns; column++)
                    if (_owner._cells[row, column])
                        dc.DrawRectangle(FillBrush, null, new Rect(column * CellWidth, row * CellHeight, CellWidth, CellHeight));
            // Using <= draws the closing edges: 23 vertical and 19 horizontal lines.
            for (var c = 0; c <= Columns; c++)
                dc.DrawLine(gridPen, new Point(c * CellWidth, 0), new Point(c * CellWidth, GridHeight));
            for (var r = 0; r <= Rows; r++)
                dc.DrawLine(gridPen, new Point(0, r * CellHeight), new Point(GridWidth, r * CellHeight));
            if (IsKeyboardFocused)
                dc.DrawRectangle(null, new Pen(Brushes.White, 2), new Rect(_keyboardColumn * CellWidth + 1, _keyboardRow * CellHeight + 1, CellWidth - 2, CellHeight - 2));
        }

        /// <summary>
        /// Redraws so the keyboard-cursor outline appears or disappears with focus.
        /// </summary>
        private void OnKeyboardFocusChanged(object sender, KeyboardFocusChangedEventArgs e) => InvalidateVisual();
    }
}
