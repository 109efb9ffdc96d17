using System.Net.Http;
using Core;

namespace App.Patterns;

/// <summary>Builds the camera control for a camera: the ONVIF client, over the given HTTP handler
/// (null: a handler of its own with the camera's credentials).</summary>
public sealed class ControlClient(HttpMessageHandler? handler)
{
    /// <summary>The device details from discovery are not needed: the client reads them when its
    /// session opens.</summary>
    public ICameraControl CreateControl(CaltaRio.Core.CameraConfig camera, CamDiscovery.DeviceInfo? device) => new Onvif.MediaClient(camera, handler);
}
