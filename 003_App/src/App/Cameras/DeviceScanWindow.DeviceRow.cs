/*
 * Holds the data behind the device scan dialog's grid: a scan outcome record, one editable row per
 * device, and a password cell. Each DeviceRow pairs facts found by a scan (slot, address, MAC,
 * model, attachment, current mask and gateway) with targets the user edits (new address, mask,
 * gateway, password) and the outcome of applying them. It raises PropertyChanged so bound cells
 * refresh. CopyFrom merges a fresh row's facts into an existing row and keeps what the user typed.
 * PasswordEditor shows either a password box bound two-way to the row's password or a placeholder,
 * depending on whether a password is needed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

using Localization;
using Support;
using D;

namespace App.Cameras;

internal sealed partial class DeviceScanWindow : Window
	{
		internal const string Sentinel="CAMERA_ADDRESS_NOT_TAKEN";

		/// <summary>
		/// One scan's outcome. Found is compared against device addresses to pick out the recorder.
		/// Mask and Gateway are the values suggested for edited rows, Devices is the count of LAN
		/// devices found, and Searched tells whether the LAN inquiry ran.
		/// </summary>
		internal sealed record ScanResult
		{
			public IReadOnlyList<CameraDevice> Channels { get; init; }

			public string Found { get; init; }

			public string Mask { get; init; }

			public string Gateway { get; init; }

			public int Devices { get; init; }

			public bool Searched { get; init; }
		}

		/// <summary>One editable grid row.</summary>
		internal sealed class DeviceRow : INotifyPropertyChanged, IHandler<DeviceRow>
		{
			/// <summary>
			/// Also set directly by the NewAddress setter, which skips OnTicked.
			/// </summary>
			private bool ticked;
			private readonly int slot;
			private readonly bool addressOnly;
			private readonly bool needsPassword;
			/// <summary>
			/// Called after every assignment through the Ticked setter, even when the value did not
			/// change.
			/// </summary>
			public Action<DeviceRow> OnTicked;
			public int Slot
			{
				get
				{
					return slot;
				}
				init
				{
					slot=value;
				}
			}

			public string Address
			{
				get
				{
					return address;
				}
				init
				{
					address=value;
				}
			}

			public string Mask
			{
				get
				{
					return mask;
				}
				private set
				{
					mask=value;
				}
			}

			public string Gateway
			{
				get
				{
					return gateway;
				}
				private set
				{
					gateway=value;
				}
			}

			public string Mac
			{
				get
				{
					return mac;
				}
				init
				{
					mac=value;
				}
			}

			public string Model
			{
				get
				{
					return model;
				}
				init
				{
					model=value;
				}
			}

			public string Attached
			{
				get
				{
					return attached;
				}
				init
				{
					attached=value;
				}
			}

			internal void UpdateNetwork(string suggestedMask,string suggestedGateway,string mask,string gateway)
			{
				Mask=mask;
				Gateway=gateway;
				if(newMask==lastSuggestedMask)
				{
					newMask=suggestedMask;
					// Raises the same notification as the NewMask setter.
					OnPropertyChanged(StringTable.eg());
				}

				if(newGateway==lastSuggestedGateway)
				{
					newGateway=suggestedGateway;
					OnPropertyChanged(StringTable.eI());
				}

				// Recorded after both comparisons so the next call can tell an untouched target
				// from a typed one.
				lastSuggestedMask=suggestedMask;
				lastSuggestedGateway=suggestedGateway;
			}

			/// <summary>
			/// Only facts that differ are copied and notified. The new targets, the tick and the
			/// result are not taken, so the user's edits survive a rescan.
			/// </summary>
			public void CopyFrom(DeviceRow device)
			{
				if(mac!=device.mac)
				{
					mac=device.mac;
					OnPropertyChanged(StringTable.eK());
				}

				if(model!=device.model)
				{
					model=device.model;
					OnPropertyChanged(StringTable.StringAt227());
				}

				if(attached!=device.attached)
				{
					attached=device.attached;
					OnPropertyChanged(StringTable.eJ());
				}

				// Passing the other row's last suggestions lets targets the user has not touched
				// move on to the fresh suggestion.
				UpdateNetwork(device.lastSuggestedMask,device.lastSuggestedGateway,device.Mask,device.Gateway);
				// A password is taken only when this row has none, so a typed password is never
				// overwritten.
				if(password.Length==0&&device.password.Length>0)
				{
					Password=device.password;
				}
			}

			internal object Key
			{
				get
				{
					return Slot > 0 ? (Slot, Address) : (0, Address + StringTable.KK() + Mac);
				}
			}

			public bool AddressOnly
			{
				get
				{
					return addressOnly;
				}
				init
				{
					addressOnly=value;
				}
			}

			public bool NeedsPassword
			{
				get
				{
					return needsPassword;
				}
				init
				{
					needsPassword=value;
				}
			}

			public string Password
			{
				get
				{
					return password;
				}
				set
				{
					// Null is replaced by the fields' shared default, so the Length checks in
					// CopyFrom never meet null.
					password=(value ?? StringTable.StringAt2());
					OnPropertyChanged(StringTable.ek());
				}
			}

			public bool Ticked
			{
				get
				{
					return ticked;
				}
				set
				{
					ticked=value;
					OnPropertyChanged(StringTable.StringAt211());
					OnTicked?.Invoke(this);
				}
			}

			public string NewAddress
			{
				get
				{
					return newAddress;
				}
				set
				{
					// Input is trimmed. A non-empty address that differs from the current one
					// ticks the row through the field, so OnTicked is not called from here.
					newAddress=value.Trim();
					OnPropertyChanged(StringTable.ef());
					if(newAddress.Length>0&&newAddress!=Address&&!ticked)
					{
						ticked=true;
						OnPropertyChanged(StringTable.StringAt211());
					}
				}
			}

			public string NewMask
			{
				get
				{
					return newMask;
				}
				set
				{
					newMask=value.Trim();
					OnPropertyChanged(StringTable.eg());
				}
			}

			public string NewGateway
			{
				get
				{
					return newGateway;
				}
				set
				{
					newGateway=value.Trim();
					OnPropertyChanged(StringTable.eI());
				}
			}

			public string Result
			{
				get
				{
					return result;
				}
				set
				{
					result=value;
					OnPropertyChanged(StringTable.StringAt281());
				}
			}

			public string Tone
			{
				get
				{
					return tone;
				}
				set
				{
					tone=value;
					OnPropertyChanged(StringTable.em());
				}
			}

			public event PropertyChangedEventHandler PropertyChanged;

			/// <summary>
			/// Every call in this class passes the property name explicitly.
			/// </summary>
			private void OnPropertyChanged([CallerMemberName] string name=null)
			{
				PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name));
			}
			/// <summary>
			/// Every string field starts from the same default, so no property reads as null.
			/// </summary>
			private string newAddress=StringTable.StringAt2();
			private string newMask=StringTable.StringAt2();
			private string newGateway=StringTable.StringAt2();
			private string password=StringTable.StringAt2();
			private string result=StringTable.StringAt2();
			private string tone=StringTable.StringAt2();
			private string mac=StringTable.StringAt2();
			private string model=StringTable.StringAt2();
			private string attached=StringTable.StringAt2();
			private readonly string address=StringTable.StringAt2();
			private string mask=StringTable.StringAt2();
			private string gateway=StringTable.StringAt2();
			private string lastSuggestedMask=StringTable.StringAt2();
			private string lastSuggestedGateway=StringTable.StringAt2();
		}

		/// <summary>
		/// A Decorator whose single child switches between the password box and the placeholder
		/// text.
		/// </summary>
		private sealed class PasswordEditor : Decorator
		{
			/// <summary>
			/// Binds two-way by default. A new value is pushed into the box through SetPassword,
			/// and a null value becomes the default string.
			/// </summary>
			public static readonly DependencyProperty ValueProperty=DependencyProperty.Register(StringTable.KQ(),typeof(string),typeof(PasswordEditor),new FrameworkPropertyMetadata(StringTable.StringAt2(),FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,(d,e) => ((PasswordEditor)d).SetPassword((string)e.NewValue ?? StringTable.StringAt2())));

			/// <summary>
			/// True shows the password box and false shows the placeholder. The callback does not
			/// run for the default true, which is why the constructor sets Child to the password
			/// box itself.
			/// </summary>
			public static readonly DependencyProperty NeededProperty=DependencyProperty.Register(StringTable.aln(),typeof(bool),typeof(PasswordEditor),new PropertyMetadata(true,(d,e) =>
			{
				PasswordEditor editor=(PasswordEditor)d;
				editor.Child=e.NewValue is bool needed&&needed ? (UIElement)editor.passwordBox : editor.placeholder;
			}));

			private readonly PasswordBox passwordBox;

			private readonly TextBlock placeholder;

			/// <summary>
			/// Set while SetPassword writes the box, so the resulting PasswordChanged event does
			/// not write Value back.
			/// </summary>
			private bool updating;

			public string Value
			{
				get
				{
					return (string)GetValue(ValueProperty);
				}
				set
				{
					SetValue(ValueProperty,value);
				}
			}

			public bool Needed
			{
				get
				{
					return (bool)GetValue(NeededProperty);
				}
				set
				{
					SetValue(NeededProperty,value);
				}
			}

			public PasswordEditor()
			{
				passwordBox=new PasswordBox {
					MaxLength = 64,
					Width = double.NaN,
					HorizontalAlignment = HorizontalAlignment.Stretch
				};
				placeholder=new TextBlock {
					Text = StringTable.Ln(),
					Style = DataGridHelper.MutedInRow,
					Margin = new Thickness(8d,0d,0d,0d)
				};
				Child=passwordBox;
				passwordBox.PasswordChanged+=OnPasswordChanged;
			}

			private void SetPassword(string password)
			{
				// Skipping an equal assignment avoids resetting the box's caret and raising a
				// change event for nothing.
				if (!(passwordBox.Password == password))
				{
					updating = true;
					passwordBox.Password = password;
					updating = false;
				}
			}

			private void OnPasswordChanged(object sender, RoutedEventArgs e)
			{
				if (!updating)
				{
					Value = passwordBox.Password;
				}
			}
		}

		/// <summary>
		/// Carries the grid and the minimum column width through the column helpers by ref.
		/// </summary>
		private struct GridLayout
		{
			public DataGrid Grid;

			public double MinWidth;
		}
	}
