/*
 * Waits for a camera tile's stream to go live, either by polling an SDK client until its
 * decoded-frame count changes or by polling a LibVLC player until it shows pictures. It also picks
 * a status message from a recording search around the playback clock. Both waits poll every 60 ms
 * under a 15 s limit linked to the caller's token. Only ResolveStreamUrlAsync reads tile state:
 * ProfileToken, PlaybackClock and stopSource.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using App.Recovery;
using D;
using LibVLCSharp.Shared;
using Localization;
using Support;

namespace Playback
{
    public sealed partial class CameraTile : Border
    {
        private static async Task<PlaybackStatus> ConnectSdkStreamAsync(ProbeResult client, CancellationToken token, long previousFrameCount)
        {
            using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
            linkedTokenSource.CancelAfter(TimeSpan.FromSeconds(15.0));
            try
            {
                while (true)
                {
                    linkedTokenSource.Token.ThrowIfCancellationRequested();
                    PlaybackStatus result = await client.RequestAsync(StringTable.ResolveUrl(), linkedTokenSource.Token, null, 1, true, null, null, null, 0L, 0, 0, 0d, 0f, 0f, 0f, null, 0, null, null);
                    // The count must also differ from previousFrameCount, so frames left over from
                    // an earlier session (for example 120 both times) are not taken as a new
                    // connection.
                    if (result.LiveDecodedFrames > 0L && result.LiveDecodedFrames != previousFrameCount)
                    {
                        return result;
                    }

                    await Task.Delay(60, linkedTokenSource.Token);
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // This runs only when the 15 s limit fired and the caller's token was not
                // cancelled. The caller's own cancellation passes through as
                // OperationCanceledException.
                throw new InvalidOperationException(StringTable.CancelledMessage2());
            }
        }

        private static async Task StartPlayerAsync(MediaPlayer player, CancellationToken token)
        {
            using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
            linkedTokenSource.CancelAfter(TimeSpan.FromSeconds(15.0));
            try
            {
                while (true)
                {
                    linkedTokenSource.Token.ThrowIfCancellationRequested();
                    int displayedPictures = 0;
                    // The Media reference is disposed right after its statistics are read. A null
                    // Media counts as zero pictures.
                    using (Media media = player.Media)
                    {
                        displayedPictures = media?.Statistics.DisplayedPictures ?? 0;
                    }

                    // All three checks must hold, so a player that reports playing but has no
                    // video output or no displayed frame keeps waiting.
                    if (player.IsPlaying && player.VoutCount > 0 && displayedPictures > 0)
                    {
                        return;
                    }

                    await Task.Delay(60, linkedTokenSource.Token);
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                throw new InvalidOperationException(StringTable.CancelledMessage());
            }
        }

        private async Task<string> ResolveStreamUrlAsync(ProbeResult client)
        {
            try
            {
                int channel = ChannelParser.ParseChannelToken(ProfileToken, 256).Item1;
                DateTimeOffset clock = PlaybackClock;
                using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(stopSource.Token);
                linkedTokenSource.CancelAfter(TimeSpan.FromSeconds(10.0));
                // Searches a three-minute window on the channel parsed from ProfileToken. For
                // example, a clock of 10:00 gives 09:59 to 10:02.
                IReadOnlyList<TimeRange> segments = await client.FindRecordingsAsync(channel, clock.AddMinutes(-1.0), clock.AddMinutes(2.0), linkedTokenSource.Token);
                return segments.Count == 0 ? StringTable.EmptyMessage() : StringTable.ErrorMessage();
            }
            catch (Exception exception) when (!(exception is OutOfMemoryException))
            {
                // Any failure except OutOfMemoryException, including the 10 s timeout or
                // stopSource cancellation, returns the error message instead of throwing.
                return StringTable.ErrorMessage();
            }
        }

        private readonly struct PositionPair
        {
            internal readonly int Position;

            internal readonly int Sequence;
        }

        private enum TalkMode
        {
            None,
            HandsFree,
            Walkie
        }

        private static class FrameCountSelectors
        {
            public static Func<CameraProfile, long> FrameCountSelector;
        }
    }
}
