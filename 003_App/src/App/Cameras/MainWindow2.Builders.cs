/*
 * Helper classes nested in the camera window build list rows for recorder slots and channels, send
 * tab button clicks to the window's async operations, write disk-format progress text, and run
 * connect-then-act steps. CameraItemBuilder reads the window's channel statuses and slot labels,
 * and falls back to channel data where a device field is empty. ConnectContext and ProcessRunner
 * both await the window's ConnectAsync first and then call the returned probe with their own
 * fields, so those fields must be set before RunAsync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App.Copying;
using CaltaRio.App;
using D;
using Localization;
using Support;

namespace App.Cameras;

public sealed partial class MainWindow2 : Window
{
	private sealed partial class CameraItemBuilder
	{
		public MainWindow2 Window;

		public bool ShowAll;

		public HashSet<CameraRow2> ExcludedItems;

		public Func<CameraRow2, bool> ItemFilter;

		public PropertyChangedEventHandler PropertyChanged2;

		internal ChannelInfo FindModuleByNumber(int number)
		{
			// FirstOrDefault yields null when no channel has this number, which is why callers
			// follow it with ?. and a fallback.
			return Window.cameraStatuses.FirstOrDefault(new ModuleNumberMatcher
			{
				ModuleNumber = number
			}.MatchesModule);
		}

		internal CameraRow2 BuildItem(CameraDevice device)
		{
			bool online;
			bool? reported = device.Online;
			// The device's own report wins; if it is null, the matching channel's Online is used,
			// and with no matching channel the row counts as offline.
			online = reported ?? (FindModuleByNumber(device.Slot)?.Online ?? false);
			string detectText = DeviceText.NormalizeProtocol(device.Detect);
			reported = device.Online;
			// With no report, the status is amL if the matching channel is online and StringAt2
			// otherwise. A true report gives amL. A false report gives the normalized detect text,
			// or aml when that text is empty.
			string status = ((!reported.HasValue) ? ((FindModuleByNumber(device.Slot)?.Online ?? false) ? StringTable.amL() : StringTable.StringAt2()) : (reported.GetValueOrDefault() ? StringTable.amL() : ((detectText.Length <= 0) ? StringTable.aml() : detectText)));
			int slot = device.Slot;
			string label = StringTable.StringAt58() + device.Slot;
			string name;
			// An empty device name falls back to the channel's name, then to StringAt2 when no
			// channel matches.
			if (device.Name.Length <= 0)
			{
				name = FindModuleByNumber(device.Slot)?.Name ?? StringTable.StringAt2();
			}
			else
			{
				name = device.Name;
			}
			// Only positive values are printed, in invariant culture, so 554 becomes "554"; zero
			// or a negative value shows StringAt2.
			string port = ((device.Port > 0) ? device.Port.ToString(CultureInfo.InvariantCulture) : StringTable.StringAt2());
			string remoteChannel = ((device.RemoteChannel > 0) ? device.RemoteChannel.ToString(CultureInfo.InvariantCulture) : StringTable.StringAt2());
			// The row keeps a reference to the device only in ShowAll mode; otherwise it gets
			// null.
			return new CameraRow2(slot, label, name, device.Address, ProtocolMapper.NormalizeProtocol(device.Protocol), port, remoteChannel, status, online, GetSlotLabel(device.Slot), ShowAll ? device : null);
		}

		internal bool IsListed(CameraRow2 row)
		{
			// Membership depends on how CameraRow2 defines equality and hashing.
			return !ExcludedItems.Contains(row);
		}

		internal void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Any property change on a row triggers a re-check of the clear button.
			Window.UpdateClearButton();
		}
	}

	private sealed class ModuleNumberMatcher
	{
		public int ModuleNumber;

		internal bool MatchesModule(ChannelInfo channel)
		{
			return channel.Number == ModuleNumber;
		}
	}

	private sealed class SelectedModuleHolder
	{
		public ChannelInfo Module;
	}

	private sealed class TabBuilder
	{
		public TabControl Tabs;

		public MainWindow2 Owner;

		internal void AddTab(string header, params UIElement[] parts)
		{
			StackPanel stackPanel = new StackPanel();
			foreach (UIElement child in parts)
			{
				stackPanel.Children.Add(child);
			}
			Tabs.Items.Add(new TabItem
			{
				Header = header,
				Content = stackPanel
			});
		}

		internal async void OnStartClick(object sender, RoutedEventArgs e)
		{
			await Owner.LoadDevicesAsync();
		}

		internal void OnSyncClick(object sender, RoutedEventArgs e)
		{
			Owner.SyncClock();
		}

		internal async void OnRefreshClick(object sender, RoutedEventArgs e)
		{
			await Owner.RetryAsync();
		}

		internal async void OnRestartClick(object sender, RoutedEventArgs e)
		{
			await Owner.RestartRecorderAsync();
		}

		internal async void Core(object sender, RoutedEventArgs e)
		{
			MainWindow2 owner = Owner;
			RadioButton radioButton = Owner.disableRadio;
			// True is passed when there is no radio or it is unchecked; false is passed only when
			// disableRadio exists and is checked.
			await owner.SwitchOverrideAsync(radioButton == null || !radioButton.IsChecked.GetValueOrDefault());
		}
	}

	private sealed partial class ProgressState
	{
		public DiskUsagePanel Status;

		internal void ShowStatus(int percent)
		{
			DiskUsagePanel panel = Status;
			string text;
			// 100 or more uses amn, 0 or less uses amM, and any value in between is embedded. For
			// example, 40 gives amM, the disk name, amm, "40" and then amN.
			if (percent >= 100)
			{
				text = StringTable.amn() + eut.Name + StringTable.Rf();
			}
			else if (percent <= 0)
			{
				text = StringTable.amM() + eut.Name + StringTable.Rf();
			}
			else
			{
				text = $"{StringTable.amM()}{eut.Name}{StringTable.amm()}{percent}{StringTable.amN()}";
			}
			panel.ShowStatus(text, StatusTone.Neutral);
		}
	}

	private sealed class ConnectContext
	{
		public MainWindow2 Window;

		public bool Force;

		internal async Task RunAsync(CancellationToken token)
		{
			ProbeResult result = await Window.ConnectAsync(token);
			// The same token cancels both the connect and the probe step, and Force is passed to
			// the second step unchanged.
			await result.ConnectAsync(Force, token);
		}
	}

	private sealed partial class ProcessRunner
	{
		public MainWindow2 Service;

		internal async Task RunAsync(CancellationToken token)
		{
			ProbeResult result = await Service.ConnectAsync(token);
			// evc must be assigned before this runs, since it is handed to the probe as is.
			await result.AddDeviceAsync(evc, token);
		}
	}

	private sealed partial class CameraItemBuilder
	{
		/// <summary>A row of a recorder channel when the recorder lists no devices on its slots.</summary>
		internal CameraRow2 BuildChannelItem(ChannelInfo channel)
		{
			// When StateKnown is false, StringAt2 is shown whatever Online holds.
			string status = !channel.StateKnown ? StringTable.StringAt2() : channel.Online ? StringTable.amL() : StringTable.aml();
			// Address, protocol, port and remote channel all show StringAt2, and no device is
			// attached.
			return new CameraRow2(channel.Number, StringTable.StringAt58() + channel.Number, channel.Name, StringTable.StringAt2(), StringTable.StringAt2(), StringTable.StringAt2(), StringTable.StringAt2(), status, channel.Online, GetSlotLabel(channel.Number), null);
		}

		/// <summary>What the page keeps to show of a slot (the address it put a camera on it with).</summary>
		internal string GetSlotLabel(int slot)
		{
			// Slots absent from indexLabels, or mapped to null, show StringAt2.
			return Window.indexLabels.GetValueOrDefault(slot) ?? StringTable.StringAt2();
		}
	}

	private sealed partial class ProgressState
	{
		/// <summary>The disk whose format is shown.</summary>
		public global::App.Devices.DiskInfo eut;
	}

	private sealed partial class ProcessRunner
	{
		/// <summary>The device to put on a recorder slot.</summary>
		public ConnectionSettings evc;
	}

	private sealed partial class ConfirmContext
	{
		public MainWindow2 Window;

		public global::Devices.DeviceUser CameraService;
	}
}
