namespace App.Copying;

using System;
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

/// <summary>Lists disks with their usage, with a re-read control and the host's storage clock.</summary>
internal sealed partial class DiskUsagePanel : Border, IScanResultSink
{
    private readonly SettingsPanel connection;
    private readonly DataGrid grid;
    private readonly ObservableCollection<DiskRow> list;
    private readonly TextBlock status;
    private readonly Button refresh;
    private readonly Button format;
    private bool formatting;
    private readonly Func<CancellationToken, Task<(DateTime Latest, DateTime Now)?>>? clock;
    private readonly TextBlock clockText;
    private int clockReading;
    private readonly BusyIndicator read;
    private int clockInFlight;
    private readonly StackPanel formatPanel;
    private readonly string? hostSentence;

    private void Pulse()
    {
        // The indicator shows busy while either the connection reload or a clock read is running.
        this.read.Reading = connection.Reading || clockInFlight > 0;
    }

    internal void ShowStatus(string text, StatusTone tone) => StatusText.SetStatus(status, text, tone, true);

    internal Task RefreshAsync() => connection.ReloadAsync();

    public void OnScanStarted(SettingsPanel connection)
    {
        // Only an explicit false hides the grid. A null Supported value leaves the grid as it is.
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
        // Each read takes a new generation number. When an older read finishes after a newer one
        // has started, it must not overwrite the newer result; the check before the final status
        // update enforces that.
        int mark = ++clockReading;
        // The token waits ten seconds longer than the clock's own timeout, so the clock normally
        // reports its own timeout before this token cancels the read.
        TimeSpan limit = global::D.Clock.Timeout + TimeSpan.FromSeconds(10);
        StatusText.SetStatus(clockText, StringTable.StringAt2(), StatusTone.Neutral, true);
        StatusTone tone = StatusTone.Neutral;
        // This counts reads in progress, not just whether one is running, so overlapping reads
        // keep the busy indicator on until the last one finishes.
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
                    // A null reading means no clock value arrived in time. The text then describes
                    // the wait limit, not a date range.
                    text = global::D.DateRanges.Describe(limit);
                    tone = StatusTone.Failure;
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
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
        clockText.FontWeight = tone == StatusTone.Success ? FontWeights.Bold : FontWeights.Normal;
        StatusText.SetStatus(clockText, text, tone, true);
    }

    private sealed partial record DiskRow
    {
        public string Disk { get; init; } = string.Empty;

        public string Kind { get; init; } = string.Empty;

        public string Use { get; init; } = string.Empty;

        public string Capacity { get; init; } = string.Empty;

        public string Free { get; init; } = string.Empty;

        public string Used { get; init; } = string.Empty;

        public string State { get; init; } = string.Empty;
    }
}
