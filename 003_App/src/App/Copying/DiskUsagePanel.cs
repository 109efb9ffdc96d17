/*
 * Shows a device's disks as a read-only grid built from the disk list of a storage editor that the
 * panel keeps hidden inside itself. When the editor finishes a read, OnScanCompleted rebuilds the
 * rows and, if a document was loaded, starts a clock read whose text shows the span of recordings.
 * The refresh and format buttons both end by calling the editor's ReloadAsync. UpdateActions
 * recomputes which buttons are usable after every state change, and Pulse keeps the busy indicator
 * on while the editor or any clock read is working.
 */
namespace App.Copying;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using App.Charting;
using Support;
using CaltaRio.App;
using Localization;
using App.Devices;

/// <summary>Lists disks with their usage, with a re-read control and the host's storage clock.</summary>
internal sealed partial class DiskUsagePanel : Border, IScanResultSink
{
    private readonly SettingsPanel connection;
    private readonly DataGrid grid;
    private readonly ObservableCollection<DiskRow> list;
    private readonly TextBlock status;
    private readonly Button refresh;
    private readonly Button format;
    /// <summary>
    /// True while a format call is awaited; through UpdateActions it disables both buttons.
    /// </summary>
    private bool formatting;
    private readonly Func<CancellationToken, Task<(DateTime Latest, DateTime Now)?>>? clock;
    private readonly TextBlock clockText;
    /// <summary>
    /// Counts clock reads started; each read keeps its own number, and only the newest one writes
    /// its result.
    /// </summary>
    private int clockReading;
    private readonly BusyIndicator read;
    /// <summary>
    /// Clock reads still awaiting a result; a count rather than a flag, because reads can overlap.
    /// </summary>
    private int clockInFlight;
    private readonly StackPanel formatPanel;
    private readonly string? hostSentence;
    private readonly Func<DiskUsagePanel, DiskInfo, Task>? formatDisk;

    /// <param name="connection">The editor of the device's storage resource; its document holds the disks.</param>
    /// <param name="clock">Reads the two ends of the device's recordings (the page's EditorPanelAdapter.LoadDateRangeAsync); the panel shows the span between them; null where the device keeps none.</param>
    /// <param name="formatDisk">Formats a disk (the host confirms and reports progress through <see cref="ShowStatus"/>); null where formatting is not offered.</param>
    /// <param name="formatText">The format button's caption.</param>
    /// <param name="hostSentence">Announced on the format row when the device does not report its disks.</param>
    internal DiskUsagePanel(SettingsPanel connection, Func<CancellationToken, Task<(DateTime Latest, DateTime Now)?>>? clock,
        Func<DiskUsagePanel, DiskInfo, Task>? formatDisk, string formatText, string? hostSentence)
    {
        this.connection = connection;
        this.clock = clock;
        this.formatDisk = formatDisk;
        this.hostSentence = hostSentence;
        SettingsPanel.ApplyFrameStyle(this);
        list = new ObservableCollection<DiskRow>();
        grid = new DataGrid
        {
            ItemsSource = list,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.None,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // Headers are hidden, so the columns carry empty headers and bind by property name to
        // DiskRow; the first column takes the remaining width.
        AddTextColumn(string.Empty, nameof(DiskRow.Disk), new DataGridLength(1, DataGridLengthUnitType.Star));
        AddTextColumn(string.Empty, nameof(DiskRow.Kind), new DataGridLength(80));
        AddTextColumn(string.Empty, nameof(DiskRow.Use), new DataGridLength(60));
        AddTextColumn(string.Empty, nameof(DiskRow.Capacity), new DataGridLength(90));
        AddTextColumn(string.Empty, nameof(DiskRow.Free), new DataGridLength(90));
        AddTextColumn(string.Empty, nameof(DiskRow.Used), new DataGridLength(90));
        AddTextColumn(string.Empty, nameof(DiskRow.State), new DataGridLength(100));
        grid.SelectionChanged += OnSelectionChanged;
        status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        clockText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        read = new BusyIndicator();
        refresh = new Button { Content = StringTable.Gl(), Margin = new Thickness(8, 0, 0, 0) };
        refresh.Click += OnRefresh;
        format = new Button { Content = formatText, IsEnabled = false };
        format.Click += OnFormatClick;
        formatPanel = new StackPanel { Orientation = Orientation.Horizontal, Children = { format } };
        var actions = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(refresh, Dock.Right);
        actions.Children.Add(refresh);
        actions.Children.Add(formatPanel);
        // The editor itself stays hidden; its rows are shown here as the disk grid.
        var editorHost = new Grid { Visibility = Visibility.Collapsed, Children = { connection } };
        (connection.StatusLine.Parent as Panel)?.Children.Remove(connection.StatusLine);
        // The header pairs the editor's title with the busy indicator that Pulse drives.
        var header = BusyIndicator.HeaderRow(new TextBlock { Text = connection.Title, FontSize = 17, FontWeight = FontWeights.SemiBold }, read);
        // The editor's status line, detached from its own panel just above because a WPF element
        // can have only one parent, is placed under the grid here.
        Child = new StackPanel { Children = { header, clockText, grid, connection.StatusLine, status, actions, editorHost } };
        connection.Host = this;
        // Rows read before the panel was built are filled in now instead of waiting for the next
        // scan.
        if (connection.Rows.Count > 0) OnScanCompleted(connection, connection.Rows);
        UpdateActions();
    }

    /// <summary>Fills the grid from the disks of the document just read and reads the clock again.</summary>
    public void OnScanCompleted(SettingsPanel connection, IReadOnlyList<SettingsPanel.FieldRow> rows)
    {
        // The grid is rebuilt from scratch on each scan from the parameter connection's
        // Config.Disks; the rows argument is not read, and a missing config gives an empty grid.
        list.Clear();
        foreach (DiskInfo disk in connection.Config?.Disks ?? new List<DiskInfo>())
        {
            // Used space is clamped at zero when free exceeds capacity. Example: capacity 1000 MB
            // and free 250 MB give 750 MB used and a Use of 750 * 100 / 1000 = 75; capacity 0
            // leaves Use blank, avoiding a division by zero. Sizes are multiplied by 1024 * 1024
            // to turn MB into bytes for FormatBytes.
            double usedMb = Math.Max(0, disk.CapacityMb - disk.FreeMb);
            list.Add(new DiskRow
            {
                Disk = disk.Name,
                Kind = disk.Kind,
                Use = disk.CapacityMb > 0 ? global::Devices.SizeFormatter.FormatWithSuffix(usedMb * 100 / disk.CapacityMb) : string.Empty,
                Capacity = global::Devices.SizeFormatter.FormatBytes(disk.CapacityMb * 1024 * 1024),
                Free = global::Devices.SizeFormatter.FormatBytes(disk.FreeMb * 1024 * 1024),
                Used = global::Devices.SizeFormatter.FormatBytes(usedMb * 1024 * 1024),
                State = Localizer.LocalizeKeyword(disk.Status)
            });
        }
        // Supported being null or true shows the grid; only an explicit false keeps it hidden, as
        // OnScanStarted set it.
        if (connection.Supported is not false) grid.Visibility = Visibility.Visible;
        UpdateActions();
        Pulse();
        // The clock read is started without awaiting so the grid shows at once; LoadRangeAsync
        // catches its own errors.
        if (connection.LoadedDocument) _ = LoadRangeAsync();
    }

    private void UpdateActions()
    {
        // Both buttons wait while the editor is busy or a format runs; format also needs a
        // callback and a selected row, and refresh is hidden for an unsupported device.
        bool idle = !connection.Busy && !formatting;
        refresh.IsEnabled = idle;
        refresh.Visibility = connection.Supported is false ? Visibility.Collapsed : Visibility.Visible;
        format.IsEnabled = idle && formatDisk != null && grid.SelectedIndex >= 0;
        format.Visibility = formatDisk != null ? Visibility.Visible : Visibility.Collapsed;
        // An unsupported device's sentence is shown in the status line below instead.
        connection.StatusLine.Visibility = connection.Supported is false ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void OnFormatClick(object sender, RoutedEventArgs e)
    {
        // The grid lists the document's disks in order, so the selected index names the disk.
        int index = grid.SelectedIndex;
        // The index is checked against the current disk list, so a selection that no longer
        // matches it does nothing.
        if (formatDisk is null || connection.Config?.Disks is not { } disks || index < 0 || index >= disks.Count) return;
        formatting = true;
        UpdateActions();
        try
        {
            using (ButtonActivity.Begin(format, true))
            {
                await formatDisk(this, disks[index]);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Failures other than out of memory go to the panel's status line instead of escaping
            // this async void handler.
            ShowStatus(global::d.ErrorFormatter.Message(ex), StatusTone.Failure);
        }
        finally
        {
            formatting = false;
            UpdateActions();
        }
        // The document is read again after formatting, whether it succeeded or failed, so the grid
        // shows the disks' new state.
        await connection.ReloadAsync();
    }

    private void Pulse()
    {
        // The indicator stays on while either the editor reads or at least one clock read is
        // pending.
        this.read.Reading = connection.Reading || clockInFlight > 0;
    }

    internal void ShowStatus(string text, StatusTone tone) => StatusText.SetStatus(status, text, tone, true);

    internal Task RefreshAsync() => connection.ReloadAsync();

    public void OnScanStarted(SettingsPanel connection)
    {
        // Only an explicit false hides the grid and shows the editor's unsupported sentence; the
        // host sentence, when given, is announced on the format row.
        if (connection.Supported is false)
        {
            this.grid.Visibility = Visibility.Collapsed;
            StatusText.SetStatus(this.status, connection.UnsupportedSentence!, StatusTone.Unsupported, true);
            if (hostSentence is not null) BindingHelper.Announce(this.formatPanel, hostSentence);
        }

        this.UpdateActions();
        this.Pulse();
    }

    private void AddTextColumn(string header, string path, DataGridLength width)
    {
        grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path), Width = width });
    }

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        using (ButtonActivity.Begin(refresh, true))
        {
            await connection.ReloadAsync();
        }
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateActions();
    }

    private async Task LoadRangeAsync()
    {
        if (clock is null) return;
        // Each call takes a new mark; if another read starts before this one ends, this one's
        // result is dropped at the end, so only the latest text shows.
        int mark = ++clockReading;
        // The limit is the shared clock timeout plus ten seconds; a null reading is also described
        // with this limit.
        TimeSpan limit = global::D.Clock.Timeout + TimeSpan.FromSeconds(10);
        StatusText.SetStatus(clockText, StringTable.StringAt2(), StatusTone.Neutral, true);
        StatusTone tone = StatusTone.Neutral;
        // The finally below always undoes this increment, so the indicator turns off once every
        // overlapping read has ended.
        ++clockInFlight;
        Pulse();
        string text;
        try
        {
            try
            {
                using CancellationTokenSource timeout = new(limit);
                (DateTime Latest, DateTime Now)? reading = await clock(timeout.Token);
                if (reading is not null)
                {
                    text = global::D.DateRanges.Describe(reading.Value.Latest, reading.Value.Now);
                    tone = StatusTone.Success;
                }
                else
                {
                    // A null reading is shown as a failure, described by the time limit.
                    text = global::D.DateRanges.Describe(limit);
                    tone = StatusTone.Failure;
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // An exception, such as a cancellation from the timeout token, leaves the tone
                // neutral and is recorded in the audit log with its message.
                text = StringTable.StringAt2();
                global::CaltaRio.App.App.Audit.RecordFailure(StringTable.AuditCategory(), StringTable.StringAt299(), null, global::d.ErrorFormatter.Message(ex), null, null);
            }
        }
        finally
        {
            --clockInFlight;
            Pulse();
        }

        if (clockReading != mark) return;
        // A successful reading is shown in bold; every other outcome in normal weight.
        clockText.FontWeight = tone == StatusTone.Success ? FontWeights.Bold : FontWeights.Normal;
        StatusText.SetStatus(clockText, text, tone, true);
    }

    private sealed partial record DiskRow
    {
        /// <summary>
        /// Each property is bound by name to a column added in the constructor, and all default to
        /// empty so unset cells show blank.
        /// </summary>
        public string Disk { get; init; } = string.Empty;

        public string Kind { get; init; } = string.Empty;

        public string Use { get; init; } = string.Empty;

        public string Capacity { get; init; } = string.Empty;

        public string Free { get; init; } = string.Empty;

        public string Used { get; init; } = string.Empty;

        public string State { get; init; } = string.Empty;
    }
}
