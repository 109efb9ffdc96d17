/*
 * A dialog that lists the cameras on a recorder's slots and the other devices found on the same
 * LAN, and lets the user give ticked devices a new address, mask and gateway. The constructor
 * works out this computer's card toward the recorder, builds grid columns bound to DeviceRow
 * properties, and scans once the window loads. RunScanAsync calls the supplied scan delegate and
 * then a LAN discovery on that card, and ShowRows hands the rows to DataGridHelper.SyncCollection
 * keyed by DeviceRow.Key. A generation counter drops the results of superseded scans. QueryAsync
 * provisions each ticked row in turn, records every outcome on its row, then rescans.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

using CaltaRio.Core;
using CaltaRio.Sdk;
using Localization;
using Support;
using App.Charting;
using D;
using StatusTone = CaltaRio.App.StatusTone;

namespace App.Cameras;

internal sealed partial class DeviceScanWindow : Window
	{
		private readonly ObservableCollection<DeviceRow> rows;
		private readonly DataGrid grid;
		private readonly TextBlock statusText;
		private readonly CheckBox tickAllBox;
		private readonly Button scanButton;
		private readonly Button applyButton;
		/// <summary>
		/// These describe this computer's card toward the recorder. Each falls back to the shared
		/// default string when no card matches.
		/// </summary>
		private readonly string ownAddress;
		private readonly string ownMask;
		private readonly string ownGateway;
		private readonly string ownAdapter;
		/// <summary>
		/// True when no card is found or the recorder is not on the card's LAN. It skips the LAN
		/// inquiry and keeps apply disabled.
		/// </summary>
		private readonly bool limited;
		private readonly Func<IProgress<ScanResult>, CancellationToken, Task<ScanResult>> scan;
		private readonly Func<string, string> resolve;
		private readonly Func<int, CancellationToken, Task<bool>> checkSlot;
		private IReadOnlyList<CameraDevice> knownDevices;
		/// <summary>
		/// Minimum width of the star-sized result column. FitWidthToColumns reserves the same 220
		/// per star column.
		/// </summary>
		private const double MinStarWidth=220d;
		/// <summary>
		/// Incremented at the start of each scan. Only callbacks from the latest scan update rows,
		/// status or buttons.
		/// </summary>
		private int scanGeneration;
		/// <summary>What the last LAN inquiry found beside the recorder.</summary>
		private IReadOnlyList<DiscoveredDevice> lanDevices=Array.Empty<DiscoveredDevice>();

		/// <summary>
		/// scan reads the recorder's slots (reporting what it has on the way) and names the recorder's
		/// address in Found; resolve gives the known password of the device at an address; checkSlot
		/// tells whether the recorder reaches the device of a slot again. The LAN inquiry runs on the
		/// card this computer reaches the recorder by; limited, when it reaches it through none, leaves
		/// the inquiry out.
		/// </summary>
		public DeviceScanWindow(string recorderName,string recorderAddress,Func<IProgress<ScanResult>,CancellationToken,Task<ScanResult>> scan,Func<string,string> resolve,Func<int,CancellationToken,Task<bool>> checkSlot)
		{
			this.scan=scan;
			this.resolve=resolve;
			this.checkSlot=checkSlot;
			knownDevices=Array.Empty<CameraDevice>();
			// An unparseable recorder address leaves target null, and the chain below then gives a
			// null own and limited true.
			IPAddress target=IPAddress.TryParse(recorderAddress,out IPAddress parsed) ? parsed : null;
			string source=target==null ? null : LocalNetworks.SourceFor(target);
			LocalNetworks.LocalNetwork own=LocalNetworks.Ipv4().FirstOrDefault(network => network.Address==source);
			ownAddress=own?.Address ?? StringTable.StringAt2();
			ownMask=own?.Mask ?? StringTable.StringAt2();
			ownAdapter=own?.Card ?? StringTable.StringAt2();
			// Uses the first IPv4 gateway of the adapter whose Id equals ownAdapter.
			ownGateway=NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(card => card.Id==ownAdapter)?.GetIPProperties().GatewayAddresses
				.Select(gateway => gateway.Address).FirstOrDefault(address => address.AddressFamily==AddressFamily.InterNetwork)?.ToString() ?? StringTable.StringAt2();
			limited=own==null||!LocalNetworks.OnSameLan(target,new[] { own });
			Title=$"{StringTable.AddressLabel()}{StringTable.StringAt11()}{recorderName}";
			SizeToContent=System.Windows.SizeToContent.WidthAndHeight;
			MaxWidth=SystemParameters.WorkArea.Width-40d;
			WindowStartupLocation=WindowStartupLocation.CenterOwner;
			SetResourceReference(StyleProperty,typeof(Window));
			rows=new ObservableCollection<DeviceRow>();
			// The height cap holds only until FitWidthToColumns switches the window to manual
			// sizing.
			grid=new DataGrid { ItemsSource=rows,AutoGenerateColumns=false,CanUserAddRows=false,CanUserDeleteRows=false,HeadersVisibility=DataGridHeadersVisibility.Column,MaxHeight=420d };
			DataGridHelper.ApplyDataGridStyles(grid,null,false,true);
			// A floor for the header-measured widths of the edit and password columns.
			GridLayout layout=new GridLayout { Grid=grid,MinWidth=110d };
			FrameworkElementFactory tick=new FrameworkElementFactory(typeof(CheckBox));
			// Updating on PropertyChanged runs the row's Ticked setter, and through it
			// OnRowTicked, as soon as the box is clicked.
			tick.SetBinding(ToggleButton.IsCheckedProperty,new Binding(StringTable.StringAt211()) { Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged });
			DataGridHelper.ResetFactoryLayout(tick);
			grid.Columns.Add(new DataGridTemplateColumn { CellTemplate=new DataTemplate { VisualTree=tick },Width=34d });
			AddTextColumn(StringTable.StringAt19(),StringTable.SlotPropertyName(),DataGridLength.Auto,null,ref layout);
			AddTextColumn(StringTable.ht(),StringTable.StringAt224(),DataGridLength.Auto,null,ref layout);
			AddTextColumn(StringTable.StringAt2(),nameof(DeviceRow.Mask),DataGridLength.Auto,null,ref layout);
			AddTextColumn(StringTable.StringAt2(),nameof(DeviceRow.Gateway),DataGridLength.Auto,null,ref layout);
			AddTextColumn(StringTable.StringAt2(),StringTable.eK(),DataGridLength.Auto,null,ref layout);
			AddTextColumn(StringTable.hw(),StringTable.StringAt227(),DataGridLength.Auto,null,ref layout);
			AddTextColumn(StringTable.Gg(),StringTable.eJ(),DataGridLength.Auto,null,ref layout);
			AddEditColumn(StringTable.AddressLabel(),StringTable.ef(),null,ref layout);
			// A camera on a recorder slot keeps the recorder's mask and gateway: only its address is edited.
			AddEditColumn(StringTable.StringAt2(),StringTable.eg(),nameof(DeviceRow.AddressOnly),ref layout);
			AddEditColumn(StringTable.StringAt2(),StringTable.eI(),nameof(DeviceRow.AddressOnly),ref layout);
			FrameworkElementFactory password=new FrameworkElementFactory(typeof(PasswordEditor));
			password.SetBinding(PasswordEditor.ValueProperty,new Binding(StringTable.ek()) { Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged });
			// Rows whose password was already resolved show the placeholder instead of a password
			// box.
			password.SetBinding(PasswordEditor.NeededProperty,new Binding(nameof(DeviceRow.NeedsPassword)));
			grid.Columns.Add(new DataGridTemplateColumn { Header=StringTable.PasswordLabel(),CellTemplate=new DataTemplate { VisualTree=password },Width=HeaderWidth(StringTable.PasswordLabel(),ref layout) });
			// The result takes the colour its tone names (a resource key).
			Style result=new Style(typeof(TextBlock));
			result.Setters.Add(new Setter(TextBlock.TextWrappingProperty,TextWrapping.Wrap));
			// Each of the three tones switches the foreground to the resource of that name. Any
			// other tone value keeps the default foreground.
			foreach(string tone in new[] { StringTable.StringAt275(),StringTable.StringAt278(),StringTable.UnavailableTone() })
			{
				DataTrigger trigger=new DataTrigger { Binding=new Binding(StringTable.em()),Value=tone };
				trigger.Setters.Add(new Setter(TextBlock.ForegroundProperty,new DynamicResourceExtension(tone)));
				result.Triggers.Add(trigger);
			}
			AddTextColumn(StringTable.StringAt172(),StringTable.StringAt281(),new DataGridLength(1d,DataGridLengthUnitType.Star),result,ref layout);
			grid.Columns[grid.Columns.Count-1].MinWidth=MinStarWidth;
			tickAllBox=new CheckBox { Content=StringTable.StringAt471(),Margin=new Thickness(0d,0d,12d,0d),VerticalAlignment=VerticalAlignment.Center };
			tickAllBox.Click+=OnTickAllClick;
			scanButton=new Button { Content=StringTable.OnvifScanTag(),MinWidth=90d };
			scanButton.Click+=OnScanClick;
			applyButton=new Button { Content=StringTable.AddressLabel(),MinWidth=100d,IsEnabled=false };
			applyButton.Click+=OnApplyClick;
			// IsCancel lets Escape close the window as well.
			Button closeButton=new Button { Content=StringTable.CloseButtonText(),MinWidth=80d,Margin=new Thickness(8d,0d,0d,0d),IsCancel=true };
			closeButton.Click+=OnCloseClick;
			statusText=new TextBlock { TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0d,8d,0d,8d) };
			StackPanel top=new StackPanel { Orientation=Orientation.Horizontal,Margin=new Thickness(0d,0d,0d,8d),Children= { tickAllBox,scanButton } };
			StackPanel buttons=new StackPanel { Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Children= { applyButton,closeButton } };
			DockPanel page=new DockPanel { Margin=new Thickness(12d) };
			DockPanel.SetDock(top,Dock.Top);
			DockPanel.SetDock(buttons,Dock.Bottom);
			// A docked child sits inside those docked before it, so the status line lands just
			// above the buttons. The grid is added last and fills the remaining space.
			DockPanel.SetDock(statusText,Dock.Bottom);
			page.Children.Add(top);
			page.Children.Add(buttons);
			page.Children.Add(statusText);
			page.Children.Add(grid);
			Content=page;
			// The first scan starts when the window loads.
			Loaded+=OnScanClick;
		}

		/// <summary>
		/// Reads the recorder's slots and asks the LAN beside it, then shows one row per slot that
		/// holds a device and one per other device found; rows already shown keep what the user
		/// typed. A later scan makes an earlier one's answer stale. After an apply the status line
		/// keeps the apply's summary.
		/// </summary>
		private async Task RunScanAsync(bool afterApply)
		{
			// Captured so every callback and continuation can check whether a newer scan has
			// started since.
			int generation=++scanGeneration;
			scanButton.IsEnabled=false;
			applyButton.IsEnabled=false;
			try
			{
				// Progress posts to the context it was created on, here the UI thread. A partial
				// result is shown with the LAN devices kept from the previous scan.
				Progress<ScanResult> progress=new Progress<ScanResult>(partial =>
				{
					if(generation==scanGeneration)
					{
						ShowRows(partial,lanDevices);
					}
				});
				ScanResult result=await scan(progress,CancellationToken.None);
				// LAN discovery runs only when the card shares the recorder's LAN. Item1 of the
				// returned pair holds the devices found.
				IReadOnlyList<DiscoveredDevice> lan=limited ? Array.Empty<DiscoveredDevice>() : (await DeviceScanner.ScanAsync(CancellationToken.None,new[] { IPAddress.Parse(ownAddress) },null)).Item1;
				// A newer scan started during either await, so this result is stale and is
				// dropped.
				if(generation!=scanGeneration)
				{
					return;
				}

				// The recorder's own answer gives the mask and gateway its cameras are to have; without
				// it this computer's card stands in.
				DiscoveredDevice recorder=lan.FirstOrDefault(device => AccountNames.Matches(device.IpAddress,result.Found));
				result=result with { Mask=recorder?.SubnetMask ?? ownMask,Gateway=recorder?.Gateway ?? ownGateway,Devices=lan.Count,Searched=!limited };
				lanDevices=lan;
				ShowRows(result,lan);
				// After an apply, the status line keeps the apply's "changed of chosen" summary.
				if(!afterApply)
				{
					StatusText.SetStatus(statusText,$"{rows.Count}{StringTable.StringAt283()}{result.Devices}",StatusTone.Neutral,false);
				}

				// Deferred to Loaded priority so the columns have measured ActualWidth values for
				// the rows just shown.
				Dispatcher.BeginInvoke(FitWidthToColumns,DispatcherPriority.Loaded);
			}
			catch(Exception ex) when(ex is not OutOfMemoryException)
			{
				if(generation==scanGeneration)
				{
					StatusText.SetStatus(statusText,CaltaRio.App.MainWindow.DescribeException(ex),StatusTone.Failure);
				}
			}
			finally
			{
				// Only the latest scan re-enables the buttons. Otherwise an earlier scan finishing
				// late would enable them while a later one is still running.
				if(generation==scanGeneration)
				{
					scanButton.IsEnabled=true;
					UpdateApplyButton();
				}
			}
		}

		private void ShowRows(ScanResult result,IReadOnlyList<DiscoveredDevice> lan)
		{
			knownDevices=result.Channels ?? Array.Empty<CameraDevice>();
			List<DeviceRow> items=new List<DeviceRow>();
			// Slots with an empty address are left out.
			foreach(CameraDevice channel in knownDevices.Where(channel => channel.Address.Length>0))
			{
				// A LAN device at the same address supplies the MAC, the model and the current
				// mask and gateway.
				items.Add(BuildRow(channel.Slot,channel.Address,lan.FirstOrDefault(device => AccountNames.Matches(device.IpAddress,channel.Address)),channel.Name,result));
			}

			// The other devices found beside the recorder (the recorder itself left out).
			foreach(DiscoveredDevice device in lan.Where(device => !AccountNames.Matches(device.IpAddress,result.Found)&&!knownDevices.Any(channel => AccountNames.Matches(channel.Address,device.IpAddress))))
			{
				items.Add(BuildRow(0,device.IpAddress,device,StringTable.StringAt2(),result));
			}

			DataGridHelper.SyncCollection(rows,items,row => row.Key,false);
		}

		private DeviceRow BuildRow(int slot,string address,DiscoveredDevice device,string attached,ScanResult result)
		{
			// NeedsPassword below is true exactly when no password is known for the address.
			string password=resolve(address) ?? StringTable.StringAt2();
			DeviceRow row=new DeviceRow {
				Slot=slot,
				Address=address,
				Mac=NormalizeMac(device?.MacAddress),
				Model=device?.Model ?? StringTable.StringAt2(),
				Attached=attached,
				AddressOnly=slot>0,
				NeedsPassword=password.Length==0,
				OnTicked=OnRowTicked
			};
			row.Password=password;
			// The suggestions come from the scan result, and the current values come from the
			// matched LAN device, if any.
			row.UpdateNetwork(result.Mask ?? StringTable.StringAt2(),result.Gateway ?? StringTable.StringAt2(),device?.SubnetMask ?? StringTable.StringAt2(),device?.Gateway ?? StringTable.StringAt2());
			return row;
		}

		private void OnRowTicked(DeviceRow row)
		{
			int ticked=rows.Count(item => item.Ticked);
			// The tick-all box shows three states. For example, with 2 of 5 rows ticked it shows
			// the indeterminate state (null).
			tickAllBox.IsChecked=ticked==0 ? false : ticked==rows.Count ? true : null;
			UpdateApplyButton();
		}

		private void UpdateApplyButton()
		{
			applyButton.IsEnabled=!limited&&rows.Any(row => row.Ticked);
		}

		/// <summary>
		/// Gives each ticked device its new address, mask and gateway over SADP (the 004 worker,
		/// signing in with the row's password); a device on a recorder slot counts as done once the
		/// recorder reaches it again. The rows show each outcome, and the scan runs again.
		/// </summary>
		private async Task QueryAsync()
		{
			// Ticked rows without a new address are skipped without notice.
			DeviceRow[] chosen=rows.Where(row => row.Ticked&&row.NewAddress.Length>0).ToArray();
			if(chosen.Length==0)
			{
				return;
			}

			applyButton.IsEnabled=false;
			scanButton.IsEnabled=false;
			int changed=0;
			foreach(DeviceRow row in chosen)
			{
				try
				{
					// A LAN device is matched by normalized MAC when the row has one. Otherwise a
					// minimal device is built from the row's address and MAC.
					DiscoveredDevice device=lanDevices.FirstOrDefault(found => row.Mac.Length>0&&NormalizeMac(found.MacAddress)==row.Mac) ?? new DiscoveredDevice { IpAddress=row.Address,MacAddress=row.Mac };
					await CaltaRio.App.ProvisioningWindow.ProvisionAsync(new VendorProvisionRequest("network",device,StringTable.rP(),row.Password,row.NewAddress,row.NewMask,row.NewGateway));
					// A row with slot 0 counts as back at once. A slot row waits for checkSlot to
					// report that the recorder reaches it again.
					bool back=row.Slot<=0||await checkSlot(row.Slot,CancellationToken.None);
					row.Result=back ? row.NewAddress : row.NewAddress+StringTable.NotBackOnlineSuffix();
					row.Tone=back ? StringTable.StringAt275() : StringTable.UnavailableTone();
					// Unticking goes through the setter, so OnRowTicked updates the tick-all box.
					// A failed row stays ticked for another attempt.
					row.Ticked=false;
					changed++;
				}
				catch(Exception ex) when(ex is not OutOfMemoryException)
				{
					row.Result=CaltaRio.App.MainWindow.DescribeException(ex);
					row.Tone=StringTable.StringAt278();
				}
			}

			// Success tone only when every chosen row was changed. For example, 2 of 3 shows the
			// failure tone.
			StatusText.SetStatus(statusText,$"{changed}{StringTable.StringAt283()}{chosen.Length}",changed==chosen.Length ? StatusTone.Success : StatusTone.Failure);
			// The rescan's finally block re-enables the buttons that were disabled above.
			await RunScanAsync(true);
		}
		private double MeasureText(string text,FontWeight weight)
		{
			return new FormattedText(text,CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface(base.FontFamily,base.FontStyle,weight,base.FontStretch),base.FontSize,Brushes.Black,VisualTreeHelper.GetDpi(this).PixelsPerDip).WidthIncludingTrailingWhitespace;
		}
		private void FitWidthToColumns()
		{
			// Runs only once: after the first run, the window sizes manually and the grid height
			// is unbounded.
			if(base.SizeToContent==System.Windows.SizeToContent.Manual&&double.IsInfinity(grid.MaxHeight))
			{
				return;
			}

			// Sums the actual widths of the fixed columns, 220 per star column, both grid borders,
			// 24 of padding, and the window frame (the window's width minus its content's width).
			double width=(from c in grid.Columns
				where !c.Width.IsStar
				select c.ActualWidth).Sum()+grid.Columns.Count((DataGridColumn c) => c.Width.IsStar)*220.0+2.0*grid.BorderThickness.Left+24.0+(base.ActualWidth-((FrameworkElement)base.Content).ActualWidth);
			// Manual sizing keeps later row changes from resizing the window, and lifting the
			// grid's height cap lets it grow with the window.
			base.SizeToContent = System.Windows.SizeToContent.Manual;
			grid.MaxHeight = double.PositiveInfinity;
			// Only widens the window, and never beyond MaxWidth, which is the work area width less
			// 40.
			if(width>base.ActualWidth)
			{
				base.Width=Math.Min(base.MaxWidth,width);
				DialogHost.KeepWithinWorkArea(this);
			}
		}
		private static string NormalizeMac(string mac)
		{
			// Trims, turns dashes into colons and lowercases, so "00-1A-2B-3C-4D-5E" and
			// "00:1a:2b:3c:4d:5e" compare equal.
			string normalized=(mac??StringTable.StringAt2()).Trim().Replace('-',':').ToLowerInvariant();
			// A MAC made only of zeros, or only of f, together with colons maps to the default
			// string, so such MACs never match a device by MAC.
			if(normalized.Length!=0&&!normalized.All((char c) => c=='0'||c==':')&&!normalized.All((char c) => c==':'||c=='f'))
			{
				return normalized;
			}

			return StringTable.StringAt2();
		}
		private static void AddTextColumn(string header,string path,DataGridLength width,[Optional, DefaultParameterValue(null)] Style style,ref GridLayout layout)
		{
			ObservableCollection<DataGridColumn> columns=layout.Grid.Columns;
			// One-way and read-only: these columns only display scan facts and results.
			DataGridTextColumn dataGridTextColumn = new DataGridTextColumn {
				Header = header,
				Binding = new Binding(path) {
					Mode = BindingMode.OneWay
				},
				IsReadOnly = true,
				Width = width,
				ElementStyle = style
			};
			columns.Add(dataGridTextColumn);
		}
		private double HeaderWidth(string header,ref GridLayout layout)
		{
			// The semi-bold header width is rounded up, 28 is added for padding, and MinWidth is
			// the floor. For example, a header measuring 50.3 gives 51 + 28 = 79, which is raised
			// to 110.
			return Math.Max(layout.MinWidth,Math.Ceiling(MeasureText(header,FontWeights.SemiBold))+12.0+16.0);
		}
		private void AddEditColumn(string header,string path,[Optional, DefaultParameterValue(null)] string locked,ref GridLayout layout)
		{
			FrameworkElementFactory dependencyObjectType;
			dependencyObjectType= new FrameworkElementFactory(typeof(TextBox));
			// Committing on LostFocus means NewAddress's automatic tick happens only when the user
			// leaves the cell.
			dependencyObjectType.SetBinding(TextBox.TextProperty,new Binding(path) {
				Mode = BindingMode.TwoWay,
				UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
			});
			// 15 characters is the length of the longest dotted IPv4 address, such as
			// 255.255.255.255.
			dependencyObjectType.SetValue(TextBox.MaxLengthProperty,15);
			dependencyObjectType.SetValue(FrameworkElement.WidthProperty,double.NaN);
			dependencyObjectType.SetValue(FrameworkElement.HorizontalAlignmentProperty,HorizontalAlignment.Stretch);
			// When given, the named row property decides whether the cell is read-only.
			if(locked!=null)
			{
				dependencyObjectType.SetBinding(TextBoxBase.IsReadOnlyProperty,new Binding(locked));
			}

			layout.Grid.Columns.Add(new DataGridTemplateColumn {
				Header = header,
				CellTemplate = new DataTemplate {
					VisualTree = dependencyObjectType
				},
				Width = HeaderWidth(header,ref layout)
			});
		}
		private void OnTickAllClick(object sender,RoutedEventArgs e)
		{
			foreach(DeviceRow row in rows)
			{
				// Every row goes through its setter, and each call to OnRowTicked recomputes the
				// box state. An indeterminate box reads as not true, so clicking it unticks all
				// rows.
				row.Ticked=tickAllBox.IsChecked == true;
			}
		}
		private async void OnScanClick(object sender,RoutedEventArgs e)
		{
			await RunScanAsync(false);
		}
		private async void OnQueryClick(object sender,RoutedEventArgs e)
		{
			await QueryAsync();
		}
		private void OnCloseClick(object sender,RoutedEventArgs e)
		{
			Close();
		}
		private async void OnApplyClick(object sender,RoutedEventArgs e)
		{
			await QueryAsync();
		}
	}
