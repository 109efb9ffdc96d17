/*
 * Keyboard helpers for WPF lists, trees and data grids, plus a crosshair that arrow keys can move.
 * A single RegisterClassHandlers call attaches class-level handlers to every instance of these
 * controls. Items controls get Once tab navigation, and when entered by keyboard they defer focus
 * to the selected or first item. Item containers get None tab navigation and toggle a CheckBox on
 * Space. DataGrid preview keys leave the grid on Tab, toggle checkboxes on Space and focus an
 * editor on F2/Enter. Static fields stop the deferred focus from re-entering itself or repeating
 * within 300 ms. Crosshair keeps a position clamped to its width and height, draws four short arms
 * and picks the nearest point within a threshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace App.Licensing
{
    /// <summary>
    /// 列表/树/表格的键盘导航助手：Tab 中视为一个控件、进入时焦点落到当前项、空格切换 CheckBox。
    /// 依附挂载，不改动各控件自身的交互逻辑。
    /// </summary>
    internal static class FocusBehaviors
    {
        /// <summary>
        /// True only while FocusInitialItem runs; the focus changes it causes re-enter
        /// OnItemsControlGotKeyboardFocus, which then returns early instead of queuing another
        /// callback.
        /// </summary>
        private static bool _focusEnsureRunning;
        /// <summary>
        /// Together with _focusEnsureAt, records the last control the deferred callback acted on
        /// and when (UTC), so a repeat on the same control within 300 ms is skipped.
        /// </summary>
        private static ItemsControl _focusEnsureFired;
        private static DateTime _focusEnsureAt;

        /// <summary>为 TreeView/ListBox/DataGrid 及其项容器注册类级事件处理。</summary>
        public static void RegisterClassHandlers()
        {
            foreach (Type itemsControlType in new[] { typeof(TreeView), typeof(ListBox), typeof(DataGrid) })
                EventManager.RegisterClassHandler(itemsControlType, UIElement.GotKeyboardFocusEvent,
                    new KeyboardFocusChangedEventHandler(FocusBehaviors.OnItemsControlGotKeyboardFocus));
            foreach (Type containerItemType in new[] { typeof(ListBoxItem), typeof(TreeViewItem) })
                EventManager.RegisterClassHandler(containerItemType, UIElement.GotKeyboardFocusEvent,
                    new KeyboardFocusChangedEventHandler(FocusBehaviors.OnItemGotKeyboardFocus));
            // Bubbling KeyDown rather than preview, so an inner element that already handled the
            // key wins through the e.Handled check.
            EventManager.RegisterClassHandler(typeof(ListBoxItem), UIElement.KeyDownEvent,
                new KeyEventHandler(FocusBehaviors.OnItemKeyDown));
            EventManager.RegisterClassHandler(typeof(TreeViewItem), UIElement.KeyDownEvent,
                new KeyEventHandler(FocusBehaviors.OnItemKeyDown));
            // Preview, so these keys are seen before DataGrid's own Tab/Enter/F2 handling runs.
            EventManager.RegisterClassHandler(typeof(DataGrid), UIElement.PreviewKeyDownEvent,
                new KeyEventHandler(FocusBehaviors.OnDataGridPreviewKeyDown));
        }

        private static void SetTabNavigation(DependencyObject target, KeyboardNavigationMode mode)
        {
            // BaseValueSource values up to DefaultStyle mean default, inherited or theme-style
            // values; an app style, template or local value is left alone. SetCurrentValue keeps
            // any binding, and the mode check avoids redundant writes.
            if (DependencyPropertyHelper.GetValueSource(target, KeyboardNavigation.TabNavigationProperty).BaseValueSource <= BaseValueSource.DefaultStyle &&
                KeyboardNavigation.GetTabNavigation(target) != mode)
                target.SetCurrentValue(KeyboardNavigation.TabNavigationProperty, mode);
        }

        private static void OnItemGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // ComboBoxItem derives from ListBoxItem, so it is excluded explicitly and drop-down
            // tabbing stays unchanged.
            if (!(sender is ComboBoxItem) && sender is DependencyObject item)
                SetTabNavigation(item, KeyboardNavigationMode.None);
        }

        private static void OnItemKeyDown(object sender, KeyEventArgs e)
        {
            // Requiring OriginalSource == sender limits this to focus on the container itself, so
            // a focused inner CheckBox or TextBox keeps its own Space handling. The first enabled,
            // visible CheckBox in visual-tree order is chosen.
            if (!e.Handled && e.Key == Key.Space && e.OriginalSource == sender && sender is FrameworkElement element &&
                VisualDescendants(element).OfType<CheckBox>().FirstOrDefault(candidate =>
                    candidate.IsEnabled && candidate.IsVisible) is { } checkBox)
            {
                e.Handled = true;
                // Unchecked or indeterminate (null) becomes true, and true becomes false. Click is
                // raised by hand because setting the property alone does not run Click handlers.
                checkBox.SetCurrentValue(ToggleButton.IsCheckedProperty, !checkBox.IsChecked.GetValueOrDefault());
                checkBox.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, checkBox));
            }
        }

        /// <summary>DataGrid（单元格获焦且未编辑时）：Tab/Shift+Tab 直接移出表格；
        /// 空格切换该单元格（或所在行）内的 CheckBox；F2/Enter 聚焦单元格内的输入控件。</summary>
        private static void OnDataGridPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Acts only when focus is on a non-editing cell inside this grid; while editing, keys
            // go to the editor and the DataGrid.
            if (!(sender is DataGrid grid) || !(Keyboard.FocusedElement is DataGridCell cell && !cell.IsEditing &&
                    grid.IsAncestorOf(cell)))
                return;
            switch (e.Key)
            {
                // Ctrl+Tab falls through to the default handling.
                case Key.Tab when (Keyboard.Modifiers & ModifierKeys.Control) == 0:
                {
                    e.Handled = true;
                    FocusNavigationDirection direction = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ?
                        FocusNavigationDirection.Previous : FocusNavigationDirection.Next;
                    // Each pass moves focus one step from the element now focused. The loop stops
                    // once focus lands outside the grid, MoveFocus fails or focus does not change.
                    // For example, from a cell it may step through several cells and then exit to
                    // the next control. 2000 caps the number of passes.
                    for (int guard = 0; guard < 2000; guard++)
                    {
                        if (Keyboard.FocusedElement is not UIElement element || !grid.IsAncestorOf(element) ||
                            !element.MoveFocus(new TraversalRequest(direction)) || ReferenceEquals(Keyboard.FocusedElement, element))
                            break;
                    }
                    break;
                }
                case Key.Space:
                {
                    // Searches the cell first, then the whole row, so Space on a text cell still
                    // toggles a checkbox in another column of that row.
                    CheckBox? source = VisualDescendants(cell).OfType<CheckBox>().FirstOrDefault(cellElement => cellElement.IsEnabled &&
                        cellElement.IsVisible);
                    if (source == null)
                    {
                        if (ItemsControl.ContainerFromElement(grid, cell) is not DataGridRow row)
                            return;
                        source = VisualDescendants(row).OfType<CheckBox>().FirstOrDefault(rowElement => rowElement.IsEnabled &&
                            rowElement.IsVisible);
                    }
                    if (source is null)
                        return;
                    e.Handled = true;
                    source.SetCurrentValue(ToggleButton.IsCheckedProperty, !source.IsChecked.GetValueOrDefault());
                    source.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, source));
                    break;
                }
                case Key.F2:
                case Key.Enter:
                {
                    // Finds the first enabled, visible TextBoxBase, PasswordBox or ComboBox in the
                    // cell. If there is none, the key is left unhandled so the DataGrid's default
                    // F2/Enter behavior applies.
                    if (VisualDescendants(cell).FirstOrDefault(candidate => (candidate is TextBoxBase || candidate is PasswordBox ||
                            candidate is ComboBox) && candidate is UIElement { IsEnabled: true, IsVisible: true }) is not UIElement editor)
                        return;
                    e.Handled = true;
                    editor.Focus();
                    break;
                }
            }
        }

        /// <summary>列表/树/表格在 Tab 中视为一个控件；键盘进入时把焦点落到当前项。</summary>
        private static void OnItemsControlGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Runs on every focus arrival, including focus that bubbles up from items.
            if (sender is DependencyObject target)
                SetTabNavigation(target, KeyboardNavigationMode.Once);
            // Continues only when the control itself took focus (not one of its items), it has
            // items, and the call is not caused by FocusInitialItem.
            if (_focusEnsureRunning || !ReferenceEquals(e.OriginalSource, sender) ||
                sender is not ItemsControl itemsControl || itemsControl.Items.Count == 0)
                return;
            // Mouse or stylus entry keeps focus where the user clicked.
            if (InputManager.Current.MostRecentInputDevice is MouseDevice or StylusDevice)
                return;
            // Deferred through the dispatcher so the current focus change finishes first. The
            // callback then re-checks that the control still holds focus.
            itemsControl.Dispatcher.BeginInvoke((Action)(() =>
            {
                // Example: a callback ran on this list at t; another at t+200 ms returns here,
                // while one at t+350 ms proceeds.
                if (!ReferenceEquals(Keyboard.FocusedElement, itemsControl) ||
                    (ReferenceEquals(_focusEnsureFired, itemsControl) &&
                     DateTime.UtcNow - _focusEnsureAt < TimeSpan.FromMilliseconds(300)))
                    return;
                _focusEnsureFired = itemsControl;
                _focusEnsureAt = DateTime.UtcNow;
                _focusEnsureRunning = true;
                try
                {
                    FocusInitialItem(itemsControl);
                }
                finally
                {
                    _focusEnsureRunning = false;
                }
            }));
        }

        /// <summary>进入列表时焦点落到当前/第一项，免去进去再 Tab。</summary>
        private static void FocusInitialItem(ItemsControl itemsControl)
        {
            // DataGrid is also a Selector, so its arm must come before the Selector arm.
            // SelectedIndex -1 becomes index 0. The container is null when not generated (for
            // example, virtualized), and then nothing is focused.
            UIElement? target = itemsControl switch
            {
                TreeView tv => tv.SelectedItem is { } selected ? FindTreeViewItem(tv, selected)
                    : tv.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem,
                DataGrid dg => dg.ItemContainerGenerator.ContainerFromIndex(Math.Max(0, dg.SelectedIndex)) as DataGridRow,
                Selector s => s.ItemContainerGenerator.ContainerFromIndex(Math.Max(0, s.SelectedIndex)) as UIElement,
                _ => null
            };
            if (target == null)
                return;
            // For a grid, the first visible cell of the row becomes CurrentCell and takes focus,
            // so arrow keys start from that cell.
            if (target is DataGridRow row && itemsControl is DataGrid grid &&
                VisualDescendants(row).OfType<DataGridCell>().FirstOrDefault(candidate => candidate.IsVisible) is { } cell)
            {
                grid.CurrentCell = new DataGridCellInfo(cell);
                cell.Focus();
            }
            else
                target.Focus();
        }

        /// <summary>树里子项容器常未生成（折叠时），递归依次试探已展开的子项；找不到时退回第一项。</summary>
        private static TreeViewItem? FindTreeViewItem(ItemsControl parent, object item)
        {
            // Only generated containers can be found, so the search descends into expanded
            // children only.
            if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem container)
                return container;
            foreach (object sub in parent.Items)
            {
                if (parent.ItemContainerGenerator.ContainerFromItem(sub) is TreeViewItem subItem && subItem.IsExpanded &&
                    FindTreeViewItem(subItem, item) is { } result)
                    return result;
            }
            // Falls back to the first item only at the top level; nested calls return null so the
            // search goes on with later siblings.
            return parent is TreeView ? parent.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem : null;
        }

        /// <summary>按视觉树顺序深度优先枚举所有后代。</summary>
        private static IEnumerable<DependencyObject> VisualDescendants(DependencyObject root)
        {
            // Lazy pre-order depth-first walk; callers' FirstOrDefault stops at the first match
            // without visiting the rest.
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            {
                DependencyObject current = VisualTreeHelper.GetChild(root, index);
                yield return current;
                foreach (DependencyObject desc in VisualDescendants(current))
                    yield return desc;
            }
        }
    }

    /// <summary>十字准星：方向键微调位置（画布宽高坐标系）+ 附近点选中（距离后备，光标无关）。</summary>
    internal sealed class Crosshair
    {
        /// <summary>
        /// Frozen pens are shared by all instances and cannot change. The 4 px semi-transparent
        /// black pass sits under the 2 px white arms for contrast on any background.
        /// </summary>
        private static readonly Pen KernelPen = AcquireFrozen(new Pen(new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)), 4));
        private static readonly Pen ArmPen = AcquireFrozen(new Pen(Brushes.White, 2));
        private readonly double _width;
        private readonly double _height;
        public Crosshair(double width, double height)
        {
            _width = width;
            _height = height;
            Position = new Point(_width / 2, _height / 2);
            Holding = -1;
        }
        /// <summary>当前位置，默认画布中心。</summary>
        public Point Position { get; set; }
        /// <summary>按住中的点索引；-1 = 当前未按住。</summary>
        public int Holding { get; set; }
        /// <summary>Left/Right 微调 X、Up/Down 微调 Y（Shift 大幅 5%，否则 1%）。</summary>
        public bool MoveByKey(Key key)
        {
            // Example with width 800: a 1% step moves 8 px, and Shift gives 5%, or 40 px.
            double step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 0.05 : 0.01;
            (double dx, double dy) = key switch
            {
                Key.Left => (-step * _width, 0d),
                Key.Right => (step * _width, 0d),
                Key.Up => (0d, -step * _height),
                Key.Down => (0d, step * _height),
                _ => (0d, 0d)
            };
            // Returns false for keys other than the four arrows, telling the caller the key was
            // not used.
            if (dx == 0 && dy == 0)
                return false;
            // Keeps X in [0, width] and Y in [0, height]; for example, X 795 + 8 becomes 800.
            Position = new Point(Math.Clamp(Position.X + dx, 0, _width), Math.Clamp(Position.Y + dy, 0, _height));
            return true;
        }
        /// <summary>距离后备：返回距 Position 最近且不超过阈值（像素）的点索引；无则 -1。</summary>
        public int FindNearestPoint(IReadOnlyList<Point> points, double threshold = 30)
        {
            int best = -1;
            // Starting at the threshold admits only points within it. Using <= lets ties go to the
            // later index. Example: threshold 30 with distances 20, 12, 12 returns 2; an empty
            // list returns -1.
            double bestDistance = threshold;
            for (int index = 0; index < points.Count; index++)
            {
                double distance = (points[index] - Position).Length;
                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    best = index;
                }
            }
            return best;
        }
        private static Pen AcquireFrozen(Pen source)
        {
            source.Freeze();
            return source;
        }
        public void Draw(DrawingContext context)
        {
            // Each arm spans 3 to 9 px from the center and leaves a 6 px gap. The black pass draws
            // first and the white pass draws over it.
            foreach (Pen pen in new[] { KernelPen, ArmPen })
            {
                context.DrawLine(pen, new Point(Position.X - 9, Position.Y), new Point(Position.X - 3, Position.Y));
                context.DrawLine(pen, new Point(Position.X + 3, Position.Y), new Point(Position.X + 9, Position.Y));
                context.DrawLine(pen, new Point(Position.X, Position.Y - 9), new Point(Position.X, Position.Y - 3));
                context.DrawLine(pen, new Point(Position.X, Position.Y + 3), new Point(Position.X, Position.Y + 9));
            }
            // The radius-9 ring, touching the arm tips, is drawn only while a point is held.
            if (Holding < 0)
                return;
            context.DrawEllipse(null, ArmPen, Position, 9, 9);
        }
    }
}
