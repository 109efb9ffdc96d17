using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using CaltaRio.Core;
using Localization;
using PlaybackStatus = D.PlaybackStatus;

namespace Support;

/// <summary>
/// ProbeResult's requests for an ONVIF camera (CameraTransport.OnvifRtsp), answered through 001's
/// Onvif.MediaClient the way the SDK worker answers them for the vendor transports: the device and
/// its profiles, its video sources as channels, its imaging settings, its recording days, spans and
/// range. A request ONVIF has no answer for is refused as the worker's refusal reaches the program.
/// </summary>
internal sealed class OnvifSession : IDisposable
{
    private readonly global::Onvif.MediaClient client;

    public OnvifSession(CameraConfig camera)
    {
        client = new global::Onvif.MediaClient(camera);
    }

    /// <summary>Opens the device's session (clock, details, services, profiles); a forced connect opens it again.</summary>
    public async Task<PlaybackStatus> ConnectAsync(bool force, CancellationToken token)
    {
        global::CamDiscovery.DeviceProfileSet session = !force && client.Session is { } open ? open : await client.OpenSessionAsync(token);
        return new PlaybackStatus(string.Empty, true, Device: session.Device, Answered: true);
    }

    /// <summary>The device and its profiles, each on the channel of its video source.</summary>
    public async Task<CameraSession> GetDetailsAsync(CancellationToken token)
    {
        await ConnectAsync(false, token);
        return Playback.CameraTile.ToSession(client.Session!);
    }

    /// <summary>One worker request (Devices.CameraOperation's operation and arguments) as the worker would answer it.</summary>
    public async Task<PlaybackStatus> AnswerAsync(string operation, int channel, DateTimeOffset? start, DateTimeOffset? end, string? text,
        CancellationToken token)
    {
        PlaybackStatus answer = await ConnectAsync(false, token);
        switch (operation)
        {
            case "channels":
                return answer with { ChannelInfo = await client.GetVideoSourcesAsync(token) };
            case "days":
                return answer with
                {
                    RecordingDays = (await client.QueryRangeAsync(start!.Value, end!.Value, new[] { channel }, token)).Days
                        .Select(day => new DateTimeOffset(day).ToUnixTimeSeconds()).ToArray(),
                };
            case "segments":
                var (periods, _) = await client.QueryPeriodsAsync(start!.Value, end!.Value, new[] { channel }, token);
                return answer with { RecordingSegments = periods.SelectMany(p => new[] { p.Item1.ToUnixTimeSeconds(), p.Item2.ToUnixTimeSeconds(), 0L }).ToArray() };
            case "range":
                return answer with
                {
                    RecordingRange = (await client.GetRecordingsAsync(token)).SelectMany(r => new[] { r.Item4, r.Item5 })
                        .OfType<DateTimeOffset>().Select(time => time.ToUnixTimeSeconds()).ToArray(),
                };
            case "capabilities":
                // The imaging setting is listed only where the device names an imaging service.
                return answer with
                {
                    Capabilities = client.Session!.Capabilities.Imaging == null
                        ? Array.Empty<global::Devices.ItemDescriptor>()
                        : new[] { new global::Devices.ItemDescriptor(global::Onvif.MediaClient.ImagingSettingName, StringTable.OnvifImagingTitle(), StringTable.OnvifImagingTitle(), true) },
                };
            case "config-get" when text == global::Onvif.MediaClient.ImagingSettingName:
                // The imaging settings of the channel's video source, as the ONVIF document App.Devices.CameraConfig edits.
                var (_, settings, _) = await client.GetImagingStateAsync(channel, token);
                return answer with { Configuration = new XElement(global::App.Devices.CameraConfig.OnvifRootName, settings.Elements()).ToString() };
            case "config-set":
                App.Devices.ResourceDocument document = JsonSerializer.Deserialize<App.Devices.ResourceDocument>(text!)!;
                await client.ApplySettingsAsync(document.Document, document.Resource, token, channel);
                return answer with { Answered = false };
            default:
                throw new InvalidOperationException(operation);
        }
    }

    /// <summary>The replay address of a channel's recording, from a session of its own.</summary>
    public static async Task<Uri> GetReplayUriAsync(CameraConfig camera, int channel, CancellationToken token)
    {
        using var client = new global::Onvif.MediaClient(camera);
        await client.OpenSessionAsync(token);
        return (await client.GetReplayRequestAsync(channel, token)).ReplayUri;
    }

    public void Dispose() => client.Dispose();
}
