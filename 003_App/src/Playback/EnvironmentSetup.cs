using System;
using LibVLCSharp.Shared;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using System.Windows;

namespace Playback;

// Global VLC hardware-acceleration preference.
internal static partial class EnvironmentSetup
{
	// Hardware decoding is wanted unless the decoding setting holds the value LibVLC gets for
	// decoding without hardware.
	public static bool Wanted => global::App.Cameras.UserSettings.Current.VideoDecoding != Localization.StringTable.StringAt3709();

	// The decoding choices of the settings window, each tagged with the value the setting keeps:
	// the default (hardware when the player can) and decoding without hardware.
	public static System.Windows.Controls.ComboBox CreateDecodingCombo()
	{
		var combo = new System.Windows.Controls.ComboBox();
		foreach (string value in new[] { Localization.StringTable.StringAt359(), Localization.StringTable.StringAt3709() })
		{
			combo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = value, Tag = value });
		}
		return combo;
	}

	// Publish the Wanted selection as an environment variable.
	public static void ApplyRuntimeEnvironment()
	{
		// Only the process environment is changed, so the value reaches this process and children
		// it starts afterward.
		Environment.SetEnvironmentVariable("CAMMESH_VLC_HW_ACCEL", Wanted ? "d3d11va" : "disable");
	}
}
