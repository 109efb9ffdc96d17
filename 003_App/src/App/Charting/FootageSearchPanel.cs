/*
 * Lets the user pick a camera channel, a from/to date and time and an analysis way, then runs a
 * ClipAnalyzer over that range and lists the stored recording detections in a grid. The
 * constructor builds the layout and wires the buttons. SearchAsync reads the inputs, runs the
 * analyzer while posting progress to the bar and status text, and then queries EventStore for the
 * channel's events in the same range. The shared CancellationTokenSource marks a running search,
 * blocks a second one, and is cancelled by the stop button or Stop. ApplySelection and
 * TriggerSearch let other code fill in the inputs and start a search through the same click path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using App.Licensing;
using App.Recovery;
using Attendance;
using CaltaRio.App;
using CaltaRio.Core;
using Core;
using Localization;
using Support;

namespace App.Charting {

    /// <summary>
    /// Searches a camera channel's recorded footage over a time range and lists the detections found.
    /// </summary>
    internal sealed partial class FootageSearchPanel : DockPanel {
        /// <summary>
        /// The combo box shows each item through ToString, so the display is Name. Record equality
        /// is by value, so RefreshCameraList matches items by camera Id and channel, not by
        /// reference.
        /// </summary>
        private sealed record CameraChannel(CameraConfig Camera, int Channel, string Name) {
            public override string ToString() => Name;
        }

        private readonly ComboBox cameraBox = new() { Width = 300, MinWidth = 300 };
        private readonly DatePickerButton fromDate = new(DateTime.Today);
        private readonly DatePickerButton toDate = new(DateTime.Today);
        private readonly TextBox fromTime = new() { Width = 72, ToolTip = StringTable.lH() };
        private readonly TextBox toTime = new() { Width = 72, ToolTip = StringTable.lI() };
        private readonly ComboBox wayBox = new() { Width = 300, MinWidth = 300 };
        private readonly Button searchButton = new() { Content = StringTable.oM(), MinWidth = 120 };
        private readonly Button stopButton = new() { Content = StringTable.Fe(), MinWidth = 82, IsEnabled = false };
        private readonly ProgressBar progressBar = new() { Height = 8, Minimum = 0, Maximum = 1, VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock statusBlock = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        private readonly ObservableCollection<DetectionPanel.DetectionRow> results = new();
        private readonly RetentionMonitor module;
        private readonly Func<IReadOnlyList<CameraConfig>> cameras;
        private readonly Func<CameraConfig, int, string> channelName;
        /// <summary>
        /// Non-null only while SearchAsync runs. It is created after the inputs parse and disposed
        /// and cleared in its finally block.
        /// </summary>
        private CancellationTokenSource? cancellation;

        /// <summary>
        /// Gets whether a search is running.
        /// </summary>
        public bool Running => cancellation != null;

        public FootageSearchPanel(RetentionMonitor module, Window owner, Func<IReadOnlyList<CameraConfig>> cameras, Func<CameraConfig, int, string> name) {
            this.module = module; this.cameras = cameras; channelName = name;
            // The default range is the last hour of today. Just after midnight, subtracting an
            // hour would give a time on the previous day while fromDate still shows today, so the
            // from text is replaced. Each way's item keeps the enum value in Tag, and SearchAsync
            // and ApplySelection read it back from there; index 0 makes KeyFrames the default.
            Margin = new Thickness(0, 14, 0, 0); DateTime now = DateTime.Now; fromDate.Date = now.Date; toDate.Date = now.Date; fromTime.Text = now.AddHours(-1).ToString(StringTable.om(), CultureInfo.InvariantCulture); toTime.Text = now.ToString(StringTable.lK(), CultureInfo.InvariantCulture); if (now.Hour == 0) fromTime.Text = StringTable.lg(); wayBox.ItemsSource = new[] { ClipAnalyzer.Way.KeyFrames, ClipAnalyzer.Way.Auto, ClipAnalyzer.Way.Parallel, ClipAnalyzer.Way.Download, ClipAnalyzer.Way.FastPlay }.Select(way => new ComboBoxItem { Content = ClipAnalyzer.DescribeWay(way), Tag = way }).ToArray(); wayBox.SelectedIndex = 0;
            // After TightenChildren, every header element is given 3 units of top and bottom
            // margin, and its left and right margins are kept.
            WrapPanel header = new(); header.Children.Add(CreateLabel(StringTable.FO())); header.Children.Add(cameraBox); header.Children.Add(CreateLabel(StringTable.oN(), 14)); header.Children.Add(fromDate); header.Children.Add(new Border { Width = 6 }); header.Children.Add(fromTime); header.Children.Add(CreateLabel(StringTable.JT(), 8)); header.Children.Add(toDate); header.Children.Add(new Border { Width = 6 }); header.Children.Add(toTime); PanelLayout.TightenChildren(header); foreach (FrameworkElement element in header.Children.OfType<FrameworkElement>()) element.Margin = new Thickness(element.Margin.Left, 3, element.Margin.Right, 3);
            searchButton.SetResourceReference(StyleProperty, StringTable.StringAt309()); StackPanel buttons = new() { Orientation = Orientation.Horizontal, Children = { searchButton, new Border { Width = 8 }, stopButton } };
            // LastChildFill is false, so the buttons group, added last, stays at its docked right
            // edge instead of stretching across the free space.
            DockPanel modeRow = new() { Margin = new Thickness(0, 8, 0, 0), LastChildFill = false }; StackPanel mode = new() { Orientation = Orientation.Horizontal, Children = { CreateLabel(StringTable.on()), wayBox } }; DockPanel.SetDock(buttons, Dock.Right); DockPanel.SetDock(mode, Dock.Left); modeRow.Children.Add(mode); modeRow.Children.Add(buttons); PanelLayout.TightenChildren(modeRow);
            // The bar has a fixed width of 260 and is docked left. The status text, added last,
            // fills the rest and trims with an ellipsis.
            DockPanel progress = new() { Margin = new Thickness(0, 8, 0, 0) }; progressBar.Width = 260; DockPanel.SetDock(progressBar, Dock.Left); statusBlock.Margin = new Thickness(12, 0, 0, 0); progress.Children.Add(progressBar); progress.Children.Add(statusBlock);
            // The open button marks its click as handled so it does not route on to the grid. It
            // takes its row from the cell's DataContext, and any other context is ignored.
            DataGrid grid = new() { AutoGenerateColumns = false, IsReadOnly = true, HeadersVisibility = DataGridHeadersVisibility.Column, CanUserAddRows = false, ItemsSource = results }; DataGridHelper.ApplyDataGridStyles(grid, null, false, true); FrameworkElementFactory open = new(typeof(Button)); open.SetValue(ContentProperty, StringTable.Lr()); open.SetResourceReference(StyleProperty, StringTable.oO()); open.SetValue(FocusableProperty, false); open.SetResourceReference(ForegroundProperty, StringTable.oo()); open.SetValue(ToolTipProperty, StringTable.oP()); open.AddHandler(Button.ClickEvent, new RoutedEventHandler(async (sender, e) => { e.Handled = true; if ((sender as FrameworkElement)?.DataContext is DetectionPanel.DetectionRow row) await OpenEntryAsync(row); })); grid.Columns.Add(new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = open }, Width = 30, CanUserResize = false, CanUserSort = false });
            // The enabled state and tooltip are bound one-way to properties of the row, and
            // ShowOnDisabled keeps the tooltip visible when the button is disabled.
            FrameworkElementFactory generate = new(typeof(Button)); generate.SetValue(ContentProperty, StringTable.LS()); generate.SetResourceReference(StyleProperty, StringTable.oO()); generate.SetValue(FocusableProperty, false); generate.SetBinding(IsEnabledProperty, new Binding(StringTable.op()) { Mode = BindingMode.OneWay }); generate.SetBinding(ToolTipProperty, new Binding(StringTable.oQ()) { Mode = BindingMode.OneWay }); generate.SetValue(ToolTipService.ShowOnDisabledProperty, true); generate.AddHandler(Button.ClickEvent, new RoutedEventHandler(OnGenerateClick)); grid.Columns.Add(new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = generate }, Width = 30, CanUserResize = false, CanUserSort = false });
            // Based on the application's implicit TextBlock style, so cells keep the app look and
            // add ellipsis trimming.
            Style cellStyle = new(typeof(TextBlock), (Style)Application.Current.FindResource(typeof(TextBlock))); cellStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            void AddColumn(string header, string path, DataGridLength width) => grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) { Mode = BindingMode.OneWay }, Width = width, ElementStyle = cellStyle });
            // Fixed widths of 150, 260 and 160, then a star column that takes the remaining width,
            // then 90.
            AddColumn(StringTable.oq(), StringTable.oR(), 150); AddColumn(StringTable.gu(), StringTable.@or(), 260); AddColumn(StringTable.Fv(), StringTable.oS(), 160); AddColumn(StringTable.IQ(), StringTable.StringAt214(), new DataGridLength(1, DataGridLengthUnitType.Star)); AddColumn(StringTable.Ko(), StringTable.StringAt227(), 90);
            DataGridHelper.AttachRowActions<DetectionPanel.DetectionRow>(grid, StringTable.os(), OpenEntryAsync, null, null, null, OpenEntryAsync);
            // The top stack is docked to the top, so the grid, as the last child, fills the
            // remaining height.
            grid.Margin = new Thickness(0, 8, 0, 0); StackPanel top = new() { Children = { header, modeRow, progress } }; DockPanel.SetDock(top, Dock.Top); Children.Add(top); Children.Add(grid);
            // Both the stop button and Stop only cancel the token. SearchAsync's finally block
            // restores the buttons once the analyzer or query observes the cancellation.
            searchButton.Click += async (_, _) => await SearchAsync(owner); stopButton.Click += (_, _) => cancellation?.Cancel(); RefreshCameraList(); }

        /// <summary>
        /// Accepts either of two exact formats. On failure it focuses and selects the offending box
        /// before throwing, and SearchAsync turns the exception's message into the status text.
        /// </summary>
        private DateTimeOffset ReadTime(DatePickerButton date, TextBox time) { if (!TimeOnly.TryParseExact(time.Text.Trim(), new[] { StringTable.lj(), StringTable.lK() }, CultureInfo.InvariantCulture, DateTimeStyles.None, out TimeOnly value)) { TextFieldFocus.FocusAndSelect(time); throw new ArgumentException(StringTable.oT()); } return new DateTimeOffset(date.Date.Date + value.ToTimeSpan()); }
        private static string GetWayLabel(ClipAnalyzer.Way way) => way switch { ClipAnalyzer.Way.KeyFrames => StringTable.ot(), ClipAnalyzer.Way.Download => StringTable.oU(), ClipAnalyzer.Way.Parallel => StringTable.ou(), ClipAnalyzer.Way.FastPlay => StringTable.oV(), _ => way.ToString() };
        /// <summary>
        /// Any failure except OutOfMemoryException is shown in the status line instead of
        /// propagating out of the click handler.
        /// </summary>
        private async Task OpenEntryAsync(DetectionPanel.DetectionRow row) { try { await module.ProcessEntryAsync(row.Entry); } catch (Exception ex) when (ex is not OutOfMemoryException) { global::Support.StatusText.SetStatus(statusBlock, MainWindow.DescribeException(ex), StatusTone.Failure, true); } }
        /// <summary>
        /// Rebuilds the camera list first so a newly added camera can be matched. If no item has
        /// that Id and channel, the selection becomes null. First throws if the way is not one of
        /// the five offered.
        /// </summary>
        internal void ApplySelection(Guid cameraId, int channel, DateTimeOffset from, DateTimeOffset to, ClipAnalyzer.Way way) { RefreshCameraList(); cameraBox.SelectedItem = cameraBox.Items.OfType<CameraChannel>().FirstOrDefault(item => item.Camera.Id == cameraId && item.Channel == channel); fromDate.Date = from.Date; toDate.Date = to.Date; fromTime.Text = from.ToString(StringTable.lK(), CultureInfo.InvariantCulture); toTime.Text = to.ToString(StringTable.lK(), CultureInfo.InvariantCulture); wayBox.SelectedItem = wayBox.Items.OfType<ComboBoxItem>().First(item => (ClipAnalyzer.Way)item.Tag == way); }
        internal void Stop() => cancellation?.Cancel();
        /// <summary>
        /// Raises a real Click, so the Running and selection guards in SearchAsync still apply.
        /// </summary>
        internal void TriggerSearch() => searchButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        /// <summary>
        /// A DockPanel has no Content or Foreground property of its own, so these aliases let the
        /// template factory calls use the unqualified names.
        /// </summary>
        private static readonly DependencyProperty ContentProperty = ContentControl.ContentProperty;
        private static readonly DependencyProperty ForegroundProperty = Control.ForegroundProperty;

        /// <summary>Offers every camera on its channel, keeping the chosen one when it is still there.</summary>
        private void RefreshCameraList() {
            var current = cameraBox.SelectedItem as CameraChannel;
            // One entry per camera, always on its SdkChannel.
            var items = cameras().Select(camera => new CameraChannel(camera, camera.SdkChannel, channelName(camera, camera.SdkChannel))).ToArray();
            cameraBox.ItemsSource = items;
            // Falls back to the first camera when the previous one is gone, and to null when the
            // list is empty.
            cameraBox.SelectedItem = items.FirstOrDefault(item => current != null && item.Camera.Id == current.Camera.Id && item.Channel == current.Channel) ?? items.FirstOrDefault();
        }

        /// <summary>
        /// Analyses the chosen channel's recordings over the range in the chosen way, showing the
        /// progress, then lists the events the analysis stored for that channel and range.
        /// </summary>
        private async Task SearchAsync(Window owner) {
            // Returns silently while a search runs or when no camera is selected.
            if (Running || cameraBox.SelectedItem is not CameraChannel source)
                return;
            DateTimeOffset from, to;
            try { from = ReadTime(fromDate, fromTime); to = ReadTime(toDate, toTime); }
            catch (ArgumentException ex) { global::Support.StatusText.SetStatus(statusBlock, ex.Message, StatusTone.Failure, true); return; }
            var way = (ClipAnalyzer.Way)((ComboBoxItem)wayBox.SelectedItem).Tag;
            cancellation = new CancellationTokenSource();
            // Clearing the results first means a failed or cancelled search leaves the grid empty.
            searchButton.IsEnabled = false; stopButton.IsEnabled = true; results.Clear(); progressBar.Value = 0;
            try {
                var analyzer = new ClipAnalyzer(source.Camera, source.Channel, source.Name, () => owner);
                // Progress may be reported off the UI thread, so each update is queued to the
                // Dispatcher. The fraction fits the bar's 0 to 1 range.
                await analyzer.RunAsync(from, to, way, (text, fraction, _) => Dispatcher.BeginInvoke(() => { statusBlock.Text = text; progressBar.Value = fraction; }), cancellation.Token);
                var store = EventStore.Open2(StoragePaths.Data);
                // The query runs on the thread pool with local times and is capped at
                // DetectionPanel.PageLimit. The source filter is applied after that cap, so the
                // grid can show fewer rows than the limit even when more matching events exist.
                var found = await Task.Run(() => store.ListCameraEvents(source.Camera.Id, source.Channel, from.LocalDateTime, to.LocalDateTime, DetectionPanel.PageLimit));
                foreach (var entry in found.Where(entry => entry.Source == Detection2.RecordingSourceName))
                    results.Add(new DetectionPanel.DetectionRow { Entry = entry });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is not OutOfMemoryException) { global::Support.StatusText.SetStatus(statusBlock, MainWindow.DescribeException(ex), StatusTone.Failure, true); }
            finally { cancellation.Dispose(); cancellation = null; searchButton.IsEnabled = true; stopButton.IsEnabled = false; }
        }

        /// <summary>Opens the picture saved with the row's detection.</summary>
        private void OnGenerateClick(object sender, RoutedEventArgs e) {
            e.Handled = true;
            // Also checks HasPicture, so a click without a picture does nothing even if the
            // binding has not disabled the button.
            if ((sender as FrameworkElement)?.DataContext is not DetectionPanel.DetectionRow { HasPicture: true } row)
                return;
            // Shell execution opens the file with its associated program. Only Win32Exception and
            // InvalidOperationException are reported in the status, and other exceptions
            // propagate.
            try { Process.Start(new ProcessStartInfo(row.Entry.Picture) { UseShellExecute = true }); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { global::Support.StatusText.SetStatus(statusBlock, MainWindow.DescribeException(ex), StatusTone.Failure, true); }
        }

        /// <summary>
        /// Read-only views of the status text and the row count after the filter.
        /// </summary>
        internal string StatusText => statusBlock.Text;
        internal int Found => results.Count;
        /// <summary>
        /// The optional left margin separates a label from the preceding control, and the fixed 8
        /// on the right separates it from its own control.
        /// </summary>
        internal static TextBlock CreateLabel(string text, double left = 0) => new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(left, 0, 8, 0) };
    }
}
