using System;
using LibVLCSharp.Shared;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using System.Windows;

namespace Playback;

// Global VLC hardware-acceleration preference.
internal static partial class EnvironmentSetup
{
	// Hardware decoding is wanted when the decode setting leaves the choice to the player.
	public static bool Wanted => global::App.Cameras.UserSettings.Current.Decode == global::CaltaRio.App.VideoDecode.Auto;

	// Publish the Wanted selection as an environment variable.
	public static void ApplyRuntimeEnvironment()
	{
		// Only the process environment is changed, so the value reaches this process and children
		// it starts afterward.
		Environment.SetEnvironmentVariable("CAMMESH_VLC_HW_ACCEL", Wanted ? "d3d11va" : "disable");
	}
}
