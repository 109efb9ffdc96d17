using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CaltaRio.Core;
using LibVLCSharp.Shared;

namespace App.Licensing;

/// <summary>
/// Plays a recorded range of one recorder channel through LibVLC: the recorder's RTSP playback
/// address (Display.CameraUrls) from a start time to the end of the range, at a speed; an ONVIF
/// camera's replay address through 001's loopback replay proxy (Devices.ReplaySession).
/// </summary>
internal sealed class PlaybackSession : IAsyncDisposable
{
    /// <summary>The speeds the tile steps through, slowest first.</summary>
    private static readonly double[] Speeds = [0.25, 0.5, 1d, 2d, 4d, 8d, 16d];

    private readonly CameraConfig config;
    private readonly int channel;
    private readonly LibVLC libVlc;
    private readonly DateTimeOffset end;
    private MediaPlayer? player;
    private DateTimeOffset from;
    private Uri? replayUri;
    private global::Devices.ReplaySession? replay;

    public PlaybackSession(CameraConfig config, int channel, LibVLC libVlc, DateTimeOffset end)
    {
        this.config = config;
        this.channel = channel;
        this.libVlc = libVlc;
        this.end = end;
    }

    public double Speed { get; private set; } = 1d;

    /// <summary>The recorded time on screen: where the playback was opened plus how far the player got.</summary>
    public DateTimeOffset Clock => player is { } current ? from + TimeSpan.FromMilliseconds(Math.Max(0L, current.Time)) : from;

    /// <summary>The next faster speed; none above the fastest.</summary>
    public static double NextSpeedAbove(double speed)
    {
        foreach (double step in Speeds)
            if (step > speed)
                return step;
        throw new NotSupportedException();
    }

    /// <summary>The next slower speed; none below the slowest.</summary>
    public static double PreviousSpeedBelow(double speed)
    {
        for (int i = Speeds.Length - 1; i >= 0; i--)
            if (Speeds[i] < speed)
                return Speeds[i];
        throw new NotSupportedException();
    }

    /// <summary>Checks that the recorder serves playback for this camera and answers on its RTSP port; an ONVIF camera gives its replay address.</summary>
    public async Task StartAsync(CancellationToken token)
    {
        if (config.Transport == CameraTransport.Onvif)
        {
            replayUri = await Support.OnvifSession.GetReplayUriAsync(config, channel, token);
            return;
        }
        Uri address = Display.CameraUrls.BuildPlaybackUri(config, channel, end.AddMinutes(-1), end);
        using var client = new TcpClient();
        await client.ConnectAsync(address.Host, address.Port, token);
    }

    /// <summary>Plays the range from <paramref name="start"/> on <paramref name="target"/> at <paramref name="speed"/>.</summary>
    public async Task OpenAndPlayAsync(MediaPlayer target, DateTimeOffset start, double speed, CancellationToken token)
    {
        global::Devices.ReplaySession? previous = replay;
        if (replayUri != null)
        {
            replay = new global::Devices.ReplaySession(replayUri, config.Username, config.Password, start, end, speed);
            replay.Start();
        }
        Uri address = replay?.LocalUri ?? EndpointPolicy.AuthenticatedStream(Display.CameraUrls.BuildPlaybackUri(config, channel, start, end), config.Username, config.Password);
        using var media = new Media(libVlc, address);
        player = target;
        from = start;
        if (!target.Play(media))
            throw new InvalidOperationException();
        if (previous != null)
            await previous.DisposeAsync();
        // The rate can only be set once the player runs; LibVLC reports that through IsPlaying.
        for (int waited = 0; !target.IsPlaying && waited < 5000; waited += 50)
            await Task.Delay(50, token);
        target.SetRate((float)speed);
        Speed = speed;
    }

    public Task SetPausedAsync(bool paused, CancellationToken token)
    {
        MediaPlayer current = player ?? throw new InvalidOperationException();
        // SetPause waits on LibVLC, so it runs off the UI thread.
        return Task.Run(() => current.SetPause(paused), token);
    }

    public async ValueTask DisposeAsync()
    {
        MediaPlayer? current = player;
        player = null;
        if (current != null)
            await Task.Run(current.Stop);
        if (replay != null)
            await replay.DisposeAsync();
    }
}
