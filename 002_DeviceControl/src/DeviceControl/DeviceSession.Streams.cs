using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceControl;

/// <summary>
/// Live snapshot streams: ReadFrame keeps at most one pending (sub-stream) and one active (own,
/// main-stream) decoder open per session; each opens in the background and is dropped by the
/// expiry timer when nobody asked for it within its timeout.
/// </summary>
public sealed partial class DeviceSession : IPlaybackSource, IDisposable
{
    private sealed class PendingStream
    {
        public Task<StreamResult> Stream;
        public int Channel;
        public DateTime Asked;
        public DateTime Opened;
        public bool NoEarly;
        public bool Own;
        public bool Given;
    }

    /// <summary>An open decoder with its frame reader, teardown and the native callback it must keep alive.</summary>
    private sealed class StreamResult : IDisposable
    {
        private readonly IDisposable player;
        private readonly Func<byte[]> reader;
        private readonly Action teardown;
        private readonly Delegate callback;
        private readonly Action<bool> keyFrames;
        private readonly Func<bool> refused;
        private int disposed;

        public StreamResult(IDisposable player, Func<byte[]> reader, Action teardown, Delegate callback, Action<bool> keyFrames, string decoder, Func<bool> refused)
        {
            this.player = player;
            this.reader = reader;
            this.teardown = teardown;
            this.callback = callback;
            this.keyFrames = keyFrames;
            this.refused = refused;
            Decoder = decoder;
        }

        public string Decoder { get; }

        /// <summary>True when the decoder refused the hardware path it was opened for.</summary>
        public bool Broken => refused?.Invoke() == true;

        /// <summary>The latest decoded picture as JPEG, or null while the decoder has none yet.</summary>
        public byte[] TakeNewPicture() => reader();

        public void SetKeyFrameMode(bool keyFramesOnly) => keyFrames(keyFramesOnly);

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            try { teardown(); }
            finally
            {
                player.Dispose();
                GC.KeepAlive(callback);
            }
        }
    }

    /// <summary>The open (or opening) stream of a channel in the own or the pending slot; a stream of another channel is released first.</summary>
    private PendingStream RequestStream(int channel, bool own)
    {
        lock (decoderLock)
        {
            ref PendingStream slot = ref (own ? ref activeStream : ref pendingStream);
            if (slot != null && slot.Channel != channel) ReleaseStream(ref slot);
            if (slot == null)
            {
                var expiry = new CacheExpiry { Owner = this, Slot = channel, Force = own };
                slot = new PendingStream { Channel = channel, Opened = DateTime.UtcNow, Stream = Task.CompletedTask.ContinueWith(expiry.ContinueLoad, TaskScheduler.Default) };
                pollTimer ??= new Timer(expiry.ExpireEntries, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            }
            slot.Asked = DateTime.UtcNow;
            return slot;
        }
    }
}
