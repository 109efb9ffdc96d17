/*
 * Runs an acceptance check over cameras and exports or compares its results. The navigation part
 * holds a tickable camera list and run, cancel, stop and close buttons; the body holds a form,
 * export options and a channel grid. A run goes through the chosen cameras one at a time via a
 * cached ProbeResult, keeps each camera's DeviceChannel rows in rowsByCamera and its stills in
 * pictures, saves a draft, and gathers the previous drafts into a baseline. BuildReport turns all
 * rows, the form text and the ticked columns into an AcceptanceReport, which export and Compare
 * both use. runCancellation spans a whole run, while activeCancellation covers only the current
 * camera.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.App;
using CaltaRio.Core;
using Localization;
using Support;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ListBox = System.Windows.Controls.ListBox;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;

namespace App.Cameras;

/// <summary>The formats an acceptance report is exported in.</summary>
internal enum AcceptanceFormat
{
    Csv,
    Html,
    Xlsx,
}

internal sealed partial class AcceptancePage
{
    /// <summary>
    /// Invoked on every RebuildCameraList, so the list always reflects the configurations current
    /// at that moment.
    /// </summary>
    private readonly Func<IReadOnlyList<CameraConfig>> cameraSource;
    private readonly Window ownerWindow;
    private readonly ObservableCollection<CameraItem> cameraItems;
    private readonly ObservableCollection<DeviceChannel> channelRows;
    private readonly ListBox cameraList;
    private readonly TextBlock statusLabel;
    private readonly TextBlock statusTextBlock;
    private readonly Button runButton;
    private readonly Button cancelButton;
    private readonly Button browseButton;
    private readonly Button exportButton;
    private readonly CheckBox standardFormatCheck;
    private readonly CheckBox fastFormatCheck;
    private readonly CheckBox archiveFormatCheck;
    private readonly RadioButton primaryModeRadio;
    private readonly RadioButton secondaryModeRadio;
    private readonly Dictionary<string, CheckBox> checkBoxesByKey;
    private readonly TextBox operatorBox;
    private readonly TextBox jobNumberBox;
    private readonly TextBox projectBox;
    private readonly TextBox partNumberBox;
    private readonly TextBox revisionBox;
    private readonly TextBox notesBox;
    private readonly TextBox inspectorBox;
    private readonly TextBox lotBox;
    private readonly TextBox serialBox;
    private readonly TextBox locationBox;
    private readonly TextBox commentBox;
    private readonly TextBlock summaryText;
    /// <summary>
    /// Set from the list selection each time RebuildChannelRows runs.
    /// </summary>
    private Guid? selectedCameraId;
    /// <summary>
    /// Set for the whole of RunAcceptanceAsync, so a second call (a click or a selection change)
    /// made during a run returns at once.
    /// </summary>
    private bool isRunning;
    /// <summary>
    /// Non-null only during a run; AbortRun does nothing when it is null, so Stop outside a run is
    /// harmless.
    /// </summary>
    private CancellationTokenSource? runCancellation;
    /// <summary>
    /// The per-camera token source, linked to the run's one; it is null between cameras, so Cancel
    /// pressed then has no effect.
    /// </summary>
    private CancellationTokenSource? activeCancellation;
    /// <summary>
    /// Lets the cancellation handler tell a user cancel from the one-minute timeout; reset at the
    /// start of each camera.
    /// </summary>
    private bool cancelRequested;
    private readonly Button compareButton;
    private readonly UIElement navigationPanel;
    private readonly UIElement bodyPanel;
    /// <summary>
    /// Results per camera id; entries from earlier runs stay until ResetResults, so the summary,
    /// status count and report cover every camera checked since then, not only the selected one.
    /// </summary>
    private readonly Dictionary<Guid, DeviceChannel[]> rowsByCamera;
    /// <summary>
    /// The list's MaxHeight is 6 × 28 = 168 pixels; any further cameras scroll.
    /// </summary>
    private const int MaxVisibleItems = 6;
    /// <summary>
    /// The last file written by export; its folder seeds the initial directory of both the save and
    /// the open dialog.
    /// </summary>
    private string? lastExportPath;
    private bool compareWindowSuppressed;

    /// <summary>Each camera's worker client, by its settings (changed settings get a new one), kept until the page is closed.</summary>
    private readonly Dictionary<CameraConfig, ProbeResult> sessions = new();
    /// <summary>A still per camera and channel, taken from the stream the mode names.</summary>
    private readonly Dictionary<(Guid, int), byte[]> pictures = new();
    /// <summary>What the current results are compared with: the previous drafts or a report read back.</summary>
    private AcceptanceReport? baseline;
    /// <summary>
    /// Only set during a ticked run, so the null-conditional calls in the run loop do nothing for a
    /// single-camera check.
    /// </summary>
    private ProgressWindow? progressWindow;

    /// <summary>
    /// The form's facts, the two signers first; each key names its field on the page, in the
    /// report and in the report's data.
    /// </summary>
    private static readonly string[] FactKeys = ["inspector", "operator", "project", "job", "part", "revision", "lot", "serial", "location", "notes", "comment"];

    /// <summary>The report's columns: each channel property by the name it is bound and announced by.</summary>
    private static readonly (string Key, Func<DeviceChannel, string> Value)[] ColumnValues =
    [
        (StringTable.StringAt213(), c => c.Name), (StringTable.StringAt224(), c => c.Address), (StringTable.StringAt226(), c => c.Maker),
        (StringTable.StringAt227(), c => c.Model), (StringTable.StringAt222(), c => c.State), (StringTable.StringAt220(), c => c.Location),
    ];

    /// <summary>
    /// The page over <paramref name="cameraSource"/>: the camera list to tick on the left; the
    /// form, the formats, the picture stream, the actions and the channel table on the right.
    /// </summary>
    public AcceptancePage(Window owner, Func<IReadOnlyList<CameraConfig>> cameraSource)
    {
        ownerWindow = owner;
        this.cameraSource = cameraSource;
        cameraItems = new ObservableCollection<CameraItem>();
        channelRows = new ObservableCollection<DeviceChannel>();
        rowsByCamera = new Dictionary<Guid, DeviceChannel[]>();
        checkBoxesByKey = new Dictionary<string, CheckBox>();
        // Each list item is a check box whose check state is bound two-way by the same key that
        // CameraItem.Ticked raises its change with, so ticks in the list and in code stay in step.
        var template = new FrameworkElementFactory(typeof(CheckBox));
        template.SetBinding(CheckBox.IsCheckedProperty, new Binding(StringTable.StringAt211()) { Mode = BindingMode.TwoWay });
        template.SetBinding(ContentControl.ContentProperty, new Binding(StringTable.StringAt213()));
        template.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(CameraItem.Detail)));
        // Items are CameraItem wrappers, which keep the tick state separate from the CameraConfig
        // they show.
        cameraList = new ListBox { ItemsSource = cameraItems, ItemTemplate = new DataTemplate { VisualTree = template }, MinWidth = 220, MaxHeight = MaxVisibleItems * 28 };
        cameraList.SelectionChanged += OnCameraSelectionChanged;
        statusLabel = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        statusTextBlock = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        summaryText = new TextBlock { Margin = new Thickness(0, 8, 0, 0) };
        runButton = new Button { Content = StringTable.PlayLabel(), MinWidth = 90 };
        cancelButton = new Button { Content = StringTable.CancelText(), MinWidth = 90, IsEnabled = false };
        // Stop is never disabled and aborts the whole run, whereas Cancel is enabled only during a
        // run and drops just the camera being checked.
        var abortButton = new Button { Content = StringTable.StopButtonText(), MinWidth = 90 };
        exportButton = new Button { Content = StringTable.SaveText(), MinWidth = 90 };
        browseButton = new Button { Content = StringTable.OpenFolderLabel(), MinWidth = 90 };
        compareButton = new Button { Content = StringTable.SearchButtonText(), MinWidth = 90 };
        var closeButton = new Button { Content = StringTable.CloseButtonText(), MinWidth = 90 };
        runButton.Click += OnRunClickedAsync;
        cancelButton.Click += OnCancelClicked;
        abortButton.Click += OnAbortClicked;
        exportButton.Click += OnExportClickedAsync;
        browseButton.Click += OnBrowseClickedAsync;
        compareButton.Click += OnCompareClickedAsync;
        closeButton.Click += OnCloseClickedAsync;
        // Each format box is captioned with the second text from GetFormatTexts, which export also
        // uses as that format's extension; CSV starts unticked, the web page and the workbook
        // start ticked.
        fastFormatCheck = new CheckBox { Content = GetFormatTexts(AcceptanceFormat.Csv).Item2 };
        standardFormatCheck = new CheckBox { Content = GetFormatTexts(AcceptanceFormat.Html).Item2, IsChecked = true };
        archiveFormatCheck = new CheckBox { Content = GetFormatTexts(AcceptanceFormat.Xlsx).Item2, IsChecked = true };
        // Unchecked fires on the radio that loses its check whenever the other is picked, so every
        // switch of stream clears the stored pictures.
        primaryModeRadio = new RadioButton { Content = StringTable.MainStreamLabel(), IsChecked = true };
        secondaryModeRadio = new RadioButton { Content = StringTable.SubStreamLabel() };
        primaryModeRadio.Unchecked += OnModeUnchecked;
        secondaryModeRadio.Unchecked += OnModeUnchecked;
        // Stored under its header key next to the column boxes, so CheckCameraAsync and PictureOf
        // read it the same way; unticking it also disables the stream radios.
        var pictureCheck = new CheckBox { Content = StringTable.PictureHeader(), IsChecked = true };
        pictureCheck.Checked += EnableModeRadios;
        pictureCheck.Unchecked += DisableModeRadios;
        checkBoxesByKey[StringTable.PictureHeader()] = pictureCheck;
        // One box per report column, all ticked by default; BuildReport keeps only the columns
        // whose box is ticked.
        foreach (var (key, _) in ColumnValues)
            checkBoxesByKey[key] = new CheckBox { Content = key, IsChecked = true };
        // boxes[i] belongs to FactKeys[i]: the tuple assignment below and the array in BuildReport
        // list the boxes in this same order, and changing one of them alone would file the form's
        // text under the wrong keys.
        var boxes = new TextBox[FactKeys.Length];
        for (var i = 0; i < boxes.Length; i++) boxes[i] = CreateLimitedTextBox();
        (inspectorBox, operatorBox, projectBox, jobNumberBox, partNumberBox, revisionBox, lotBox, serialBox, locationBox, notesBox, commentBox) =
            (boxes[0], boxes[1], boxes[2], boxes[3], boxes[4], boxes[5], boxes[6], boxes[7], boxes[8], boxes[9], boxes[10]);
        // Only notes and comment take line breaks; the other fields stay single-line.
        notesBox.AcceptsReturn = commentBox.AcceptsReturn = true;

        var navigation = new StackPanel { Margin = new Thickness(12) };
        AddSectionHeader(navigation, StringTable.SelectDevicesOperation(), true);
        navigation.Children.Add(cameraList);
        navigation.Children.Add(CreateWrapPanel(runButton, cancelButton, abortButton, closeButton));
        navigation.Children.Add(statusLabel);
        navigationPanel = navigation;

        var form = new StackPanel();
        AddSectionHeader(form, StringTable.AcceptanceSectionTag(), true);
        // The raw fact key is the caption above each box.
        for (var i = 0; i < FactKeys.Length; i++) AddLabeledTextBox(form, FactKeys[i], boxes[i]);
        AddSectionHeader(form, StringTable.SaveText());
        form.Children.Add(CreateWrapPanel(fastFormatCheck, standardFormatCheck, archiveFormatCheck));
        // The picture box and the column boxes share one wrapping row.
        form.Children.Add(CreateWrapPanel(checkBoxesByKey.Values.ToArray()));
        form.Children.Add(CreateWrapPanel(primaryModeRadio, secondaryModeRadio));
        form.Children.Add(CreateWrapPanel(exportButton, browseButton, compareButton));
        form.Children.Add(statusTextBlock);
        form.Children.Add(summaryText);
        // Rows are channelRows, which RebuildChannelRows fills with the selected camera's results
        // only.
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, ItemsSource = channelRows, Margin = new Thickness(0, 8, 0, 0) };
        grid.Columns.Add(new DataGridTextColumn { Header = StringTable.StringAt58(), Binding = new Binding(nameof(DeviceChannel.Label)), IsReadOnly = true, Width = StarLength(0.6) });
        // Each column binds by its key as the property path, so the key must resolve on
        // DeviceChannel; only the location column is two-way and editable, and an edit there goes
        // through the Location setter, which stores it at once.
        foreach (var (key, _) in ColumnValues)
            grid.Columns.Add(new DataGridTextColumn { Header = key, Binding = new Binding(key) { Mode = key == StringTable.StringAt220() ? BindingMode.TwoWay : BindingMode.OneWay },
                IsReadOnly = key != StringTable.StringAt220(), Width = StarLength(1) });
        DataGridHelper.ApplyDataGridStyles(grid, null, false, true);
        form.Children.Add(grid);
        // Only the body scrolls; the navigation panel is returned as is.
        bodyPanel = new ScrollViewer { Content = form, Padding = new Thickness(12), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    public UIElement Navigation => navigationPanel;
    public UIElement Body => bodyPanel;

    /// <summary>
    /// The last status or failure message shown under the form.
    /// </summary>
    internal string StatusText => statusTextBlock.Text;

    /// <summary>
    /// Counts only the rows shown for the selected camera, not every camera's results.
    /// </summary>
    internal int RowCount => channelRows.Count;

    /// <summary>
    /// When true, a ticked run never opens the change window by itself; the compare button still
    /// opens it.
    /// </summary>
    internal bool SuppressCompareWindow
    {
        get => compareWindowSuppressed;
        set => compareWindowSuppressed = value;
    }

    /// <summary>
    /// Each form field takes at most 200 characters.
    /// </summary>
    private static TextBox CreateLimitedTextBox() =>
        new TextBox { MaxLength = 200 };

    /// <summary>
    /// The first header has no top margin; later ones get 14 to separate sections.
    /// </summary>
    private static void AddSectionHeader(Panel p, string s, bool first = false) =>
        p.Children.Add(new TextBlock
        {
            Text = s,
            FontWeight = FontWeights.Bold,
            FontSize = 16,
            Margin = new Thickness(0, first ? 0 : 14, 0, 8)
        });

    private static void AddLabeledTextBox(Panel p, string s, TextBox t)
    {
        // NaN width lets the box size from its stretch alignment and span the form.
        t.Width = double.NaN;
        t.HorizontalAlignment = HorizontalAlignment.Stretch;
        t.Margin = new Thickness(0, 3, 0, 8);
        t.Resources[StringTable.StringAt228()] = 10000.0;
        p.Children.Add(new TextBlock { Text = s, FontWeight = FontWeights.SemiBold });
        p.Children.Add(t);
    }

    /// <summary>
    /// Overwrites any margin already set on each element so that items in a row are spaced evenly.
    /// </summary>
    private static WrapPanel CreateWrapPanel(params UIElement[] items)
    {
        var panel = new WrapPanel();
        foreach (var item in items)
        {
            if (item is FrameworkElement fe) fe.Margin = new Thickness(0, 2, 16, 2);
            panel.Children.Add(item);
        }
        return panel;
    }

    /// <summary>
    /// The order is always CSV, web page, workbook whatever order they were ticked in; for example,
    /// with the web page and the workbook ticked the result is [Html, Xlsx], and the save dialog
    /// then uses the web page's filter.
    /// </summary>
    private IReadOnlyList<AcceptanceFormat> GetSelectedFormats() =>
        new[] { (fastFormatCheck, AcceptanceFormat.Csv), (standardFormatCheck, AcceptanceFormat.Html),
                (archiveFormatCheck, AcceptanceFormat.Xlsx) }
            .Where(p => p.Item1.IsChecked == true)
            .Select(p => p.Item2)
            .ToArray();

    /// <summary>
    /// Rebuilds the list from cameraSource while keeping ticks and selection by camera id.
    /// </summary>
    public void RebuildCameraList()
    {
        // Ticked ids and the selected id are captured before the sync replaces any items.
        var was = cameraItems.Where(t => t.Ticked).Select(t => t.Camera.Id).ToHashSet();
        var keep = (cameraList.SelectedItem as CameraItem)?.Camera.Id;
        var byId = cameraItems.ToDictionary(t => t.Camera.Id);
        DataGridHelper.SyncCollection(cameraItems, cameraSource.Invoke().Select(c =>
        {
            // An unchanged configuration keeps its existing item; a new or changed one, such as a
            // renamed camera, gets a fresh CameraItem that carries over the old tick.
            if (!byId.TryGetValue(c.Id, out var tick) || (!ReferenceEquals(tick.Camera, c)
                    && !tick.Camera.Equals(c)))
                return new CameraItem(c) { Ticked = was.Contains(c.Id) };
            return tick;
        }), t => t.Camera.Id, false);
        // Selection is restored by id; if that camera is gone nothing is selected and the grid
        // empties.
        cameraList.SelectedItem = cameraItems.FirstOrDefault(
            t => t.Camera.Id == keep);
        RebuildChannelRows();
    }

    /// <summary>
    /// Cancels only the camera being checked; the run then goes on with the next one.
    /// </summary>
    private void RequestCancel()
    {
        var cancellation = activeCancellation;
        if (cancellation == null) return;
        cancelRequested = true;
        global::CaltaRio.App.App.Audit.Log(StringTable.StringAt241(), StringTable.StringAt242(), null, null, null, null);
        // The camera's using block may already have disposed the source read above, so a disposal
        // exception here is ignored.
        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Returns (open/save dialog filter, file extension); the default branch serves the web page
    /// format.
    /// </summary>
    internal static (string, string) GetFormatTexts(AcceptanceFormat format) =>
        format switch
        {
            AcceptanceFormat.Csv => (StringTable.StringAt243(), StringTable.StringAt77()),
            AcceptanceFormat.Xlsx => (StringTable.StringAt35(), StringTable.StringAt38()),
            _ => (StringTable.StringAt244(), StringTable.StringAt76())
        };

    /// <summary>
    /// Keeps only letters, digits, '-' and '_': "Cam 1/Lobby" becomes "Cam1Lobby", and a name made
    /// only of other characters becomes empty.
    /// </summary>
    private static string SanitizeFileName(string name) =>
        new string(name.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());

    /// <summary>
    /// Any selection change clears every camera's results and pictures, then checks only the newly
    /// selected camera, without a progress window.
    /// </summary>
    private async void OnCameraSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ResetResults();
        await RunAcceptanceAsync(false);
    }

    internal static DataGridLength StarLength(double value) =>
        new DataGridLength(value, DataGridLengthUnitType.Star);

    private async void OnRunClickedAsync(object sender, RoutedEventArgs e)
    {
        await RunAcceptanceAsync(true);
    }

    /// <summary>
    /// Close stops any run and disconnects every cached worker client.
    /// </summary>
    private async void OnCloseClickedAsync(object sender, RoutedEventArgs e)
    {
        await ReleaseSessionAsync();
    }

    private async void OnExportClickedAsync(object sender, RoutedEventArgs e)
    {
        await ExportReportAsync();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e) => RequestCancel();

    private void EnableModeRadios(object sender, RoutedEventArgs e) =>
        primaryModeRadio.IsEnabled = secondaryModeRadio.IsEnabled = true;

    private void DisableModeRadios(object sender, RoutedEventArgs e) =>
        primaryModeRadio.IsEnabled = secondaryModeRadio.IsEnabled = false;

    private void OnAbortClicked(object sender, RoutedEventArgs e) => AbortRun();

    private void OnModeUnchecked(object sender, RoutedEventArgs e) => ApplyModeChange();

    /// <summary>
    /// This button reads a saved report back as the baseline, not the drafts.
    /// </summary>
    private async void OnBrowseClickedAsync(object sender, RoutedEventArgs e)
    {
        await CompareWithReportAsync();
    }

    private async void OnCompareClickedAsync(object sender, RoutedEventArgs e)
    {
        await ShowComparisonAsync();
    }

    /// <summary>
    /// Checks the ticked cameras (<paramref name="all"/>, with a progress window; the selected one
    /// when none is ticked) or only the selected camera: each through its worker client, its
    /// channels with the device's maker and model, their state and, when pictures are on, a still
    /// of each online channel. Each camera's result is kept as a draft and compared with its
    /// previous one.
    /// </summary>
    private async Task RunAcceptanceAsync(bool all)
    {
        // Overlapping runs are refused without any message.
        if (isRunning) return;
        // With all false the list stays empty, so the next line falls back to the selected camera;
        // with all true it does so only when nothing is ticked.
        var cameras = all ? cameraItems.Where(t => t.Ticked).Select(t => t.Camera).ToList() : new List<CameraConfig>();
        if (cameras.Count == 0 && cameraList.SelectedItem is CameraItem selected) cameras.Add(selected.Camera);
        // Only a Run click reports an empty choice; a selection change that leaves nothing
        // selected stays silent.
        if (cameras.Count == 0)
        {
            if (all) global::Support.StatusText.SetStatus(statusTextBlock, StringTable.NoCameraSelectedMessage(), StatusTone.Neutral, false);
            return;
        }
        isRunning = true;
        runButton.IsEnabled = false;
        cancelButton.IsEnabled = true;
        // Disposed when the method ends, after the finally block below has cleared
        // runCancellation.
        using var run = new CancellationTokenSource();
        runCancellation = run;
        var failed = 0;
        // Collects every camera's previous draft rows, which become the baseline after the loop.
        var previous = new List<AcceptanceRow>();
        // Shared by both modes; it runs on the UI context, so between awaits it can update the
        // grid and status directly.
        async Task CheckAllAsync()
        {
            foreach (var camera in cameras)
            {
                // After Stop no further camera is started.
                if (run.IsCancellationRequested) break;
                // Each camera's token ends on Stop, on Cancel through activeCancellation, or after
                // one minute, whichever comes first.
                using var step = CancellationTokenSource.CreateLinkedTokenSource(run.Token);
                step.CancelAfter(TimeSpan.FromMinutes(1));
                activeCancellation = step;
                cancelRequested = false;
                progressWindow?.UpdateProgress(camera.Id, StringTable.ProcessingStatus());
                string? error = null;
                try
                {
                    // Rows are stored only on success; a failed camera keeps whatever rows it had
                    // before in rowsByCamera.
                    var rows = await CheckCameraAsync(camera, step.Token);
                    rowsByCamera[camera.Id] = rows;
                    // The previous draft is read before SaveDraft writes the new one; the other
                    // way round, the newest draft would be this run's own and the comparison would
                    // find nothing.
                    previous.AddRange(LoadDraft(camera.Id)?.Rows ?? []);
                    SaveDraft(camera, rows);
                }
                catch (OperationCanceledException) when (step.IsCancellationRequested)
                {
                    // Cancelled by the user (this camera or the whole run), else the camera's time ran out.
                    error = cancelRequested ? StringTable.CancelledMessage() : MainWindow.DescribeException(new TimeoutException());
                    failed++;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    error = MainWindow.DescribeException(ex);
                    failed++;
                }
                finally
                {
                    // Cleared right after each camera so that a late Cancel does not reach a
                    // source that the using block disposes.
                    activeCancellation = null;
                }
                // Reported for every camera, with a null error on success.
                progressWindow?.ReportResult(camera.Id, error);
                if (error != null) global::Support.StatusText.SetFailure(statusLabel, camera.Name + StringTable.StringAt11() + error);
                // Rebuilt after each camera, so the grid and summary fill in as the run goes on.
                RebuildChannelRows();
            }
            progressWindow?.DisableStop();
        }
        try
        {
            if (all)
            {
                // The window gets AbortRun as its stop action and lists each camera by id and
                // name.
                progressWindow = new ProgressWindow(StringTable.AcceptanceSectionTag(), cameras.Select(c => (c.Id, c.Name)).ToList(), AbortRun);
                // The checks are started before the dialog call and awaited after it returns, so
                // they do not wait for the dialog.
                var work = CheckAllAsync();
                await DialogHost.ShowOwnedDialogAsync(progressWindow, ownerWindow);
                await work;
            }
            else
            {
                await CheckAllAsync();
            }
        }
        finally
        {
            // Runs even when a check throws, so the buttons and the run flag always return to
            // idle.
            isRunning = false;
            runCancellation = null;
            progressWindow = null;
            runButton.IsEnabled = true;
            cancelButton.IsEnabled = false;
        }
        // Counts the rows of every stored camera; for example, stored results of 4 and 8 channels
        // give 12.
        var results = rowsByCamera.Values.Sum(rows => rows.Length);
        // Any failed camera turns the tone to failure even when other cameras succeeded.
        global::Support.StatusText.SetStatus(statusTextBlock, $"{results}{StringTable.ChannelsLoadedSuffix()}", failed == 0 ? StatusTone.Success : StatusTone.Failure, false);
        if (previous.Count > 0)
        {
            // The baseline carries no form facts and all column keys; it replaces any report read
            // back earlier.
            baseline = new AcceptanceReport(DateTime.Now, new Dictionary<string, string>(), ColumnValues.Select(c => c.Key).ToArray(), previous);
            // The change window opens by itself only for a ticked run, when not suppressed and
            // when Compare finds at least one difference.
            if (all && !SuppressCompareWindow && Compare(baseline).Count > 0) await ShowComparisonAsync();
        }
    }

    /// <summary>One camera's channels as the worker reports them, with their stored locations.</summary>
    private async Task<DeviceChannel[]> CheckCameraAsync(CameraConfig camera, CancellationToken token)
    {
        // One client per configuration is reused across runs until ReleaseSessionAsync clears the
        // cache.
        if (!sessions.TryGetValue(camera, out var probe)) sessions[camera] = probe = new ProbeResult(camera);
        // Connect, device details and channel list are fetched in this order, all under the
        // camera's token.
        await probe.ConnectAsync(token);
        var details = await probe.GetDetailsAsync(token);
        var channels = await probe.GetChannelsAsync(token);
        // Stored locations keyed by channel number, applied to the new rows below.
        var labels = RowLabelStore.GetLabels(camera.Id);
        var rows = new List<DeviceChannel>();
        foreach (var channel in channels)
        {
            var row = new DeviceChannel
            {
                Device = camera.Id,
                Channel = channel.Number,
                Name = channel.Name,
                Address = camera.Host,
                Maker = details.Device.Manufacturer,
                Model = details.Device.Model,
                State = !channel.StateKnown ? StringTable.UnknownStateText() : !channel.Configured ? StringTable.ChannelNotConfigured()
                    : !channel.Online ? StringTable.ChannelOffline() : StringTable.StringAt286(),
            };
            // Sets the stored location without storing it again or raising a change.
            if (labels.TryGetValue(channel.Number, out var location)) row.CopyFrom(location);
            rows.Add(row);
            // The row is added before the picture is taken, so a failed picture never loses the
            // row; pictures are only taken for online channels while the picture box is ticked.
            if (checkBoxesByKey[StringTable.PictureHeader()].IsChecked != true || !channel.Online) continue;
            try
            {
                // The sub stream is used when its radio is checked; an existing picture for the
                // same camera and channel is overwritten.
                pictures[(camera.Id, channel.Number)] = await probe.GetFrameAsync(channel.Number, secondaryModeRadio.IsChecked == true, token);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or NotSupportedException)
            {
                // The channel is reported without its picture; the reason is kept in the audit log.
                global::CaltaRio.App.App.Audit.Record(StringTable.StringAt298(), StringTable.StringAt299(), camera.Id, ex.GetType().Name);
            }
        }
        return rows.ToArray();
    }

    /// <summary>Shows the selected camera's results, keeping rows (and their edits) that are still listed.</summary>
    private void RebuildChannelRows()
    {
        // The grid always follows the list selection, whatever camera is being checked.
        selectedCameraId = (cameraList.SelectedItem as CameraItem)?.Camera.Id;
        // No selection, or a camera without results, shows an empty grid.
        var shown = selectedCameraId is Guid id && rowsByCamera.TryGetValue(id, out var rows) ? rows : Array.Empty<DeviceChannel>();
        // Rows are matched by (device, channel), so rows still listed keep their objects and any
        // location edits.
        DataGridHelper.SyncCollection(channelRows, shown, r => (r.Device, r.Channel), false);
        var all = rowsByCamera.Values.SelectMany(r => r).ToList();
        // Counts online rows against all rows, then stored pictures against all rows, across every
        // camera; for 10 rows with 7 online and 5 pictures it reads 7, 10, 5, 10 with the table's
        // separators.
        summaryText.Text = $"{all.Count(r => r.State == StringTable.StringAt286())}{StringTable.StringAt283()}{all.Count}{StringTable.StringAt11()}{pictures.Count}{StringTable.StringAt283()}{all.Count}";
    }

    /// <summary>Drops every result and picture; the comparison baseline stays.</summary>
    private void ResetResults()
    {
        // Results and pictures of every camera go; the baseline and the cached clients stay.
        rowsByCamera.Clear();
        pictures.Clear();
        channelRows.Clear();
        summaryText.Text = StringTable.StringAt2();
        statusTextBlock.Text = StringTable.StringAt2();
    }

    /// <summary>Stops the whole run: the camera being checked and those after it.</summary>
    private void AbortRun()
    {
        // Does nothing outside a run.
        var run = runCancellation;
        if (run == null) return;
        // Marks the cancel as the user's, so the camera in progress reports cancellation rather
        // than a timeout through its linked token.
        cancelRequested = true;
        progressWindow?.DisableStop();
        try
        {
            run.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>Pictures taken from the other stream no longer fit: they are dropped and the next run takes them again.</summary>
    private void ApplyModeChange()
    {
        // The grid is rebuilt so the summary's picture count drops to zero.
        pictures.Clear();
        RebuildChannelRows();
    }

    /// <summary>Stops a run and gives every camera's worker client back.</summary>
    private async Task ReleaseSessionAsync()
    {
        // AbortRun only signals the run and does not wait for it to end.
        AbortRun();
        var clients = sessions.Values.ToArray();
        // The cache is emptied before disconnecting, so any later check builds new clients.
        sessions.Clear();
        foreach (var client in clients) await client.DisconnectAsync();
        global::Support.StatusText.SetStatus(statusLabel, StringTable.StringAt2(), StatusTone.Neutral, false);
    }

    /// <summary>The results of every checked camera as a report, with the form's facts and the chosen columns.</summary>
    private AcceptanceReport BuildReport()
    {
        // Only ticked columns reach the report, its rows and its comparison.
        var columns = ColumnValues.Where(c => checkBoxesByKey[c.Key].IsChecked == true).ToArray();
        // Names come from the list as it is now; rows of a camera no longer listed fall back to
        // the camera's address.
        var names = cameraItems.ToDictionary(t => t.Camera.Id, t => t.Name);
        var boxes = new[] { inspectorBox, operatorBox, projectBox, jobNumberBox, partNumberBox, revisionBox, lotBox, serialBox, locationBox, notesBox, commentBox };
        // Sorted by camera name in the current culture, then by channel number; each row's pass
        // flag is whether its state equals the online text.
        var rows = rowsByCamera.SelectMany(p => p.Value).OrderBy(r => names.GetValueOrDefault(r.Device), StringComparer.CurrentCulture).ThenBy(r => r.Channel)
            .Select(r => new AcceptanceRow(r.Device, names.GetValueOrDefault(r.Device) ?? r.Address, r.Channel, r.State == StringTable.StringAt286(),
                columns.ToDictionary(c => c.Key, c => c.Value(r))))
            .ToArray();
        // Each fact is trimmed and filed under its FactKeys key in the same order as the boxes
        // array.
        return new AcceptanceReport(DateTime.Now, FactKeys.Select((key, i) => (key, boxes[i].Text.Trim())).ToDictionary(p => p.key, p => p.Item2),
            columns.Select(c => c.Key).ToArray(), rows);
    }

    /// <summary>
    /// Returns no picture while the picture box is unticked, even when one is stored.
    /// </summary>
    private byte[]? PictureOf(AcceptanceRow row) =>
        checkBoxesByKey[StringTable.PictureHeader()].IsChecked == true ? pictures.GetValueOrDefault((row.Device, row.Channel)) : null;

    /// <summary>
    /// Writes the results in every chosen format, under one name picked once (each format with its
    /// own extension): CSV rows, a web page or a workbook, each carrying the report's data.
    /// </summary>
    private async Task ExportReportAsync()
    {
        // The report is built before asking for a file, so an empty result or no format ends here
        // without a dialog.
        var formats = GetSelectedFormats();
        var report = BuildReport();
        if (formats.Count == 0 || report.Rows.Count == 0)
        {
            global::Support.StatusText.SetStatus(statusTextBlock, StringTable.NothingToSave(), StatusTone.Neutral, false);
            return;
        }
        var cameras = report.Rows.Select(r => r.Camera).Distinct().ToArray();
        // The title is the single camera's name, or all names joined with the table's separator.
        var title = cameras.Length == 1 ? cameras[0] : string.Join(StringTable.StringAt11(), cameras);
        // The dialog shows only the first chosen format's filter and extension; the other formats
        // follow from the picked name.
        var (filter, extension) = GetFormatTexts(formats[0]);
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = filter,
            FileName = (cameras.Length == 1 ? SanitizeFileName(cameras[0]) : string.Empty) + report.At.ToString(StringTable.StringAt105()) + extension,
            InitialDirectory = lastExportPath != null ? Path.GetDirectoryName(lastExportPath) : ExportPaths.OldExportFolder,
        };
        // A cancelled dialog writes nothing and leaves the button enabled.
        if (dialog.ShowDialog(ownerWindow) != true) return;
        exportButton.IsEnabled = false;
        try
        {
            // Serialized once and embedded in the web page and the workbook alike.
            var data = ReportExport.Serialize(report);
            foreach (var format in formats)
            {
                // Each format replaces the picked extension with its own, so choosing "site" with
                // two formats writes two files named "site" with different extensions.
                var path = Path.ChangeExtension(dialog.FileName, GetFormatTexts(format).Item2);
                // Files are written off the UI thread, one format at a time.
                await Task.Run(() =>
                {
                    if (format == AcceptanceFormat.Csv) ReportExport.WriteCsv(path, report);
                    else if (format == AcceptanceFormat.Xlsx) ExcelHelpers.WriteReport(path, report, title, data, PictureOf);
                    else File.WriteAllText(path, HtmlReportHelpers.Build(report, title, data, PictureOf), new UTF8Encoding(false));
                });
                // Ends as the last file written, which the status message and both dialogs then
                // use.
                lastExportPath = path;
            }
            global::Support.StatusText.SetStatus(statusTextBlock, StringTable.StringAt3843() + Path.GetFileName(lastExportPath) + StringTable.StringAt380(), StatusTone.Success, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            global::CaltaRio.App.App.Audit.Record(StringTable.StringAt39(), StringTable.StringAt41(), null, ex.GetType().Name);
            global::Support.StatusText.SetFailure(statusTextBlock, StringTable.StringAt42());
        }
        finally
        {
            exportButton.IsEnabled = true;
        }
    }

    /// <summary>Reads an earlier report back (any exported format) and compares the results with it.</summary>
    private async Task CompareWithReportAsync()
    {
        // Offers every export format, each filter joined with '|'.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = string.Join("|", Enum.GetValues<AcceptanceFormat>().Select(f => GetFormatTexts(f).Item1)),
            InitialDirectory = lastExportPath != null ? Path.GetDirectoryName(lastExportPath) : ExportPaths.OldExportFolder,
        };
        if (dialog.ShowDialog(ownerWindow) != true) return;
        try
        {
            // Read off the UI thread; a null result means the file held no report.
            var report = await Task.Run(() => ReportExport.ReadReport(dialog.FileName));
            if (report == null)
            {
                global::Support.StatusText.SetFailure(statusTextBlock, StringTable.EmptyMessage());
                return;
            }
            // Replaces any baseline from drafts until the next run that finds drafts.
            baseline = report;
            await ShowComparisonAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            global::Support.StatusText.SetFailure(statusTextBlock, MainWindow.DescribeException(ex));
        }
    }

    /// <summary>The channels that changed since the baseline, shown in the change window.</summary>
    private async Task ShowComparisonAsync()
    {
        // Without a baseline, from a run or a file, there is nothing to compare and no window
        // opens.
        if (baseline == null)
        {
            global::Support.StatusText.SetStatus(statusTextBlock, StringTable.NothingToSave(), StatusTone.Neutral, false);
            return;
        }
        await DialogHost.ShowOwnedDialogAsync(new AcceptanceWindow(StringTable.AcceptanceSectionTag(), Compare(baseline)), ownerWindow);
    }

    /// <summary>
    /// Per channel of either side, each column whose value differs: a changed state is a result,
    /// any other change an action; the assessment is the channel's state now.
    /// </summary>
    private List<(string, string, string, string, string, AcceptanceChangeKind)> Compare(AcceptanceReport before)
    {
        // The current side is rebuilt from the stored results with only the ticked columns.
        var now = BuildReport();
        // Keyed by (device, channel), so channels present on only one side are still compared.
        var old = before.Rows.ToDictionary(r => (r.Device, r.Channel));
        var current = now.Rows.ToDictionary(r => (r.Device, r.Channel));
        var changes = new List<(string, string, string, string, string, AcceptanceChangeKind)>();
        foreach (var key in old.Keys.Union(current.Keys))
        {
            var was = old.GetValueOrDefault(key);
            var row = current.GetValueOrDefault(key);
            // Named by the current camera name when the channel still exists, else by the name in
            // the baseline.
            var channel = $"{(row ?? was)!.Camera}{StringTable.StringAt11()}{StringTable.StringAt58()}{key.Channel}";
            // A column found on only one side compares against the table's default text, so it
            // shows up as changed.
            foreach (var column in before.Columns.Union(now.Columns))
            {
                // A missing row or column counts as the default text.
                var a = was?.Values.GetValueOrDefault(column) ?? StringTable.StringAt2();
                var b = row?.Values.GetValueOrDefault(column) ?? StringTable.StringAt2();
                if (a == b) continue;
                // The assessment is the channel's current state; a change in the state column is a
                // result and any other column, such as an edited location, is an action.
                changes.Add((channel, column, a, b, row?.Values.GetValueOrDefault(StringTable.StringAt222()) ?? StringTable.StringAt2(),
                    column == StringTable.StringAt222() ? AcceptanceChangeKind.Result : AcceptanceChangeKind.Action));
            }
        }
        return changes;
    }

    /// <summary>The newest draft of a camera's results, or null when there is none.</summary>
    private static AcceptanceReport? LoadDraft(Guid camera)
    {
        // The draft folder is taken from the path a draft written now would get.
        var folder = Path.GetDirectoryName(ExportPaths.DraftPath(camera, DateTime.Now))!;
        // The most recently written file in that folder wins, whatever its name.
        var newest = Directory.Exists(folder) ? new DirectoryInfo(folder).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault() : null;
        try
        {
            // Unreadable JSON counts as no draft; file errors are not caught here.
            return newest == null ? null : System.Text.Json.JsonSerializer.Deserialize<AcceptanceReport>(File.ReadAllText(newest.FullName));
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>Keeps a camera's results of this run as a draft, to compare the next run with.</summary>
    private void SaveDraft(CameraConfig camera, DeviceChannel[] rows)
    {
        // One timestamp names the file and dates the draft.
        var at = DateTime.Now;
        var path = ExportPaths.DraftPath(camera.Id, at);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Drafts hold every column whatever is ticked, and no form facts, so later comparisons see
        // all columns.
        var report = new AcceptanceReport(at, new Dictionary<string, string>(), ColumnValues.Select(c => c.Key).ToArray(),
            rows.Select(r => new AcceptanceRow(r.Device, camera.Name, r.Channel, r.State == StringTable.StringAt286(), ColumnValues.ToDictionary(c => c.Key, c => c.Value(r)))).ToArray());
        File.WriteAllText(path, ReportExport.Serialize(report));
    }

    /// <summary>
    /// One channel's row in the grid; identity is (Device, Channel), and only Location is edited by
    /// the user and stored.
    /// </summary>
    internal sealed class DeviceChannel : INotifyPropertyChanged, IHandler<DeviceChannel>
    {
        private string locationValue = StringTable.StringAt2();

        public required Guid Device { get; init; }

        public required int Channel { get; init; }

        public string Label => $"{StringTable.StringAt58()}{Channel}";

        public string Name { get; internal set; } = StringTable.StringAt2();

        public string Address { get; internal set; } = StringTable.StringAt2();

        public string Maker { get; internal set; } = StringTable.StringAt2();

        public string Model { get; internal set; } = StringTable.StringAt2();

        public string State { get; internal set; } = StringTable.StringAt2();

        /// <summary>
        /// Storing and notifying happen only on a real change; each edit is written through
        /// RowLabelStore at once.
        /// </summary>
        public string Location
        {
            get => locationValue;
            set
            {
                if (locationValue == value) return;
                locationValue = value;
                RowLabelStore.SetLabel(Device, Channel, value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.StringAt220()));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Sets the loaded location without storing it again and without a change event.
        /// </summary>
        internal void CopyFrom(string location)
        {
            locationValue = location;
        }

        /// <summary>
        /// Copies the five reported properties, raising a change for each that differs; Location is
        /// not copied, so a grid edit survives a new check.
        /// </summary>
        public void CopyFrom(DeviceChannel other)
        {
            SetIfChanged(Name, other.Name, v => Name = v, StringTable.StringAt213());
            SetIfChanged(Address, other.Address, v => Address = v, StringTable.StringAt224());
            SetIfChanged(Maker, other.Maker, v => Maker = v, StringTable.StringAt226());
            SetIfChanged(Model, other.Model, v => Model = v, StringTable.StringAt227());
            SetIfChanged(State, other.State, v => State = v, StringTable.StringAt222());
        }

        /// <summary>
        /// Notifies by the given key, which must match the column binding for the grid to refresh.
        /// </summary>
        private void SetIfChanged(string current, string next, Action<string> apply, string propertyName)
        {
            if (current == next) return;
            apply(next);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Wraps a CameraConfig with a tick state for the camera list.
    /// </summary>
    private sealed class CameraItem : INotifyPropertyChanged
    {
        private bool ticked;

        public CameraItem(CameraConfig camera)
        {
            Camera = camera;
        }

        public CameraConfig Camera { get; }

        public string Name => Camera.Name;

        public string Detail
        {
            get
            {
                // A camera with a transport shows its transport, SDK host and port; otherwise the
                // device URL's host and port, or the raw URL when it does not parse.
                if (Camera.Transport != default)
                    return $"{DeviceTreeItem.TransportLabel(Camera.Transport)}{StringTable.StringAt11()}{Camera.SdkHost}{StringTable.StringAt442()}{Camera.SdkPort}";
                return StringTable.StringAt3819()
                       + (Uri.TryCreate(Camera.DeviceUrl, UriKind.Absolute, out var uri) ? uri.Authority : Camera.DeviceUrl);
            }
        }

        public bool Ticked
        {
            get => ticked;
            // Raises a change on every set, even when the value stays the same.
            set
            {
                ticked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.StringAt211()));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
