using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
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

internal sealed partial class AcceptancePage
{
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
    private Guid? selectedCameraId;
    private bool isRunning;
    private CancellationTokenSource? runCancellation;
    private CancellationTokenSource? activeCancellation;
    private bool cancelRequested;
    private readonly Button compareButton;
    private readonly UIElement navigationPanel;
    private readonly UIElement bodyPanel;
    private readonly Dictionary<Guid, DeviceChannel[]> rowsByCamera;
    private const int MaxVisibleItems = 6;
    private string? lastExportPath;
    private bool compareWindowSuppressed;

    public UIElement Navigation => navigationPanel;
    public UIElement Body => bodyPanel;

    internal string StatusText => statusTextBlock.Text;

    internal int RowCount => channelRows.Count;

    internal bool SuppressCompareWindow
    {
        get => compareWindowSuppressed;
        set => compareWindowSuppressed = value;
    }

    /// <summary>
    /// Caps typed input at 200 characters for the form fields.
    /// </summary>
    private static TextBox CreateLimitedTextBox() =>
        new TextBox { MaxLength = 200 };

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
        // NaN width lets the box stretch to the panel instead of keeping a fixed width.
        t.Width = double.NaN;
        t.HorizontalAlignment = HorizontalAlignment.Stretch;
        t.Margin = new Thickness(0, 3, 0, 8);
        t.Resources[StringTable.StringAt228()] = 10000.0;
        p.Children.Add(new TextBlock { Text = s, FontWeight = FontWeights.SemiBold });
        p.Children.Add(t);
    }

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
    /// Order of the result is fixed as Csv, Html, Xlsx regardless of checkbox layout; empty when
    /// nothing is checked.
    /// </summary>
    private IReadOnlyList<AcceptanceFormat> GetSelectedFormats() =>
        new[] { (fastFormatCheck, AcceptanceFormat.Csv), (standardFormatCheck, AcceptanceFormat.Html),
                (archiveFormatCheck, AcceptanceFormat.Xlsx) }
            .Where(p => p.Item1.IsChecked == true)
            .Select(p => p.Item2)
            .ToArray();

    public void RebuildCameraList()
    {
        // Ticks and selection are captured before the sync, because replaced items would otherwise
        // lose both.
        var was = cameraItems.Where(t => t.Ticked).Select(t => t.Camera.Id).ToHashSet();
        var keep = (cameraList.SelectedItem as CameraItem)?.Camera.Id;
        var byId = cameraItems.ToDictionary(t => t.Camera.Id);
        DataGridHelper.SyncCollection(cameraItems, cameraSource.Invoke().Select(c =>
        {
            // Keep the existing item only when it wraps the same config, by reference or by value;
            // a changed config gets a fresh item so its bound Name and Detail are re-read, and its
            // tick is carried over by Id.
            if (!byId.TryGetValue(c.Id, out var tick) || (!ReferenceEquals(tick.Camera, c)
                    && !tick.Camera.Equals(c)))
                return new CameraItem(c) { Ticked = was.Contains(c.Id) };
            return tick;
        }), t => t.Camera.Id, false);
        // Re-selects by Id rather than by item, since the previously selected item may have been
        // replaced; null when that camera is gone.
        cameraList.SelectedItem = cameraItems.FirstOrDefault(
            t => t.Camera.Id == keep);
        RebuildChannelRows();
    }

    private void RequestCancel()
    {
        // Reads the field once so a run that clears it mid-call cannot leave a null reference
        // between the check and Cancel.
        var cancellation = activeCancellation;
        if (cancellation == null) return;
        // The flag is set before cancelling so code observing the token can already see the cancel
        // was requested.
        cancelRequested = true;
        global::CaltaRio.App.App.Audit.Log(StringTable.StringAt241(), StringTable.StringAt242(), null, null, null, null);
        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Any format other than Csv or Xlsx falls through to the Html texts.
    /// </summary>
    internal static (string, string) GetFormatTexts(AcceptanceFormat format) =>
        format switch
        {
            AcceptanceFormat.Csv => (StringTable.StringAt243(), StringTable.StringAt77()),
            AcceptanceFormat.Xlsx => (StringTable.StringAt35(), StringTable.StringAt38()),
            _ => (StringTable.StringAt244(), StringTable.StringAt76())
        };

    /// <summary>
    /// Keeps only letters, digits, '-' and '_': "Cam 1/A" becomes "Cam1A"; a name with none of
    /// these yields an empty string.
    /// </summary>
    private static string SanitizeFileName(string name) =>
        new string(name.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());

    /// <summary>
    /// Any selection change discards old results and re-runs with false, unlike the Run button
    /// which passes true.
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

        public string Location
        {
            get => locationValue;
            set
            {
                // Returning on an equal value avoids a store write and a change event for no-op
                // edits from binding.
                if (locationValue == value) return;
                locationValue = value;
                // Each edit is persisted per device and channel before listeners are notified.
                RowLabelStore.SetLabel(Device, Channel, value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.StringAt220()));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Sets the backing field directly, so loading a stored label neither writes it back to the
        /// store nor raises PropertyChanged.
        /// </summary>
        internal void CopyFrom(string location)
        {
            locationValue = location;
        }

        /// <summary>
        /// Copies only the device-derived fields; Location is left untouched so a user's edit
        /// survives a refresh.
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
        /// Raises PropertyChanged only for fields that actually changed, keeping grid refreshes
        /// minimal.
        /// </summary>
        private void SetIfChanged(string current, string next, Action<string> apply, string propertyName)
        {
            if (current == next) return;
            apply(next);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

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
                // A non-default transport means an SDK connection shown as host and port;
                // otherwise the device URL is shown.
                if (Camera.Transport != default)
                    return $"{DeviceTreeItem.TransportLabel(Camera.Transport)}{StringTable.StringAt11()}{Camera.SdkHost}{StringTable.StringAt442()}{Camera.SdkPort}";
                return StringTable.StringAt3819()
                       + (Uri.TryCreate(Camera.DeviceUrl, UriKind.Absolute, out var uri) ? uri.Authority : Camera.DeviceUrl);
            }
        }

        public bool Ticked
        {
            get => ticked;
            set
            {
                // Raises the change event even when the value is unchanged.
                ticked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.StringAt211()));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
