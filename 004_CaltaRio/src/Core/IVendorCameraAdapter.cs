/*
 * Describes a vendor camera driver that connects with a config to return device information,
 * reports its supported feature names, starts and stops talk, and lists recordings in a time
 * range.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CaltaRio.Core;

namespace CaltaRio.Core;

public interface IVendorCameraAdapter : IDisposable
{
    string Vendor { get; }
    Task<DeviceInformation> ConnectAsync(CameraConfig config, CancellationToken cancellationToken);
    IReadOnlySet<string> SupportedFeatures { get; }
    Task StartTalkAsync(CancellationToken cancellationToken);
    Task StopTalkAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Each returned entry pairs a recording's start and end time.
    /// </summary>
    Task<IReadOnlyList<(DateTimeOffset Start, DateTimeOffset End)>> FindRecordingsAsync(DateTimeOffset start, DateTimeOffset end, CancellationToken cancellationToken);
}
