/*
 * Supplies part of the main window: Win32 declarations, seek-slider and scrub-preview mouse
 * handlers, a drop-zone drag-over check, flyout handlers that close the context popup, and two
 * adorners drawn straight onto a drawing context. The slider handlers share the isExporting flag:
 * a slider mouse-up clears it, and while it is set the scrub preview stays visible after the mouse
 * leaves. The nested CameraMarksWindow builds its whole layout in code. It lists markers in a
 * filtered, paged grid, opens a playback window around a chosen marker, and exports the rows that
 * match the filter to a spreadsheet.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using App.Cameras;
using App.Licensing;
using CaltaRio.Core;
using Support;
using App.Charting;
using Localization;
using App.Recovery;
using Playback;
using Microsoft.Win32;

namespace CaltaRio.App;

public partial class MainWindow : Window, IMainView
{
    /// <summary>
    /// Draws a 3-pixel line across the owner at lineY, inset 6 pixels on each side, with a radius-4
    /// dot at its left end; Math.Max keeps the right end from passing the left when the owner is
    /// narrower than 12 pixels, and crimson is used when the resource lookup finds no brush.
    /// </summary>
    private sealed class DropIndicatorAdorner(FrameworkElement owner, double lineY) : Adorner(owner) { private FrameworkElement owner = owner; private double lineY = lineY; protected override void OnRender(DrawingContext drawingContext) { IsHitTestVisible = false; Brush found = owner.TryFindResource(StringTable.oc()) as Brush; if (found == null) found = Brushes.Crimson; Brush brush = found; drawingContext.DrawLine(new Pen(brush, 3), new Point(6, lineY), new Point(Math.Max(6, owner.ActualWidth - 6), lineY)); drawingContext.DrawEllipse(brush, null, new Point(6, lineY), 4, 4); } }
    /// <summary>
    /// Win32 entry points; each returns a status or handle that the caller must check, and gdi32
    /// regions from CreateRoundRectRgn are released with DeleteObject unless ownership passes to
    /// the window through SetWindowRgn.
    /// </summary>
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    [DllImport("user32.dll")] static extern int SetWindowRgn(nint hwnd, nint region, bool redraw);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint hwnd, out NativeRect rect);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint handle);
    [DllImport("gdi32.dll")] static extern nint CreateRoundRectRgn(int left, int top, int right, int bottom, int widthEllipse, int heightEllipse);
    [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Auto)] static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll")] static extern bool GetWindowPlacement(nint hwnd, ref WindowPlacement placement);
    [DllImport("kernel32.dll")] static extern bool GetProcessIoCounters(nint process, out ProcessIoCounters counters);
    /// <summary>
    /// GetSystemTimes reports cumulative idle, kernel and user times in 100-nanosecond units, so
    /// usage comes from the differences between two samples.
    /// </summary>
    [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    /// <summary>
    /// A missing entry yields the value type's default, so it matches only when the context's
    /// timestamp equals that default.
    /// </summary>
    private bool HasMatchingTimestamp(ref ItemContext context)
    {
        return bitrateByCamera.GetValueOrDefault(context.Entry) == context.Timestamp;
    }

    /// <summary>
    /// Mouse-move and mouse-down both pass the X position relative to the slider, so the hover
    /// point follows the cursor and jumps to a click at once.
    /// </summary>
    private void OnSeekSliderMouseMove(object sender, MouseEventArgs e)
    {
        UpdateSliderHover(e.GetPosition(SeekSlider).X);
    }

    private void OnSeekSliderMouseDown(object sender, MouseEventArgs e)
    {
        UpdateSliderHover(e.GetPosition(SeekSlider).X);
    }

    /// <summary>
    /// Leaving the preview hides it only when no slider drag is in progress, so it stays visible
    /// while scrubbing.
    /// </summary>
    private void OnScrubPreviewMouseLeave(object sender, MouseEventArgs e)
    {
        if (!isExporting)
            ScrubPreview.Visibility = Visibility.Collapsed;
    }

    private void OnTimelineMouseUp(object sender, MouseButtonEventArgs e)
    {
        // The release ends the slider's drag state; a thumb drag still seeks once it completes.
        isExporting = false;
    }

    private void OnSeekDragStarted(object sender, DragStartedEventArgs e)
    {
        BeginSliderDrag();
    }

    /// <summary>
    /// Posting at Input priority lets the current mouse event finish before RefreshAsync runs,
    /// rather than running it inside the handler.
    /// </summary>
    private void QueueRefresh(object sender, MouseEventArgs e)
    {
        Dispatcher.BeginInvoke(new Func<Task>(RefreshAsync), DispatcherPriority.Input);
    }

    /// <summary>
    /// The position is taken relative to overlayBorder to find the tile under the cursor; with no
    /// tile the effect is None, so the cursor shows a no-drop sign, and Handled stops WPF's default
    /// effect from overriding this choice.
    /// </summary>
    private void OnDropZoneDragOver(object sender, DragEventArgs e)
    {
        CameraTile tile = TileAt(e.GetPosition(overlayBorder));
        e.Effects = tile != null ? GetDropEffect(e.Data) : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Closing or deactivating the flyout also closes the context popup, so the popup never
    /// outlives its flyout.
    /// </summary>
    private void OnFlyoutClosed(object sender, EventArgs e)
    {
        contextMenuPopup.IsOpen = false;
    }

    private void OnFlyoutDeactivated(object sender, EventArgs e)
    {
        contextMenuPopup.IsOpen = false;
    }

    /// <summary>
    /// Draws either a small dot or a pill-shaped count badge at the adorned element's top-right
    /// corner; it takes no hits and redraws when the theme changes so the brushes are looked up
    /// again.
    /// </summary>
    internal sealed class CountAdorner : Adorner
    {
        private int count;
        private bool dot;

        public CountAdorner(UIElement on) : base(on)
        {
            IsHitTestVisible = false;
            ThemeManager.Changed += InvalidateVisual;
        }

        public int Count
        {
            get => count;
            // Both setters force a redraw, because OnRender reads the fields directly.
            set { count = value; InvalidateVisual(); }
        }

        public bool Dot
        {
            get => dot;
            set { dot = value; InvalidateVisual(); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // Dot mode wins over the count: a radius-5.5 circle is drawn and nothing else.
            if (dot)
            {
                drawingContext.DrawEllipse(FindBrush(StringTable.oc()), new Pen(FindBrush(StringTable.LV()), 1.5), new Point(AdornedElement.RenderSize.Width - 8, 4), 5.5, 5.5);
                return;
            }
            if (count <= 0) return;
            // Counts above 99 show a fixed replacement string rather than the number; the
            // element's own font is used when it is a Control.
            FormattedText text = new(count > 99 ? StringTable.Bbc() : count.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface((AdornedElement as Control)?.FontFamily ?? new FontFamily(StringTable.ol()), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 10.5, FindBrush(StringTable.sm()), VisualTreeHelper.GetDpi(this).PixelsPerDip);
            const double height = 16;
            // The badge is at least a 16-pixel circle and widens with the text plus 9 pixels of
            // padding: text 6 wide gives 16, text 14 wide gives 23.
            double width = Math.Max(height, text.Width + 9);
            // The centre sits 2 pixels below the element's top edge, so most of the 16-pixel badge
            // overhangs the corner.
            Point center = new(AdornedElement.RenderSize.Width - 8, 2);
            Rect rect = new(center.X - width / 2, center.Y - height / 2, width, height);
            drawingContext.DrawRoundedRectangle(FindBrush(StringTable.oc()), new Pen(FindBrush(StringTable.LV()), 1.5), rect, height / 2, height / 2);
            drawingContext.DrawText(text, new Point(rect.X + (width - text.Width) / 2, rect.Y + (height - text.Height) / 2));
        }

        private Brush FindBrush(string key)
        {
            return TryFindResource(key) as Brush ?? Brushes.Red;
        }
    }

    internal sealed partial class CameraMarksWindow : Window
    {
        /// <summary>
        /// The grid binds to marks, and markFilter wraps the same collection, so rows shown and
        /// rows exported both come from it.
        /// </summary>
        private readonly MainWindow owner;
        private readonly ObservableCollection<MarkItem> marks = new();
        private readonly PagedFilterView<MarkItem> markFilter;
        private readonly TextBlock statusText = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

        public CameraMarksWindow(MainWindow main)
        {
            owner = main;
            Style = (Style)FindResource(typeof(Window));
            Title = StringTable.BbD();
            Width = 980;
            Height = 620;
            MinWidth = 640;
            MinHeight = 360;

            DataGrid table = new()
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                CanUserAddRows = false,
                ItemsSource = marks
            };
            DataGridHelper.ApplyDataGridStyles(table, null, false, true);
            // Each row's button is built from a factory template; its DataContext is that row's
            // MarkItem, which OnMarkButtonClick reads.
            FrameworkElementFactory buttonFactory = new(typeof(Button));
            buttonFactory.SetValue(ContentControl.ContentProperty, StringTable.Lr());
            buttonFactory.SetResourceReference(FrameworkElement.StyleProperty, StringTable.oO());
            buttonFactory.SetValue(UIElement.FocusableProperty, false);
            buttonFactory.SetResourceReference(Control.ForegroundProperty, StringTable.oo());
            buttonFactory.SetValue(FrameworkElement.ToolTipProperty, StringTable.aDz());
            buttonFactory.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnMarkButtonClick));
            Style cellStyle = new(typeof(TextBlock), (Style)Application.Current.FindResource(typeof(TextBlock)));
            cellStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            table.Columns.Add(new DataGridTemplateColumn { CellTemplate = new() { VisualTree = buttonFactory }, Width = 30, CanUserResize = false, CanUserSort = false });
            AddTextColumn(StringTable.oq(), StringTable.oR(), 150);
            AddTextColumn(StringTable.FO(), StringTable.FO(), 220);
            AddTextColumn(StringTable.StringAt293(), StringTable.js(), new DataGridLength(1, DataGridLengthUnitType.Star));
            AddTextColumn(StringTable.Bbd(), StringTable.jW(), 140);
            DataGridHelper.AttachRowActions<MarkItem>(table, StringTable.BbE(), ConfirmMarkActionAsync, StringTable.Bbe(), null, ActivateMarkAsync, null);
            // Rows are keyed by Mark.Id and searched on the four displayed strings, the same
            // fields the export writes.
            markFilter = new(marks, static item => item.Mark.Id, static item => new[] { item.When, item.Camera, item.Note, item.By }, true, true);
            markFilter.Attach(table);

            Button copy = new() { Content = StringTable.iV(), MinWidth = 110 };
            copy.Click += OnExportButtonClick;
            DockPanel top = new() { Margin = new(0, 0, 0, 8) };
            TextBlock title = new() { Text = StringTable.BbD(), FontSize = 20, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            // Docking the button to the right before adding the title lets the title take the
            // remaining width.
            DockPanel.SetDock(copy, Dock.Right);
            top.Children.Add(copy);
            top.Children.Add(title);
            Grid host = DataGridHelper.CreateEmptyStateGrid(table, StringTable.BbF());
            DockPanel page = new() { Margin = Typography.DialogPadding };
            DockPanel.SetDock(top, Dock.Top);
            DockPanel.SetDock(markFilter.Bar, Dock.Top);
            DockPanel.SetDock(statusText, Dock.Bottom);
            markFilter.Bar.Margin = new(0, 0, 0, 8);
            // DockPanel gives its last child the leftover space, so host must be added last for
            // the grid to fill the window.
            page.Children.Add(top);
            page.Children.Add(markFilter.Bar);
            page.Children.Add(statusText);
            page.Children.Add(host);
            Content = page;
            WindowRegistry.Register(this, static () => false, null);
            // Called only after the grid and filter are attached, so loaded items appear in both.
            LoadMarks();

            void AddTextColumn(string header, string path, DataGridLength width)
            {
                table.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) { Mode = BindingMode.OneWay }, Width = width, ElementStyle = cellStyle });
            }
        }

        private void OpenMarkDetail(MarkItem row)
        {
            // Cameras are matched by Id on the main window's list; a marker whose camera is gone
            // gets a failure status and no window.
            CameraConfig camera = owner.cameras.FirstOrDefault(candidate => candidate.Id == row.Mark.Camera);
            if (camera == null)
            {
                StatusText.SetStatus(statusText, StringTable.Bbf(), StatusTone.Failure, true);
                return;
            }
            if (!AccessGuard.IsAllowed(StringTable.PN()))
            {
                StatusText.SetStatus(statusText, StringTable.aWQ(), StatusTone.Failure, true);
                return;
            }
            // Playback runs from 10 seconds before the mark to 30 seconds after it: a mark at
            // 14:00:00 plays 13:59:50 to 14:00:30, and the mark time is also passed as the
            // starting point.
            DateTimeOffset start = new DateTimeOffset(row.Mark.At);
            // An empty note is swapped for a fallback string in the caption; the window is owned
            // by this dialog, left out of the taskbar and shown without blocking.
            PlaybackWindow window = new PlaybackWindow(camera, row.Mark.Channel, start.AddSeconds(-10), start.AddSeconds(30), $"{StringTable.add()}{row.Mark.CameraName}{StringTable.StringAt11()}{row.Mark.At.ToString(StringTable.Lv())}", row.Mark.CameraName + StringTable.StringAt11() + (row.Mark.Note.Length > 0 ? row.Mark.Note : StringTable.BbG()), row.Mark.CameraName, start) { Owner = this, ShowInTaskbar = false };
            DialogHost.CenterOverOwner(window, this);
            window.Show();
        }

        private void ExportMarks()
        {
            SaveFileDialog dialog = new() { Title = StringTable.Bbi(), Filter = StringTable.StringAt244(), FileName = $"{StringTable.BbJ()}{DateTime.Now.ToString(StringTable.LY())}", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) };
            // A cancelled dialog returns without writing anything.
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                // Only rows passing the current filter are exported, sorted by mark time
                // ascending, with cells in the same order as the header row below.
                IReadOnlyList<object>[] rows = markFilter.Matching.OrderBy(static item => item.Mark.At).Select(static item => (IReadOnlyList<object>)new ArraySequence<object>(new object[] { item.When, item.Camera, item.Note, item.By })).ToArray();
                ExcelFile.ExportToExcel(dialog.FileName, StringTable.BbG(), new ArraySequence<string>(new[] { StringTable.BbD(), $"{StringTable.amp()}{DateTime.Now.ToString(StringTable.StringAt15())}{StringTable.StringAt11()}{rows.Length}{StringTable.Bbj()}" }), new ArraySequence<string>(new[] { StringTable.oq(), StringTable.FO(), StringTable.StringAt293(), StringTable.Bbd() }), rows);
                StatusText.SetStatus(statusText, $"{StringTable.akx()}{rows.Length}{StringTable.BbK()}{dialog.FileName}", StatusTone.Success, true);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                StatusText.SetStatus(statusText, MainWindow.DescribeException(ex), StatusTone.Failure, true);
            }
        }

        private void OnMarkButtonClick(object sender, RoutedEventArgs e)
        {
            // Marking the click handled stops it at the button instead of bubbling to the grid.
            e.Handled = true;
            if ((sender as FrameworkElement)?.DataContext is MarkItem row)
                OpenMarkDetail(row);
        }

        private void OnExportButtonClick(object sender, RoutedEventArgs e)
        {
            ExportMarks();
        }

        /// <summary>
        /// Wraps a Marker for the grid; the display strings are computed from Mark on every read,
        /// and the record's generated equality compares the wrapped Mark.
        /// </summary>
        internal sealed record MarkItem
        {
            public Marker Mark { get; }
            public string When => Mark.At.ToString(StringTable.Lv());
            public string Camera => Mark.CameraName;
            public string Note => Mark.Note;
            public string By => Mark.By;

            public MarkItem(Marker Mark)
            {
                this.Mark = Mark;
            }
        }
    }

    private sealed partial record PageItem(CameraConfig Camera, string Token, string Name, bool AutoQuality = false);
}
