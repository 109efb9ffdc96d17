/*
 * Shows a recorder's channels in a grid where each one can be switched between analog and digital,
 * then sends the chosen modes and restarts the recorder through delegates the caller supplies. The
 * window's Loaded event and the reload button both run LoadChannelsAsync. It rebuilds the shared
 * rows collection with a summary row first, then one row per channel in channel-number order. The
 * restart button runs RestartRecorderAsync, which sends only the per-channel rows and then asks
 * recorderRestarted whether the recorder went down. Once it has, closedAfterRestart keeps
 * restarting disabled for the life of the window. Row objects raise change notifications so the
 * bound check boxes follow each other.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Localization;
using Support;

namespace App.Cameras
{
	internal sealed partial class RestartNoticeWindow : Window
	{
		/// <summary>
		/// Shown in place of the normal status once recorderRestarted reports that the recorder
		/// went down.
		/// </summary>
		private const string RestartingMessage = "Đầu ghi đang khởi động lại; mở lại sau 1–3 phút.";

		/// <summary>
		/// Bound as the grid's ItemsSource; after a load it holds one AllChannelsRow at index 0
		/// followed by the ChannelRow items, or nothing at all.
		/// </summary>
		private readonly ObservableCollection<RestartNoticeWindow.ChannelRowBase> rows;

		private readonly TextBlock statusText;

		private readonly Button restartButton;

		private readonly string recorderName;

		/// <summary>
		/// Set only after a send that did not throw; once true the restart button stays off,
		/// because nothing resets it and a reload also checks it.
		/// </summary>
		private bool closedAfterRestart;

		private readonly Func<bool> recorderRestarted;

		private readonly Func<CancellationToken, Task<IReadOnlyList<(int Channel, string Name, bool Enabled)>>> loadChannels;

		private readonly Func<IReadOnlyList<(int Channel, string Name, bool Enabled)>, CancellationToken, Task> restartRecorder;

		/// <summary>
		/// loadChannels reads each channel and whether it is enabled (runs in analog mode);
		/// restartRecorder writes which channels to enable or leave and restarts the recorder;
		/// recorderRestarted then tells whether it went down for the restart.
		/// </summary>
		public RestartNoticeWindow(string recorderName,
			Func<CancellationToken, Task<IReadOnlyList<(int Channel, string Name, bool Enabled)>>> loadChannels,
			Func<IReadOnlyList<(int Channel, string Name, bool Enabled)>, CancellationToken, Task> restartRecorder,
			Func<bool> recorderRestarted)
		{
			this.recorderName = recorderName;
			this.loadChannels = loadChannels;
			this.restartRecorder = restartRecorder;
			this.recorderRestarted = recorderRestarted;
			this.rows = new ObservableCollection<RestartNoticeWindow.ChannelRowBase>();
			// The title is the localized prefix directly followed by the recorder name; no
			// separator is added here.
			base.Title = StringTable.RestartTitle() + recorderName;
			base.Width = 560.0;
			base.Height = 520.0;
			base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			// GridHolder carries the grid into the static column helpers by ref.
			RestartNoticeWindow.GridHolder holder = new RestartNoticeWindow.GridHolder
			{
				GridView = new DataGrid
				{
					ItemsSource = this.rows,
					AutoGenerateColumns = false,
					CanUserAddRows = false,
					HeadersVisibility = DataGridHeadersVisibility.Column
				}
			};
			// The text columns are one-way and read-only because Channel and Name have only
			// getters.
			RestartNoticeWindow.AddTextColumn(StringTable.ChannelNamePrefix(), nameof(ChannelRowBase.Channel), DataGridLength.Auto, ref holder);
			RestartNoticeWindow.AddTextColumn(StringTable.NameLabel(), nameof(ChannelRowBase.Name), new DataGridLength(1.0, DataGridLengthUnitType.Star), ref holder);
			// The check box paths are the names NotifyStateChanged raises.
			RestartNoticeWindow.AddCheckBoxColumn(StringTable.StringAt332(), StringTable.StringAt332(), ref holder);
			RestartNoticeWindow.AddCheckBoxColumn(StringTable.StringAt334(), StringTable.StringAt334(), ref holder);
			this.statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0.0, 8.0, 0.0, 8.0) };
			// Starts disabled; LoadChannelsAsync enables it only after at least one channel has
			// been listed.
			this.restartButton = new Button { Content = StringTable.RestartAction(), MinWidth = 100.0, IsEnabled = false };
			this.restartButton.Click += this.OnRestartClick;
			Button reloadButton = new Button { Content = StringTable.RetryButtonText(), MinWidth = 80.0, Margin = new Thickness(8.0, 0.0, 0.0, 0.0) };
			reloadButton.Click += this.OnReloadClick;
			// IsCancel makes the Esc key press this button too.
			Button closeButton = new Button { Content = StringTable.CloseButtonText(), MinWidth = 80.0, Margin = new Thickness(8.0, 0.0, 0.0, 0.0), IsCancel = true };
			closeButton.Click += this.OnCloseClick;
			StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
			buttons.Children.Add(this.restartButton);
			buttons.Children.Add(reloadButton);
			buttons.Children.Add(closeButton);
			// The two bottom-docked children are added before the grid, so the grid, as the last
			// child, fills the remaining space. The buttons go in first and so sit below the
			// status text.
			DockPanel layout = new DockPanel { Margin = new Thickness(12.0) };
			DockPanel.SetDock(buttons, Dock.Bottom);
			DockPanel.SetDock(this.statusText, Dock.Bottom);
			layout.Children.Add(buttons);
			layout.Children.Add(this.statusText);
			layout.Children.Add(holder.GridView);
			base.Content = layout;
			// Channels load as soon as the window is shown, through the same handler as the reload
			// button.
			base.Loaded += this.OnReloadClick;
		}

		/// <summary>
		/// The summary row comes first and switches every channel at once; restarting is offered
		/// only once channels are listed.
		/// </summary>
		private async Task LoadChannelsAsync()
		{
			// Kept off for the whole load so a restart cannot send a list that is still being
			// rebuilt.
			this.restartButton.IsEnabled = false;
			try
			{
				IReadOnlyList<(int Channel, string Name, bool Enabled)> channels = await this.loadChannels(CancellationToken.None);
				// The rows are built before the collection is cleared, so a load that throws
				// leaves the previous rows on screen. Example: channels reported as 3, 1, 2 become
				// rows 1, 2, 3.
				RestartNoticeWindow.ChannelRow[] channelRows = channels.OrderBy(channel => channel.Channel).Select(channel => new RestartNoticeWindow.ChannelRow(channel)).ToArray();
				this.rows.Clear();
				// With no channels the grid stays empty: no summary row is added and restart stays
				// unavailable.
				if (channelRows.Length > 0)
				{
					this.rows.Add(new RestartNoticeWindow.AllChannelsRow(channelRows));
				}
				foreach (RestartNoticeWindow.ChannelRow row in channelRows)
				{
					this.rows.Add(row);
				}
				this.statusText.Text = StringTable.StringAt2();
				// closedAfterRestart keeps the button off after a restart even when a reload lists
				// channels again.
				this.restartButton.IsEnabled = channelRows.Length > 0 && !this.closedAfterRestart;
			}
			catch (Exception ex) when (ex is not OutOfMemoryException)
			{
				// The error text replaces the status; the restart button stays disabled from the
				// start of this method.
				this.statusText.Text = CaltaRio.App.MainWindow.DescribeException(ex);
			}
		}

		/// <summary>
		/// Every channel is sent with the mode it is set to; once the recorder has gone down for the
		/// restart, the window says so and offers nothing more to send.
		/// </summary>
		private async Task RestartRecorderAsync()
		{
			this.restartButton.IsEnabled = false;
			try
			{
				// Slots skips the summary row, so only real channels are sent, each as its number,
				// its name and whether Analog is true.
				await this.restartRecorder(this.Slots.Select(row => (row.Number, row.Name, row.Analog == true)).ToArray(), CancellationToken.None);
				// Queried only after the send finishes without throwing.
				this.closedAfterRestart = this.recorderRestarted();
				this.statusText.Text = this.closedAfterRestart ? RestartNoticeWindow.RestartingMessage : StringTable.StringAt2();
				this.restartButton.IsEnabled = !this.closedAfterRestart;
			}
			catch (Exception ex) when (ex is not OutOfMemoryException)
			{
				this.statusText.Text = CaltaRio.App.MainWindow.DescribeException(ex);
				// A failed send re-enables the button so the same selections can be sent again.
				this.restartButton.IsEnabled = true;
			}
		}

		/// <summary>
		/// Only the per-channel rows, in displayed order, without the summary row.
		/// </summary>
		private IEnumerable<RestartNoticeWindow.ChannelRow> Slots
		{
			get
			{
				return this.rows.OfType<RestartNoticeWindow.ChannelRow>();
			}
		}

		private static void AddCheckBoxColumn(string header, string path, ref RestartNoticeWindow.GridHolder holder)
		{
			FrameworkElementFactory frameworkElementFactory = new FrameworkElementFactory(typeof(CheckBox));
			// The PropertyChanged trigger writes each click to the row at once instead of waiting
			// for the cell edit to commit, so the linked check boxes update immediately.
			frameworkElementFactory.SetBinding(ToggleButton.IsCheckedProperty, new Binding(path)
			{
				Mode = BindingMode.TwoWay,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
			});
			frameworkElementFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
			frameworkElementFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
			DataGridHelper.ResetFactoryLayout(frameworkElementFactory);
			holder.GridView.Columns.Add(new DataGridTemplateColumn
			{
				Header = header,
				CellTemplate = new DataTemplate
				{
					VisualTree = frameworkElementFactory
				},
				Width = 64.0
			});
		}

		private static void AddTextColumn(string header, string path, DataGridLength width, ref RestartNoticeWindow.GridHolder holder)
		{
			holder.GridView.Columns.Add(new DataGridTextColumn
			{
				Header = header,
				Binding = new Binding(path)
				{
					Mode = BindingMode.OneWay
				},
				IsReadOnly = true,
				Width = width
			});
		}

		private void OnCloseClick(object sender, RoutedEventArgs e)
		{
			base.Close();
		}

		/// <summary>
		/// Exceptions other than OutOfMemoryException are caught inside RestartRecorderAsync and
		/// shown in the status text.
		/// </summary>
		private async void OnRestartClick(object sender, RoutedEventArgs e)
		{
			await this.RestartRecorderAsync();
		}

		private async void OnReloadClick(object sender, RoutedEventArgs e)
		{
			await this.LoadChannelsAsync();
		}

		/// <summary>
		/// Shared shape for the summary row and the channel rows, so the grid's columns bind to the
		/// same property names on both.
		/// </summary>
		internal abstract class ChannelRowBase : INotifyPropertyChanged
		{
			/// <summary>
			/// Raises a change for both check box properties together, since Digital is derived
			/// from Analog and both cells must redraw.
			/// </summary>
			internal void NotifyStateChanged()
			{
				PropertyChangedEventHandler propertyChangedEventHandler = this.PropertyChanged;
				if (propertyChangedEventHandler != null)
				{
					propertyChangedEventHandler(this, new PropertyChangedEventArgs(StringTable.StringAt332()));
				}
				PropertyChangedEventHandler propertyChangedEventHandler2 = this.PropertyChanged;
				if (propertyChangedEventHandler2 == null)
				{
					return;
				}
				propertyChangedEventHandler2(this, new PropertyChangedEventArgs(StringTable.StringAt334()));
			}

			protected void OnPropertyChanged(string propertyName)
			{
				PropertyChangedEventHandler propertyChangedEventHandler = this.PropertyChanged;
				if (propertyChangedEventHandler == null)
				{
					return;
				}
				propertyChangedEventHandler(this, new PropertyChangedEventArgs(propertyName));
			}

			public abstract string Channel { get; }

			public abstract string Name { get; }

			/// <summary>
			/// Null means mixed; only the summary row returns it.
			/// </summary>
			public abstract bool? Analog { get; set; }

			public virtual bool IsAll
			{
				get
				{
					return false;
				}
			}

			/// <summary>
			/// Mirrors Analog: true becomes false and false becomes true, null stays null, and
			/// setting null does nothing. Example: Analog true gives Digital false, and setting
			/// Digital true stores Analog false.
			/// </summary>
			public virtual bool? Digital
			{
				get
				{
					bool? analog = this.Analog;
					if (analog != null)
					{
						return new bool?(!analog.GetValueOrDefault());
					}
					return default(bool?);
				}
				set
				{
					if (value != null)
					{
						bool valueOrDefault = value.GetValueOrDefault();
						this.Analog = new bool?(!valueOrDefault);
					}
				}
			}

			public event PropertyChangedEventHandler PropertyChanged;
		}

		internal sealed partial class ChannelRow : RestartNoticeWindow.ChannelRowBase
		{
			/// <summary>
			/// The mode being edited; the reported value stays in channelInfo, so WasAnalog keeps
			/// the starting mode.
			/// </summary>
			private bool analogOn;

			private readonly (int Channel, string Name, bool Enabled) channelInfo;

			/// <summary>The row starts in the mode the recorder reported.</summary>
			public ChannelRow((int Channel, string Name, bool Enabled) channelInfo)
			{
				this.channelInfo = channelInfo;
				this.analogOn = channelInfo.Enabled;
			}

			public int Number
			{
				get
				{
					return this.channelInfo.Channel;
				}
			}

			/// <summary>
			/// The localized prefix followed by the number; for example, channel 5 gives the prefix
			/// then "5".
			/// </summary>
			public override string Channel
			{
				get
				{
					DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new DefaultInterpolatedStringHandler(1, 1);
					defaultInterpolatedStringHandler.AppendLiteral(StringTable.StringAt58());
					defaultInterpolatedStringHandler.AppendFormatted<int>(this.channelInfo.Channel);
					return defaultInterpolatedStringHandler.ToStringAndClear();
				}
			}

			public override string Name
			{
				get
				{
					return this.channelInfo.Name;
				}
			}

			public bool WasAnalog
			{
				get
				{
					return this.channelInfo.Enabled;
				}
			}

			/// <summary>
			/// Ignores null and unchanged values, so notifications fire only on a real change.
			/// </summary>
			public override bool? Analog
			{
				get
				{
					return new bool?(this.analogOn);
				}
				set
				{
					if (value == null)
					{
						return;
					}
					bool valueOrDefault = value.GetValueOrDefault();
					if (this.analogOn == valueOrDefault)
					{
						return;
					}
					this.analogOn = valueOrDefault;
					base.NotifyStateChanged();
				}
			}

			/// <summary>
			/// Text for the current mode: one string when analog, another otherwise.
			/// </summary>
			public string Kind
			{
				get
				{
					if (!this.analogOn)
					{
						return StringTable.StringAt333();
					}
					return StringTable.StringAt332();
				}
			}
		}

		/// <summary>
		/// Summary row whose state is computed from the channel rows it was built with; it stores
		/// no mode of its own.
		/// </summary>
		private sealed class AllChannelsRow : RestartNoticeWindow.ChannelRowBase, IChannelSelection
		{
			private IReadOnlyList<RestartNoticeWindow.ChannelRow> rows;

			public AllChannelsRow(IReadOnlyList<RestartNoticeWindow.ChannelRow> rows)
			{
				this.rows = rows;
			}

			public override string Channel
			{
				get
				{
					return StringTable.StringAt2();
				}
			}

			public override string Name
			{
				get
				{
					return StringTable.StringAt2();
				}
			}

			public override bool IsAll
			{
				get
				{
					return true;
				}
			}

			public override bool? Analog
			{
				get
				{
					// Example: rows analog, analog, digital match neither branch, so the result is
					// null (mixed). For an empty list the Count check fails the first branch and
					// All on empty is true, so the result is false.
					if (this.rows.Count > 0 && this.rows.All(row => row.Analog.GetValueOrDefault()))
					{
						return new bool?(true);
					}
					if (this.rows.All(row => row.Analog == false))
					{
						return new bool?(false);
					}
					return default(bool?);
				}
				set
				{
					// From a mixed state any click makes every channel analog; otherwise the
					// incoming value is applied, with null taken as true. Example: all rows are
					// analog and the box is unchecked, so value is false and each row is set to
					// false.
					bool value2 = this.Analog == null || value.GetValueOrDefault(true);
					foreach (RestartNoticeWindow.ChannelRow item in this.rows)
					{
						item.Analog = new bool?(value2);
					}
					// Channel rows notify only for themselves, so the summary row raises its own
					// change to redraw its check boxes.
					base.NotifyStateChanged();
				}
			}

			public override bool? Digital
			{
				get
				{
					return base.Digital;
				}
				set
				{
					// The same rule inverted: from mixed every channel becomes digital (Analog
					// false); otherwise checking Digital clears Analog on every row.
					bool value2 = this.Analog == null || value.GetValueOrDefault(true);
					foreach (RestartNoticeWindow.ChannelRow item in this.rows)
					{
						item.Analog = new bool?(!value2);
					}
					base.NotifyStateChanged();
				}
			}
		}

		/// <summary>
		/// Wraps the grid so the column helpers receive it by ref.
		/// </summary>
		private struct GridHolder
		{
			public DataGrid GridView;
		}
	}
}
