using System;
using System.Net.Http;

namespace Core;

/// <summary>Resolves camera streams through controls built by a factory; without one, a default
/// control is created for each camera.</summary>
public sealed class StreamConnector
{
    private readonly Func<global::CaltaRio.Core.CameraConfig, ICameraControl> _factory;

    public StreamConnector(Func<global::CaltaRio.Core.CameraConfig, ICameraControl>? factory = null)
    {
        // The default builds a new client on every call and passes no device info.
        _factory = factory ?? (camera => new global::App.Patterns.ControlClient(null).CreateControl(camera, (global::CamDiscovery.DeviceInfo?)null));
    }
}
