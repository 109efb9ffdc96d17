using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using App.Licensing;
using CaltaRio.Core;
using CaltaRio.Sdk;
using Localization;
using Support;

namespace CaltaRio.App;

/// <summary>
/// Finds the devices on the LAN, adds the chosen ones, activates new ones with a password and gives devices
/// a new address. LAN inquiries run in process (SADP over UDP); the vendor runtime's discovery and all
/// provisioning run in the SADP worker (004: <c>discovery|provision &lt;runtime&gt; &lt;output&gt;</c>), which
/// <see cref="ToolLocator.BuildStartInfo"/> starts.
/// </summary>
internal sealed class ProvisioningWindow : Window
{
    private readonly DiscoveryScanMode mode;
    private readonly bool listOnly;
    private readonly ObservableCollection<DiscoveredDevice> devices = new();
    private readonly DataGrid table;
    private readonly TextBox username = new() { MinWidth = 140, Margin = new Thickness(0, 0, 8, 0) };
    private readonly PasswordBox password = new() { MinWidth = 140, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button scanButton = new() { MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button addButton = new() { MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button activateButton = new() { MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button addressButton = new() { MinWidth = 90 };

    public ProvisioningWindow(DiscoveryScanMode mode, bool listOnly)
    {
        this.mode = mode;
        this.listOnly = listOnly;
        Title = StringTable.AddCameraTitle();
        Width = 980;
        Height = 600;
        table = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, ItemsSource = devices, HeadersVisibility = DataGridHeadersVisibility.Column };
        table.Columns.Add(new DataGridCheckBoxColumn { Binding = new Binding(nameof(DiscoveredDevice.IsSelected)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 36 });
        table.Columns.Add(new DataGridTextColumn { Header = StringTable.AddressLabel(), Binding = new Binding(nameof(DiscoveredDevice.IpAddress)) { Mode = BindingMode.OneWay }, Width = 130 });
        table.Columns.Add(new DataGridTextColumn { Header = StringTable.NameLabel(), Binding = new Binding(nameof(DiscoveredDevice.Model)) { Mode = BindingMode.OneWay }, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        table.Columns.Add(new DataGridTextColumn { Header = StringTable.ProtocolLabel(), Binding = new Binding(nameof(DiscoveredDevice.Manufacturer)) { Mode = BindingMode.OneWay }, Width = 120 });
        table.Columns.Add(new DataGridTextColumn { Binding = new Binding(nameof(DiscoveredDevice.MacAddress)) { Mode = BindingMode.OneWay }, Width = 140 });
        table.Columns.Add(new DataGridTextColumn { Binding = new Binding(nameof(DiscoveredDevice.ActivationState)) { Mode = BindingMode.OneWay }, Width = 80 });
        table.Columns.Add(new DataGridTextColumn { Binding = new Binding(nameof(DiscoveredDevice.NewIpAddress)), Width = 130 });
        table.Columns.Add(new DataGridTextColumn { Binding = new Binding(nameof(DiscoveredDevice.OperationResult)) { Mode = BindingMode.OneWay }, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

        scanButton.Content = StringTable.OnvifScanTag();
        addButton.Content = StringTable.AddCameraTitle();
        activateButton.Content = StringTable.PasswordLabel();
        addressButton.Content = StringTable.AddressLabel();
        scanButton.Click += async (_, _) => await ScanAsync();
        addButton.Click += (_, _) => AddSelected();
        activateButton.Click += async (_, _) => await ActivateSelectedAsync();
        addressButton.Click += async (_, _) => await ReaddressSelectedAsync();
        addButton.IsEnabled = !listOnly;

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        bar.Children.Add(scanButton);
        bar.Children.Add(new Label { Content = StringTable.NameLabel() });
        bar.Children.Add(username);
        bar.Children.Add(new Label { Content = StringTable.PasswordLabel() });
        bar.Children.Add(password);
        bar.Children.Add(addButton);
        bar.Children.Add(activateButton);
        bar.Children.Add(addressButton);
        var page = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        page.Children.Add(bar);
        page.Children.Add(status);
        page.Children.Add(table);
        Content = page;
        Loaded += async (_, _) =>
        {
            if (ScanOnOpen)
            {
                await ScanAsync();
            }
        };
    }

    /// <summary>The cameras already configured; found devices at their addresses are not ticked.</summary>
    public IReadOnlyList<CameraConfig> ExistingCameras { get; set; } = Array.Empty<CameraConfig>();

    public bool ScanOnOpen { get; set; }

    /// <summary>Adds the chosen devices as cameras: (camera, added, message) per device, a summary and its tone.</summary>
    public Func<IReadOnlyList<CameraConfig>, (IReadOnlyList<(CameraConfig, bool, string)>, string, StatusTone)>? AddDevices { get; set; }

    /// <summary>A device was given a new address: the old address and the new one.</summary>
    public event Func<string, string, Task>? NetworkChanged;

    /// <summary>Devices were activated: their addresses, the user name and the password they now have.</summary>
    public event Func<IReadOnlyList<string>, string, string, Task>? PasswordChanged;

    private DiscoveredDevice[] Selected => devices.Where(device => device.IsSelected).ToArray();

    private async Task ScanAsync()
    {
        scanButton.IsEnabled = false;
        var found = new List<DiscoveredDevice>();
        try
        {
            if (mode is DiscoveryScanMode.Onvif or DiscoveryScanMode.Deep)
            {
                found.AddRange((await DeviceScanner.ScanAsync(CancellationToken.None, null, null)).Item1);
            }
            if (mode is DiscoveryScanMode.Vendor or DiscoveryScanMode.Deep)
            {
                found.AddRange(await RunWorkerDiscoveryAsync());
            }
            ListFound(found);
            StatusText.SetStatus(status, devices.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), StatusTone.Neutral, false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or JsonException or System.ComponentModel.Win32Exception or System.Net.Sockets.SocketException or OperationCanceledException)
        {
            // What the LAN inquiry found before the failure is listed with it.
            ListFound(found);
            StatusText.SetStatus(status, MainWindow.DescribeException(ex), StatusTone.Failure, true);
        }
        finally
        {
            scanButton.IsEnabled = true;
        }
    }

    /// <summary>Lists the found devices, merged; those at a configured camera's address are not ticked.</summary>
    private void ListFound(List<DiscoveredDevice> found)
    {
        var known = ExistingCameras.Select(camera => camera.Host).ToHashSet(StringComparer.OrdinalIgnoreCase);
        devices.Clear();
        foreach (DiscoveredDevice device in DiscoveryResultMerger.Merge(found.Select(BrandCatalog.NormalizeDiscovery)))
        {
            device.IsSelected = !known.Contains(device.IpAddress);
            devices.Add(device);
        }
    }

    /// <summary>Runs the SADP worker with <paramref name="operation"/> on the bundled vendor runtime; the worker
    /// writes its answer to an output file, which is returned as text.</summary>
    private static async Task<string> RunWorkerAsync(string operation, string? input)
    {
        string output = Path.Combine(Path.GetTempPath(), $"sadp-{Guid.NewGuid():N}.json");
        ProcessStartInfo start = ToolLocator.BuildStartInfo(operation,
            Path.Combine(AppContext.BaseDirectory, StringTable.aCI(), StringTable.aCH()), output);
        start.RedirectStandardInput = input != null;
        try
        {
            using Process process = Process.Start(start) ?? throw new InvalidOperationException(StringTable.aCm());
            if (input != null)
            {
                await process.StandardInput.WriteAsync(input);
                process.StandardInput.Close();
            }
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            string errors = await process.StandardError.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            if (!File.Exists(output))
            {
                throw new InvalidOperationException(errors);
            }
            return await File.ReadAllTextAsync(output);
        }
        finally
        {
            File.Delete(output);
        }
    }

    private static async Task<IReadOnlyList<DiscoveredDevice>> RunWorkerDiscoveryAsync()
    {
        using JsonDocument answer = JsonDocument.Parse(await RunWorkerAsync("discovery", null));
        if (answer.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException(answer.RootElement.TryGetProperty("error", out var error) ? error.GetString() : null);
        }
        return answer.RootElement.Deserialize<DiscoveredDevice[]>() ?? Array.Empty<DiscoveredDevice>();
    }

    /// <summary>One provisioning request through the worker; throws with the worker's error code when it fails.</summary>
    internal static async Task ProvisionAsync(VendorProvisionRequest request)
    {
        using JsonDocument answer = JsonDocument.Parse(await RunWorkerAsync("provision", JsonSerializer.Serialize(request)));
        if (!answer.RootElement.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
        {
            throw new InvalidOperationException(answer.RootElement.TryGetProperty("error", out var error) ? error.GetString() : null);
        }
    }

    private void AddSelected()
    {
        if (AddDevices is null || Selected.Length == 0)
        {
            return;
        }
        CameraConfig[] configs = Selected.Select(device =>
        {
            CameraTransport transport = BrandCatalog.DiscoveryTransport(device);
            return new CameraConfig
            {
                Name = string.IsNullOrWhiteSpace(device.Name) ? device.IpAddress : device.Name,
                BrandId = device.BrandId,
                Transport = transport,
                DeviceUrl = transport == CameraTransport.Onvif ? new UriBuilder(Uri.UriSchemeHttp, device.IpAddress, device.HttpPort, StringTable.StringAt2()).Uri.AbsoluteUri : string.Empty,
                SdkHost = device.IpAddress,
                SdkPort = device.SdkPort,
                HttpPort = device.HttpPort,
                Username = username.Text.Trim(),
                Password = password.Password,
            };
        }).ToArray();
        var (results, summary, tone) = AddDevices(configs);
        foreach (var (config, added, message) in results)
        {
            DiscoveredDevice? device = devices.FirstOrDefault(candidate => candidate.IpAddress == config.SdkHost);
            if (device != null)
            {
                device.OperationResult = message;
                device.IsSelected = !added;
            }
        }
        table.Items.Refresh();
        StatusText.SetStatus(status, summary, tone, false);
    }

    private async Task ActivateSelectedAsync()
    {
        DiscoveredDevice[] chosen = Selected;
        if (chosen.Length == 0 || password.Password.Length == 0)
        {
            return;
        }
        var activated = new List<string>();
        foreach (DiscoveredDevice device in chosen)
        {
            try
            {
                await ProvisionAsync(new VendorProvisionRequest("activate", device, username.Text.Trim(), password.Password));
                device.OperationResult = StringTable.PasswordChanged();
                activated.Add(device.IpAddress);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or JsonException or System.ComponentModel.Win32Exception or OperationCanceledException)
            {
                device.OperationResult = MainWindow.DescribeException(ex);
            }
        }
        table.Items.Refresh();
        if (activated.Count > 0 && PasswordChanged != null)
        {
            await PasswordChanged(activated, username.Text.Trim(), password.Password);
        }
    }

    private async Task ReaddressSelectedAsync()
    {
        foreach (DiscoveredDevice device in Selected.Where(device => !string.IsNullOrWhiteSpace(device.NewIpAddress)))
        {
            string old = device.IpAddress;
            string address = device.NewIpAddress!.Trim();
            try
            {
                await ProvisionAsync(new VendorProvisionRequest("network", device, username.Text.Trim(), password.Password,
                    address, device.SubnetMask, device.Gateway));
                device.OperationResult = address;
                if (NetworkChanged != null)
                {
                    await NetworkChanged(old, address);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or JsonException or System.ComponentModel.Win32Exception or OperationCanceledException)
            {
                device.OperationResult = MainWindow.DescribeException(ex);
            }
        }
        table.Items.Refresh();
    }
}
