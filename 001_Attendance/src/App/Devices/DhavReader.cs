/*
 * Converts a camera's DHAV packet stream into an MPEG-TS stream, and can also collect G.711 or PCM
 * audio into a separate WAV file. ParseStreamInfo scans a block from the start of the file,
 * reading each packet's extension fields to pick the video type and audio settings. ConvertStream
 * then reads packets one by one through PacketReader, which resynchronises on the "DHAV" magic. It
 * rebases each packet's unwrapped millisecond timestamp to a 90 kHz PTS and hands PES packets plus
 * periodic PAT/PMT tables to MpegTsConverter. The ConversionState passed by ref carries the output
 * stream and the packetIndexMap that every MpegTsConverter write call receives.
 */
using System.Runtime.InteropServices;
using System.Text;

using DeviceDiscovery;
using CamDiscovery;

namespace App.Devices;

/// <summary>Az eszköz saját DHAV konténerét MPEG-TS-be alakítja; a külön kezelt hangot igény szerint WAV-ba írja.</summary>
public static class DhavReader
{
    /// <summary>
    /// PIDs used both in the PMT entries and in each WritePesPacket call, so the two must match.
    /// </summary>
    private const int VideoStreamId = 256, AudioStreamId = 257;

    /// <summary>
    /// Fixed header size; byte 4 holds the packet type, byte 12 the little-endian total length,
    /// bytes 20–21 a 16-bit timestamp and byte 22 the extension length.
    /// </summary>
    private const int HeaderLength = 24;

    /// <summary>
    /// The trailer is "dhav" followed by the packet length repeated as a 32-bit integer.
    /// </summary>
    private const int TrailerLength = 8;

    /// <summary>
    /// Upper bound for a declared packet length; larger values are treated as corrupt and skipped.
    /// </summary>
    private const int MaxPacketLength = 16 * 1024 * 1024;

    /// <summary>A fájl elejéből kiolvassa a videó típusát és a hang kódolását, mintavételét és csatornaszámát.</summary>
    public static StreamInfo? ParseStreamInfo(ReadOnlySpan<byte> indexBlock)
    {
        int? videoType = null;
        int audioCodec = 0;
        int sampleRate = 8000;
        int channels = 1;

        // Each step jumps past the current packet by its declared length and searches from there.
        // FindPacket has already validated that length, so pos always advances. The guard caps the
        // scan at 400 packets.
        for (int guard = 0, pos = FindPacket(indexBlock, 0);
             pos >= 0 && guard < 400;
             pos = FindPacket(indexBlock, pos + ReadPacketLength(indexBlock, pos)))
        {
            guard++;
            // The extension area starts right after the header, and its size is the byte at offset
            // 22.
            var (codecHint, audioId, packetRate, packetChannels) = ParseExtensions(indexBlock.Slice(pos + HeaderLength, indexBlock[pos + 22]));

            byte type = indexBlock[pos + 4];
            if (type is 0xFC or 0xFD && codecHint.HasValue)
            {
                // Only the first video packet carrying a codec hint decides the type. The result
                // is later used as the PMT stream type, and unknown hints give -1.
                videoType ??= codecHint.Value switch
                {
                    2 or 4 or 8 => 27,
                    12 => 36,
                    1 => 16,
                    _ => -1
                };
            }
            if (type == 0xF0 && audioId.HasValue)
            {
                // The first audio packet with an 0x83 extension fixes codec, rate and channels;
                // later audio packets are ignored.
                if (audioCodec == 0)
                {
                    audioCodec = audioId.Value;
                    sampleRate = packetRate;
                    channels = packetChannels;
                }
            }
            if (videoType.HasValue && audioCodec != 0)
                break;
        }

        // Returns null when no video type was found or the hint was unmapped (-1). A file with
        // video but no audio still yields a StreamInfo with AudioCodec 0.
        return videoType is not > 0
            ? null : new StreamInfo(videoType.Value, audioCodec, sampleRate, channels);
    }

    /// <summary>A DHAV csomagokat MPEG-TS-ként írja ki; visszaadja a kiírt videókockák számát.</summary>
    public static int ConvertStream(Stream input, Stream output, Stream? wavOutput, StreamInfo selection)
    {
        // pendingAudio holds the prebuilt PMT section, listing only video unless the audio goes
        // into the transport stream.
        var ctx = new ConversionState
        {
            output = output,
            packetIndexMap = new Dictionary<int, int>(),
            pendingAudio = selection.AudioInStream
                ? MpegTsConverter.BuildPmtSection([(selection.VideoType, VideoStreamId), (15, AudioStreamId)])
                : MpegTsConverter.BuildPmtSection([(selection.VideoType, VideoStreamId)]),
        };

        var audio = new TimestampUnwrapper();

        long? firstTimestamp = null;
        int index = 0;
        // Non-null only when WAV output was requested and the codec is decodable here.
        List<short>? standaloneWav = selection.AudioAsWav && wavOutput != null ? [] : null;
        var packets = new PacketReader(input);

        for (; ;)
        {
            byte[]? packet = packets.ReadPacket();
            if (packet == null)
                break;

            byte idx = packet[4];
            long timestamp = audio.Unwrap(packet[20] | packet[21] << 8);
            Span<byte> payload = packet.AsSpan(HeaderLength + packet[22], packet.Length - HeaderLength - packet[22] - TrailerLength);

            // Output starts at the first 0xFD packet; every earlier packet is dropped, and that
            // packet's timestamp becomes the zero point.
            if (firstTimestamp == null)
            {
                if (idx != 0xFD)
                    continue;
                firstTimestamp = timestamp;
                WriteTables(ref ctx);
            }

            // Milliseconds become 90 kHz ticks offset by one second. For example, first timestamp
            // 1000 and current 1040 give 40 × 90 + 90000 = 93600. Packets older than the zero
            // point by over a second go negative and are skipped.
            long baseTimestamp = (timestamp - firstTimestamp.Value) * 90L + 90000L;
            if (baseTimestamp < 0)
                continue;

            if (idx is 0xFC or 0xFD)
            {
                // PAT and PMT are repeated before every 64th video frame after the first write, so
                // a reader joining mid-stream can find them.
                if (index > 0 && index % 64 == 0)
                    WriteTables(ref ctx);

                MpegTsConverter.WritePesPacket(ctx.output, BuildPes(0xE0, baseTimestamp, payload, false), ctx.packetIndexMap, VideoStreamId, true);
                index++;
            }
            else if (idx == 0xF0 && selection.AudioInStream && payload.Length > 0)
            {
                MpegTsConverter.WritePesPacket(ctx.output, BuildPes(0xC0, baseTimestamp, payload, true), ctx.packetIndexMap, AudioStreamId, false);
            }
            else if (idx == 0xF0)
            {
                if (standaloneWav is { } w)
                {
                    // Counts how many samples should exist by this packet's time and pads the gap
                    // with silence. At 8000 Hz and baseTimestamp 135000: (135000 − 90000) × 8000 /
                    // 90000 = 4000. If 3000 samples are present, 1000 zeros are added. Gaps of an
                    // hour or more are not padded.
                    int neededCount = (int)Math.Max(0L, (baseTimestamp - 90000L) * selection.AudioRate / 90000L);
                    if (neededCount > w.Count && neededCount - w.Count < selection.AudioRate * 3600)
                        w.AddRange(new short[neededCount - w.Count]);

                    DecodeAudio(payload, selection, w);
                }
            }
        }

        // The WAV is written only at the end, from all samples held in memory.
        if (standaloneWav is { Count: > 0 } && wavOutput is { } wo)
            WriteWav(wo, standaloneWav, selection.AudioRate);

        return index;
    }

    private static void DecodeAudio(ReadOnlySpan<byte> payload, StreamInfo so, List<short> outSamples)
    {
        int codec = so.AudioCodec;
        // Codecs 12 and 16 are read as little-endian 16-bit PCM. The stride skips the other
        // channels' samples, so only the first channel is kept, matching the mono WAV header.
        if (codec is 12 or 16)
        {
            int stride = 2 * Math.Max(1, so.AudioChannels);
            for (int i = 0; i + 1 < payload.Length; i += stride)
                outSamples.Add((short)(payload[i] | payload[i + 1] << 8));
            return;
        }

        // Every other codec is decoded byte by byte as G.711, A-law for 14 and µ-law otherwise.
        foreach (byte value in payload)
            outSamples.Add(so.AudioCodec == 14 ? G711Codec.DecodeALaw(value) : G711Codec.DecodeMuLaw(value));
    }

    private static void WriteWav(Stream output, List<short> samples, int sampleRate)
    {
        // leaveOpen keeps the caller's stream open after the writer is disposed.
        using var writer = new BinaryWriter(output, Encoding.ASCII, leaveOpen: true);
        int dataBytes = samples.Count * 2;
        writer.Write("RIFF"u8);
        // The RIFF size counts everything after this field: 4 bytes "WAVE" + 24 bytes fmt chunk +
        // 8 bytes data header = 36, plus the sample data.
        writer.Write(36 + dataBytes);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        writer.Write(16);
        // Format 1 (PCM), one channel, byte rate = rate × 2, block align 2 and 16 bits per sample.
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(sampleRate);
        writer.Write(sampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(dataBytes);
        foreach (short sample in samples)
            writer.Write(sample);
    }

    private static byte[] BuildPes(byte streamId, long timestamp, ReadOnlySpan<byte> payload, bool enableLength)
    {
        // 14 bytes = 6-byte PES prefix and length, 3 flag/header-length bytes and the 5-byte PTS.
        var buffer = new byte[14 + payload.Length];
        buffer[2] = 1;            // start code prefix
        buffer[3] = streamId;
        // The PES length counts bytes after the length field: 3 header bytes + 5 PTS bytes +
        // payload. Video packets over 0xFFFF leave it 0, which MPEG-TS permits only for video
        // streams; audio always writes it.
        int pesLength = 8 + payload.Length;
        if (enableLength || pesLength <= 0xFFFF)
        {
            buffer[4] = (byte)(pesLength >> 8);
            buffer[5] = (byte)pesLength;
        }
        buffer[6] = 0x80;
        buffer[7] = 0x80;         // PTS present
        buffer[8] = 5;
        // The 33-bit PTS is split 3/15/15 bits, each part followed by a marker bit. The 0x2 prefix
        // in the high nibble signals "PTS only".
        buffer[9] = (byte)(0x21 | (timestamp >> 29) & 0x0E);
        buffer[10] = (byte)(timestamp >> 22);
        buffer[11] = (byte)((timestamp >> 14) | 1);
        buffer[12] = (byte)(timestamp >> 7);
        buffer[13] = (byte)((timestamp << 1) | 1);
        payload.CopyTo(buffer.AsSpan(14));
        return buffer;
    }

    private static (int? codecHint, int? audioId, int sampleRate, int channels) ParseExtensions(ReadOnlySpan<byte> data)
    {
        int? codecHint = null, audioId = null;
        int sampleRate = 8000, channels = 1;
        int iv = 0;
        while (iv < data.Length)
        {
            // Each known tag has a fixed size. An unknown tag or a truncated entry stops parsing,
            // since the next entry's start cannot be known.
            int len = data[iv] switch
            {
                0x80 or 0x81 or 0x83 or 0x96 => 4,
                0x82 or 0x88 or 0x8C or 0x91 or 0x95 or 0x9A or 0x9B => 8,
                _ => 0
            };
            if (len == 0 || iv + len > data.Length)
                break;
            if (data[iv] == 0x81)
                codecHint = data[iv + 2];
            if (data[iv] == 0x83)
            {
                channels = Math.Max(1, (int)data[iv + 1]);
                audioId = data[iv + 2];
                // Byte 3 indexes SampleRates; out-of-range indices fall back to 8000.
                sampleRate = data[iv + 3] < SampleRates.Length ? SampleRates[data[iv + 3]] : 8000;
            }
            iv += len;
        }
        return (codecHint, audioId, sampleRate, channels);
    }

    private static bool IsValidPacket(ReadOnlySpan<byte> data, int offset)
    {
        // A packet is valid only if the header fits, the magic matches, the length is in range and
        // fits in the data, and the extensions leave room for the trailer.
        if (offset < 0 || offset + HeaderLength > data.Length || !data.Slice(offset, 4).SequenceEqual("DHAV"u8))
            return false;
        int length = ReadPacketLength(data, offset);
        if (length < 32 || length > MaxPacketLength || offset + length > data.Length || HeaderLength + data[offset + 22] > length - TrailerLength)
            return false;
        // The trailer must hold "dhav" and repeat the header's length, which guards against a
        // stray "DHAV" inside payload data.
        return data.Slice(offset + length - TrailerLength, 4).SequenceEqual("dhav"u8)
            && BitConverter.ToInt32(data.Slice(offset + length - 4, 4)) == length;
    }

    private static int ReadPacketLength(ReadOnlySpan<byte> data, int offset)
    {
        return BitConverter.ToInt32(data.Slice(offset + 12, 4));
    }

    private static int FindPacket(ReadOnlySpan<byte> data, int start)
    {
        for (int pos = start; pos + HeaderLength <= data.Length; pos++)
        {
            // IndexOf jumps straight to the next candidate magic. If it fails validation, the
            // loop's pos++ moves one byte past it and the search continues.
            int found = data.Slice(pos).IndexOf("DHAV"u8);
            if (found < 0)
                return -1;
            pos += found;
            if (IsValidPacket(data, pos))
                return pos;
        }
        return -1;
    }

    private static readonly int[] SampleRates = [8000, 4000, 8000, 11025, 16000, 20000, 22050, 32000, 44100, 48000, 96000, 192000, 64000];

    private static void WriteTables(ref ConversionState state)
    {
        // PAT on PID 0, then the PMT section on PID 4096.
        MpegTsConverter.WriteTsPacket(state.output, 0, MpegTsConverter.BuildPatSection(), state.packetIndexMap);
        MpegTsConverter.WriteTsPacket(state.output, 4096, state.pendingAudio, state.packetIndexMap);
    }

    public sealed record StreamInfo(int VideoType, int AudioCodec, int AudioRate, int AudioChannels)
    {
        /// <summary>
        /// Codec 26 is the only one carried as a PES audio stream in the TS output.
        /// </summary>
        public bool AudioInStream => AudioCodec == 26;

        public bool AudioAsWav => AudioCodec is 10 or 12 or 14 or 16 or 22;
    }

    private sealed class TimestampUnwrapper
    {
        private long _high32;
        private long _lastNormalized = -1;

        public long Unwrap(int raw)
        {
            // Adds the wrap count above 16 bits to the raw value. A drop of more than half the
            // 16-bit range means the counter wrapped. For example, last 65500 and raw 20 give 20 <
            // 32732, so the window advances and returns 65556.
            long value = raw + (_high32 * 65536L);
            if (_lastNormalized < 0)
            {
                _lastNormalized = value;
                return value;
            }
            if (value < _lastNormalized - 32768)
            {
                _high32++;
                value += 65536;
            }
            else if (value > _lastNormalized + 32768 && _high32 > 0)
            {
                return value - 65536;   // back-filled late into a higher window
            }

            // _lastNormalized only moves forward, so an out-of-order packet does not lower the
            // reference.
            if (value > _lastNormalized)
                _lastNormalized = value;
            return value;
        }
    }

    private sealed class PacketReader
    {
        private readonly Stream _source;
        private byte[] _buffer;
        private int _pos;
        private int _end;
        private bool _eof;

        public PacketReader(Stream source)
        {
            _source = source;
            _buffer = new byte[1024 * 1024];
        }

        public byte[]? ReadPacket()
        {
            int length;
            while (true)
            {
                if (!Fill(HeaderLength))
                    return null;

                Span<byte> available = _buffer.AsSpan(_pos, _end - _pos);
                // Not at a magic: skip to the next "DHAV" after the current byte. With none in the
                // buffer, keep the last 3 bytes, which could start a magic split across reads, and
                // read more.
                if (!available.Slice(0, 4).SequenceEqual("DHAV"u8))
                {
                    int next = available.Slice(1).IndexOf("DHAV"u8);
                    if (next >= 0)
                    {
                        _pos += next + 1;
                    }
                    else
                    {
                        _pos = Math.Max(_pos, _end - 3);
                        if (_eof)
                            return null;
                        // Asks for one byte more than is buffered, forcing a read.
                        Fill(_end - _pos + 1);
                    }
                    continue;
                }

                length = BitConverter.ToInt32(available.Slice(12, 4));
                // An impossible length means a false magic; advance one byte and resync.
                if (length < 32 || length > MaxPacketLength)
                {
                    _pos++;
                    continue;
                }
                // Filling fails only at end of input. The declared length is then treated as false
                // and scanning resumes one byte later while a header still fits.
                if (!Fill(length))
                {
                    _pos++;
                    if (_end - _pos >= HeaderLength)
                        continue;
                    return null;
                }
                if (IsValidPacket(_buffer.AsSpan(_pos, length), 0))
                    break;
                _pos++;
            }

            // The packet is copied out because the buffer is compacted and overwritten by later
            // Fill calls.
            byte[] packet = _buffer.AsSpan(_pos, length).ToArray();
            _pos += length;
            return packet;
        }

        private bool Fill(int count)
        {
            // Loops until count bytes are buffered or the source ends. Bytes already buffered stay
            // in place when it returns false.
            while (_end - _pos < count)
            {
                if (_eof)
                    return false;
                // Moves unread bytes to the front so the whole remaining capacity can be filled.
                if (_pos > 0)
                {
                    Array.Copy(_buffer, _pos, _buffer, 0, _end - _pos);
                    _end -= _pos;
                    _pos = 0;
                }
                // Grows the buffer only when one packet exceeds its capacity, at least doubling
                // it.
                if (count > _buffer.Length)
                    Array.Resize(ref _buffer, Math.Max(count, _buffer.Length * 2));
                int read = _source.Read(_buffer, _end, _buffer.Length - _end);
                if (read == 0)
                    _eof = true;
                else
                    _end += read;
            }
            return true;
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct ConversionState
    {
        public Stream output;
        public Dictionary<int, int> packetIndexMap;
        public byte[] pendingAudio;
    }
}
