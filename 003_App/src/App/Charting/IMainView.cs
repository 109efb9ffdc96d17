namespace App.Charting
{
    using System.Collections.Generic;
    using System.Windows;
    using CaltaRio.App;

    /// <summary>What the panels need of the main window, expressed as a contract so they never reference its concrete type.</summary>
    internal interface IMainView
    {
        System.Windows.Window Window { get; }

        IReadOnlyList<global::CaltaRio.Core.CameraConfig> GetDevices();

        System.Collections.Generic.IEnumerable<global::Playback.CameraTile> GetTiles();

        /// <summary>
        /// Null when the tile belongs to no known device; otherwise the device and its channel
        /// number.
        /// </summary>
        System.ValueTuple<global::CaltaRio.Core.CameraConfig, int>? FindDeviceForTile(global::Playback.CameraTile tile);

        string BuildStreamUrl(global::CaltaRio.Core.CameraConfig config, int channel);

        /// <summary>
        /// Each entry pairs a profile number with its label, as returned by the device.
        /// </summary>
        System.Threading.Tasks.Task<IReadOnlyList<(int, string)>> ProbeProfilesAsync(global::CaltaRio.Core.CameraConfig config);

        /// <summary>Shows a message in the status bar, marked with its tone.</summary>
        void SetStatus(string message, StatusTone tone);

        void Refresh();
    }
}
