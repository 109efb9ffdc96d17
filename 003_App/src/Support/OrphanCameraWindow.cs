/*
 * Probes each configured camera site for reachability when the window loads, then sweeps the
 * checked sites, and optionally the local network, for devices and lists the ones
 * ScanResult.FindOrphans returns. The constructor builds the site checkboxes, a select-all box and
 * a network-scan box, and connects them through RefreshButtonsState and UpdateNetworkScanDefault.
 * ProbeAsync fills _sweptOk before the first sweep, and IsReachable reads it to choose the network
 * default. Each ScanAsync call installs a new _cts and compares its own token source with _cts
 * before writing, so only the newest sweep updates the grid, the per-site lines and the summary.
 * Per-site progress redraws the grid early once every selected site has reported.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.App;
using CaltaRio.Core;
using Localization;
using Device = D.SlotListItem;

namespace Support;

public sealed partial class OrphanCameraWindow : Window
{
    /// <summary>
    /// Each site paired with its checkbox, in the order the sites were passed in; filled once in
    /// the constructor and read on every sweep to see which sites are checked.
    /// </summary>
    private readonly List<(CameraConfig Site, CheckBox Box)> _checks;
    /// <summary>
    /// Holds the sites passed to the constructor until ScanAsync replaces it with just the checked
    /// sites, whose count the summary text uses.
    /// </summary>
    private IReadOnlyList<CameraConfig> _sites;
    /// <summary>
    /// Invoked on every FindOrphans call, so each result is compared against the camera inventory
    /// as it is at that moment.
    /// </summary>
    private readonly Func<IReadOnlyList<CameraConfig>> _inventory;
    private readonly ObservableCollection<CameraItem> _rows;
    private readonly DataGrid _grid;
    private readonly TextBlock _summary;
    private readonly StackPanel _siteErrors;
    private const string FindOrphansLabel = "Tìm camera mồ côi";
    private readonly Button _run;
    private readonly CheckBox _scanNetwork;
    /// <summary>
    /// Token source of the newest sweep; a sweep checks whether its own source is still this one to
    /// know whether its results may be shown.
    /// </summary>
    private CancellationTokenSource _cts;
    /// <summary>
    /// Becomes true once the user toggles the network box, and from then on
    /// UpdateNetworkScanDefault leaves that box alone.
    /// </summary>
    private bool _networkTouchedByUser;
    /// <summary>
    /// True only while UpdateNetworkScanDefault sets the network box, so the box's handlers don't
    /// record that change as a user choice.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Startup reachability result per site Id; a site with no entry counts as unreachable.
    /// </summary>
    private readonly Dictionary<Guid, bool> _sweptOk = [];

    /// <summary>
    /// Grid row that wraps a CameraRecord; CopyFrom swaps the record in place and raises change
    /// notifications, so an existing row updates instead of being replaced.
    /// </summary>
    internal sealed class CameraItem : INotifyPropertyChanged, IHandler<CameraItem>
    {
        private CameraRecord _camera;
        public CameraItem(CameraRecord camera) => _camera = camera;
        public CameraRecord Camera { get => _camera; private set => _camera = value; }
        public string Address => Camera.Address;
        public string Maker => Camera.Maker;
        public string Model => Camera.Model;
        public string Mac => Camera.Mac;
        public string SeenBy => Camera.SeenBy;
        public string InCamMesh => Camera.InCamMesh;
        public void CopyFrom(CameraItem item) => CopyFrom(item.Camera);
        internal void CopyFrom(CameraRecord camera)
        {
            // An equal record raises nothing, so syncing the same data again causes no redraw.
            if (Camera.Equals(camera))
            {
                return;
            }
            Camera = camera;
            // Raises PropertyChanged once for each name in this fixed list; a property added to
            // the row must also be listed here for in-place updates to reach its column.
            foreach (var property in new[] { StringTable.StringAt226(), StringTable.StringAt227(), StringTable.eK(), StringTable.air(), StringTable.ais() })
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }

    private void Record(IReadOnlyList<CameraRecord> discovered, bool preserveSelection)
    {
        // Rows are matched by Address; partial refreshes pass preserveSelection false and the
        // final result passes true, and the helper receives the inverse.
        DataGridHelper.SyncCollection(_rows, discovered.Select(camera => new CameraItem(camera)), item => item.Address, !preserveSelection);
    }

    /// <summary>The sites whose Id is in <paramref name="selected"/> start checked; with none selected, all do.</summary>
    public OrphanCameraWindow(IReadOnlyList<CameraConfig> sites, IReadOnlySet<Guid> selected, Func<IReadOnlyList<CameraConfig>> inventory)
        : this(sites, inventory)
    {
        if (selected.Count == 0)
        {
            return;
        }
        // The chained constructor has already filled _checks with every box checked; sites whose
        // Id is not in the set are unchecked here, which fires their Unchecked handlers, and Ids
        // that match no site are ignored.
        foreach (var (site, box) in _checks)
        {
            box.IsChecked = selected.Contains(site.Id);
        }
    }

    public OrphanCameraWindow(IReadOnlyList<CameraConfig> sites, Func<IReadOnlyList<CameraConfig>> inventory)
    {
        Title = FindOrphansLabel;

        _sites = sites;
        _inventory = inventory;

        _summary = new TextBlock { Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
        _siteErrors = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };

        _rows = [];
        // Columns are added by AddColumn and bind by CameraItem property name; sorting and editing
        // are off.
        _grid = new DataGrid
        {
            ItemsSource = _rows,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserSortColumns = false,
            ColumnWidth = new DataGridLength(1, DataGridLengthUnitType.Star),
        };
        // Address and MAC get fixed pixel widths, and the other four columns share the remaining
        // width in the ratio 1.4 : 2 : 1.6 : 1.
        AddColumn(AppText.OrphanCameras.IpAddress, nameof(CameraItem.Address), new DataGridLength(130));
        AddColumn(AppText.OrphanCameras.MacAddress, nameof(CameraItem.Mac), new DataGridLength(160));
        AddColumn(AppText.OrphanCameras.Maker, nameof(CameraItem.Maker), new DataGridLength(1.4, DataGridLengthUnitType.Star));
        AddColumn(AppText.OrphanCameras.Model, nameof(CameraItem.Model), new DataGridLength(2, DataGridLengthUnitType.Star));
        AddColumn(AppText.OrphanCameras.FoundOn, nameof(CameraItem.SeenBy), new DataGridLength(1.6, DataGridLengthUnitType.Star));
        AddColumn(AppText.OrphanCameras.OnCamMesh, nameof(CameraItem.InCamMesh), new DataGridLength(1, DataGridLengthUnitType.Star));

        // Set while RefreshButtonsState moves the select-all box to match the other boxes, so the
        // Checked or Unchecked event that follows doesn't call SetAllChecked and force every box.
        bool suppressToggle = false;
        var selectAll = new CheckBox
        {
            IsThreeState = false,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = AppText.OrphanCameras.SelectAllEverythingReached,
        };
        _scanNetwork = new CheckBox
        {
            Content = AppText.OrphanCameras.ScanNetwork,
            IsChecked = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0),
        };
        // Run stays disabled until RefreshButtonsState finds at least one site checked or the
        // network box on.
        _run = new Button
        {
            Content = AppText.OrphanCameras.SeekOrphanCameras,
            Padding = new Thickness(14, 6, 14, 6),
            IsEnabled = false,
        };
        _run.Click += OnRunClick;

        void RefreshButtonsState()
        {
            // With three sites, two of them checked and the network box on, select-all ends up
            // unchecked and Run enabled; with no sites, select-all simply follows the network box.
            int checkedCount = _checks.Count(check => check.Box.IsChecked.GetValueOrDefault());
            bool scanNetwork = _scanNetwork.IsChecked.GetValueOrDefault();
            suppressToggle = true;
            selectAll.IsChecked = checkedCount == _checks.Count & scanNetwork;
            suppressToggle = false;
            _run.IsEnabled = checkedCount > 0 | scanNetwork;
            // The status line is only set before the first sweep creates _cts, so later checkbox
            // changes don't overwrite a sweep's summary.
            if (_cts == null)
            {
                StatusText.SetStatus(_summary, checkedCount == 0 && !scanNetwork ? StringTable.avl() : StringTable.StringAt2(), StatusTone.Neutral, true);
            }
        }

        void SetAllChecked(bool selected)
        {
            if (suppressToggle)
            {
                return;
            }
            // This runs with _syncing false, so select-all also marks the network box as
            // user-chosen, and each box it sets runs its own handlers before the final refresh.
            _scanNetwork.IsChecked = selected;
            foreach (var (_, box) in _checks)
            {
                box.IsChecked = selected;
            }
            RefreshButtonsState();
        }

        // Both handlers recompute the network default before refreshing, so select-all reflects
        // the network box's new value.
        RoutedEventHandler checkedHandler = (_, _) => { UpdateNetworkScanDefault(); RefreshButtonsState(); };
        RoutedEventHandler uncheckedHandler = (_, _) => { UpdateNetworkScanDefault(); RefreshButtonsState(); };

        _checks  = [];
        // A null site list produces no site checkboxes.
        foreach (var site in _sites ?? [])
        {
            var box = new CheckBox
            {
                Content = site.Name,
                IsChecked = true,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0),
            };
            box.Checked += checkedHandler;
            box.Unchecked += uncheckedHandler;
            _checks.Add((site, box));
        }

        _scanNetwork.Checked += (_, _) => { if (!_syncing) _networkTouchedByUser = true; RefreshButtonsState(); };
        _scanNetwork.Unchecked += (_, _) => { if (!_syncing) _networkTouchedByUser = true; RefreshButtonsState(); };
        selectAll.Checked += (_, _) => SetAllChecked(true);
        selectAll.Unchecked += (_, _) => SetAllChecked(false);
        // All sites are probed together, each for up to five seconds, before the network default
        // is chosen; a sweep starts automatically only if some site is checked, so with only the
        // network box on the user has to press Run.
        Loaded += async (_, _) =>
        {
            await Task.WhenAll(_checks.Select(ProbeAsync));
            UpdateNetworkScanDefault();
            RefreshButtonsState();
            if (_checks.Any(check => check.Box.IsChecked.GetValueOrDefault()))
            {
                await ScanAsync();
            }
        };
        // Closing cancels whichever sweep is current.
        Closed += OnClosed;
        // All boxes start checked here, so select-all becomes checked, and suppressToggle turns
        // its Checked event into a no-op.
        RefreshButtonsState();

        var options = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        options.Children.Add(selectAll);
        options.Children.Add(_scanNetwork);
        foreach (var (_, box) in _checks)
        {
            options.Children.Add(box);
        }

        var closeButton = new Button
        {
            Content = AppText.OrphanCameras.Close,
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(8, 0, 0, 0),
        };
        closeButton.Click += OnClose;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
        };
        buttons.Children.Add(_run);
        buttons.Children.Add(closeButton);

        // Top-docked children stack in the order they are added, and the grid, added last, fills
        // the remaining space.
        var layout = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(options, Dock.Top);
        DockPanel.SetDock(_summary, Dock.Top);
        DockPanel.SetDock(_siteErrors, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        layout.Children.Add(options);
        layout.Children.Add(_summary);
        layout.Children.Add(_siteErrors);
        layout.Children.Add(buttons);
        layout.Children.Add(_grid);
        Content = layout;

        Width = 900;
        Height = 560;
        MinWidth = 620;
        MinHeight = 420;
    }

    private void UpdateNetworkScanDefault()
    {
        if (_networkTouchedByUser)
        {
            return;
        }
        var selected = _checks.Where(check => check.Box.IsChecked.GetValueOrDefault()).ToArray();
        // The network box turns on when no site is checked or when at least one checked site
        // answered the startup probe; if both checked sites failed, it turns off, and the same
        // happens before any probe has finished.
        bool scanNetwork = selected.Length == 0 || selected.Any(IsReachable);
        _syncing = true;
        _scanNetwork.IsChecked = scanNetwork;
        _syncing = false;
    }

    private async Task ScanAsync()
    {
        // The checked sites are captured at the start of the sweep, so checkbox changes during a
        // sweep don't alter the set being probed.
        _sites = _checks.Where(check => check.Box.IsChecked.GetValueOrDefault()).Select(check => check.Site).ToArray();
        bool scanNetwork = _scanNetwork.IsChecked.GetValueOrDefault();
        if (_sites.Count == 0 && !scanNetwork)
        {
            StatusText.SetStatus(_summary, StringTable.avl(), StatusTone.Neutral, true);
            return;
        }

        // The previous sweep is cancelled and the new source, which also times out after three
        // minutes, becomes current, so the older sweep skips all its writes.
        _cts?.Cancel();
        var sweep = _cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        // Disposed in the outer finally, so the button's activity state ends on every path out of
        // the sweep.
        IDisposable activity = ButtonActivity.Begin(_run, true);
        try
        {
            _siteErrors.Children.Clear();
            StatusText.SetStatus(_summary, StringTable.StringAt2(), StatusTone.Neutral, true);
            var foundAddresses = new List<string>();
            var rows = new List<ScanResult.DeviceRow>();
            var checklist = new List<(bool Ok, string Line)>();
            var knownAddresses = new List<string>();
            try
            {
                // Runs before any probe; if it throws, the general catch shows the exception as a
                // failure while this sweep is current.
                AccessGuard.Demand(StringTable.aTX());
                // Started without awaiting so the network scan runs while the sites are probed; it
                // is awaited after the site loop.
                var networkScan = scanNetwork ? DeviceScanner.ScanAsync(sweep.Token, null, null) : null;
                // Latest progress snapshot per site Id, used for the partial grid refresh.
                var pending = new Dictionary<Guid, (IReadOnlyList<string> Found, IReadOnlyList<Device> Devices, IReadOnlyList<string> Registered)>();
                var sites = _sites;

                void CompleteIfAllProbed()
                {
                    // A partial list is built only while this sweep is current and once every
                    // selected site has reported at least once; after that, each further report
                    // rebuilds it from all snapshots.
                    if (!ReferenceEquals(sweep, _cts) || pending.Count < sites.Count)
                    {
                        return;
                    }
                    IReadOnlyList<CameraRecord> partial = ScanResult.FindOrphans(
                        pending.SelectMany(pair => pair.Value.Devices.Select(device => new ScanResult.DeviceRow(device.Address, device.Manufacturer, device.Model, device.Mac, StringTable.FO(), sites.First(site => site.Id == pair.Key).Name, device.Serial, device.Firmware, device.Protocol))).ToArray(),
                        pending.SelectMany(pair => pair.Value.Found).ToArray(),
                        _checks.Select(check => check.Site.Host).Concat(pending.SelectMany(pair => pair.Value.Registered)).Concat(LanAddressStore.LoadAddresses()),
                        _inventory());
                    Record(partial, false);
                }

                async Task<(CameraConfig Site, (IReadOnlyList<string> Found, IReadOnlyList<Device> Devices, string Warning, IReadOnlyList<string> Registered) Result, Exception Error)> ProbeSiteAsync(CameraConfig site)
                {
                    var progress = new Progress<(IReadOnlyList<string>, IReadOnlyList<Device>, IReadOnlyList<string>)>(partial =>
                    {
                        pending[site.Id] = partial;
                        CompleteIfAllProbed();
                    });
                    try
                    {
                        var result = await DeviceCatalog.CollectDeviceDataAsync(site, sweep.Token, progress);
                        return (site, result, null);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !sweep.IsCancellationRequested)
                    {
                        return (site, default, ex);
                    }
                }

                var results = await TaskExtensions2.RunAllAsync(_sites, ProbeSiteAsync);
                // Registered addresses come only from sites that answered; stored addresses add
                // back those of sites that failed this time.
                knownAddresses.AddRange(results
                    .Where(result => result.Error == null)
                    .SelectMany(result => result.Result.Registered ?? Array.Empty<string>())
                    .Concat(LanAddressStore.LoadAddresses()));

                foreach (var (site, (found, devices, warning, registered), error) in results)
                {
                    if (error != null)
                    {
                        checklist.Add((false, site.Name + StringTable.ayi() + MainWindow.DescribeException(error)));
                        continue;
                    }
                    foundAddresses.AddRange(found);
                    // The addresses a site answered with are kept, so a later sweep in which it doesn't
                    // answer still knows its devices.
                    LanAddressStore.SaveAddresses(site.Id, registered ?? Array.Empty<string>());
                    // Counts devices whose address is not on the site's registered list, ignoring
                    // case; with a registered list of a and b and devices at a, c and d, the count
                    // is 2.
                    int unregistered = devices.Count(device => !(registered ?? Array.Empty<string>()).Contains(device.Address, StringComparer.OrdinalIgnoreCase));
                    rows.AddRange(devices.Select(device => new ScanResult.DeviceRow(device.Address, device.Manufacturer, device.Model, device.Mac, StringTable.FO(), site.Name, device.Serial, device.Firmware, device.Protocol)));
                    // The number shown is the count of distinct found addresses, ignoring case.
                    string head = $"{site.Name}{StringTable.StringAt297()}{found.Distinct(StringComparer.OrdinalIgnoreCase).Count()}{StringTable.ayJ()}";
                    string tail = warning != null
                        ? StringTable.StringAt11() + warning
                        : unregistered <= 0 ? StringTable.StringAt2() : $"{StringTable.ayj()}{unregistered}";
                    // A line counts as ok whenever there is no warning; unregistered devices alone
                    // don't mark a site as failed.
                    checklist.Add((warning == null, head + tail));
                }

                if (networkScan != null)
                {
                    var lan = (await networkScan).Item1;
                    rows.AddRange(lan.Select(device => new ScanResult.DeviceRow(device.IpAddress, device.Manufacturer, device.Model, device.MacAddress, device.Kind, StringTable.ayI(), device.Serial, device.Version, StringTable.StringAt2())));
                }

                // Stops after the awaits if a newer sweep has taken over, so stale results never
                // replace newer ones.
                if (!ReferenceEquals(sweep, _cts))
                {
                    return;
                }

                // Every site's host counts as known here, including unchecked sites.
                var known = _checks.Select(check => check.Site.Host).Concat(knownAddresses);
                IReadOnlyList<CameraRecord> orphans = ScanResult.FindOrphans(rows, foundAddresses, known, _inventory());
                Record(orphans, true);

                foreach (var (ok, line) in checklist)
                {
                    // Failed lines are split into unsupported cases, shown as warnings, and
                    // errors; each kind gets its own prefix and brush.
                    bool warning = !ok && global::Devices.StatusClassifier.IsUnsupported(line);
                    var block = new TextBlock
                    {
                        Text = (ok ? StringTable.ig() : warning ? StringTable.avn() : StringTable.StringAt285()) + line,
                        TextWrapping = TextWrapping.Wrap,
                    };
                    // A resource reference, unlike a fixed brush, keeps following the resource if
                    // it changes, such as on a theme switch.
                    block.SetResourceReference(TextBlock.ForegroundProperty, ok ? StringTable.StringAt17() : warning ? StringTable.Ll() : StringTable.StringAt278());
                    _siteErrors.Children.Add(block);
                }

                // Site counts other than one use the numbered wording; the tone is Warning when
                // orphans were found and Success when none were.
                string summary = orphans.Count != 0
                    ? $"{orphans.Count}{StringTable.ayK()}{(_sites.Count != 1 ? $"{_sites.Count}{StringTable.ayk()}" : StringTable.ayL())}{StringTable.dI()}"
                    : $"{StringTable.ayl()}{_sites.Count}{StringTable.avo()}";
                StatusText.SetStatus(_summary, summary, orphans.Count != 0 ? StatusTone.Warning : StatusTone.Success, true);
                CaltaRio.App.App.Audit.Record(StringTable.ayM(), StringTable.dy(), null, null, $"{_sites.Count}{StringTable.EN()}{orphans.Count}", null);
            }
            catch (OperationCanceledException) when (!ReferenceEquals(sweep, _cts)) { }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                if (ReferenceEquals(sweep, _cts))
                {
                    StatusText.SetStatus(_summary, MainWindow.DescribeException(ex), StatusTone.Failure, true);
                }
            }
        }
        finally
        {
            activity?.Dispose();
        }
    }

    private void AddColumn(string label, string binding, DataGridLength width)
    {
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = label,
            Binding = new Binding(binding),
            Width = width,
        });
    }

    private void OnClose(object _, RoutedEventArgs __) => DialogHost.CloseWithResult(this, true);

    /// <summary>
    /// ScanAsync handles its own errors apart from out-of-memory, so little escapes this async void
    /// handler.
    /// </summary>
    private async void OnRunClick(object sender, RoutedEventArgs e)
    {
        await ScanAsync();
    }

    private async Task<bool> ProbeAsync((CameraConfig Site, CheckBox Box) check)
    {
        // Stores the result under the site's Id as well as returning it, so IsReachable can read
        // it later; probing again overwrites the entry.
        return _sweptOk[check.Site.Id] = await ResolveSiteAsync(check.Site);
    }

    /// <summary>
    /// A site counts as reachable when its device accepts a TCP connection on its SDK port (the
    /// HTTP port when it has none) within five seconds.
    /// </summary>
    private static async Task<bool> ResolveSiteAsync(CameraConfig site)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var client = new System.Net.Sockets.TcpClient();
        try
        {
            // A port of zero or less falls back to the HTTP port; refused connections, timeouts
            // and invalid arguments all give false, while any other exception escapes to the
            // caller.
            await client.ConnectAsync(site.Host, site.SdkPort > 0 ? site.SdkPort : site.HttpPort, timeout.Token);
            return true;
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or OperationCanceledException or ArgumentException)
        {
            return false;
        }
    }

    private void OnClosed(object sender, EventArgs e)
    {
        _cts?.Cancel();
    }

    private bool IsReachable((CameraConfig Site, CheckBox Box) check)
    {
        // Both operands are evaluated, and a site that was never probed reports false.
        return _sweptOk.TryGetValue(check.Site.Id, out bool ok) & ok;
    }
}
