/*
 * Parses an MPEG program stream held in memory to report stream types from its program stream map,
 * decode its audio into an 8 kHz mono WAV, or repackage its video PES packets as 188-byte
 * transport stream packets. Both walkers start at the first pack header and share the same
 * packet-length and resync rules. Both stop at an end code or at a packet that runs past the
 * buffer. Transport output carries PAT and PMT sections built here and CRC-suffixed by WithCrc. A
 * caller-supplied dictionary holds per-PID continuity counters, so every packet on a PID, tables
 * included, counts up modulo 16.
 */
using DeviceDiscovery;

namespace CamDiscovery;

/// <summary>
/// Converts MPEG program stream recordings into transport stream packets and
/// extracts their G.711 audio.
/// </summary>
public static partial class MpegTsConverter
{
    /// <summary>
    /// Every transport packet is this long: a 4-byte header plus 184 bytes of adaptation field and
    /// payload.
    /// </summary>
    private const int PacketSize = 188;
    /// <summary>
    /// PID carrying the rewritten video; BuildStreamPmt also names it as the PCR PID.
    /// </summary>
    private const int VideoPid = 256;
    /// <summary>
    /// PID announced by BuildPatSection's hard-coded entry (0xF000 masks to 0x1000), so the two
    /// must stay equal.
    /// </summary>
    internal const int PmtPid = 4096;

    /// <summary>Returns the stream type of the first video stream, or null when absent.</summary>
    public static int? FindVideoStreamId(ReadOnlySpan<byte> stream)
    {
        return FindStreamId(stream, 0xE0);
    }

    /// <summary>Returns the stream type of the first audio stream, or null when absent.</summary>
    public static int? FindAudioStreamId(ReadOnlySpan<byte> stream)
    {
        return FindStreamId(stream, 0xC0);
    }

    private static int? FindStreamId(ReadOnlySpan<byte> stream, int streamId)
    {
        // Locates the program stream map (start code 00 00 01 BC) and needs at least its 12 fixed
        // bytes.
        var mapStart = IndexOf(stream, 0xBC, 0);
        if (mapStart < 0 || mapStart + 12 > stream.Length) return null;
        var mapLength = (stream[mapStart + 4] << 8) | stream[mapStart + 5];
        // The section is clipped to the buffer, so a map length that overstates the data cannot
        // read past the end.
        var section = stream.Slice(mapStart, Math.Min(stream.Length - mapStart, 6 + mapLength));
        if (section.Length < 12) return null;
        var programInfoLength = (section[8] << 8) | section[9];
        // Skips the program info descriptors to reach the 16-bit elementary stream map length.
        var offset = 10 + programInfoLength;
        if (offset + 2 > section.Length) return null;
        // Entries end at the stated map length or at the section end, whichever comes first.
        var end = Math.Min(section.Length, offset + 2 + ((section[offset] << 8) | section[offset + 1]));
        offset += 2;
        while (offset + 4 <= end)
        {
            var type = section[offset];
            var id = section[offset + 1];
            var infoLength = (section[offset + 2] << 8) | section[offset + 3];
            // Video ids span 0xE0–0xEF and audio ids 0xC0–0xDF. An entry 1B E0 00 00 matches a
            // video search and returns 0x1B; a non-matching entry advances by 4 plus its
            // descriptor length.
            if (id >= streamId && id <= streamId + (streamId == 0xE0 ? 15 : 31))
            {
                return type;
            }
            offset += 4 + infoLength;
        }
        return null;
    }

    /// <summary>Extracts G.711 audio from a program stream to 16-bit PCM WAV.</summary>
    public static bool ExtractAudioToWav(byte[] ts, Stream output, int pt)
    {
        // Only 144 (decoded as A-law) and 145 (mu-law) are handled; any other value returns false
        // without writing.
        if (pt != 144 && pt != 145) return false;
        // PTS of the first video packet that has one; audio is placed relative to it, and audio
        // seen before it is dropped.
        long? first = null;
        var pcm = new List<short>();
        var pos = IndexOf(ts, 0xBA, 0);
        while (pos >= 0 && pos + 6 <= ts.Length)
        {
            // Not on a start code, so resync to the next pack header or packet start code.
            if (ts[pos] != 0 || ts[pos + 1] != 0 || ts[pos + 2] != 1) { pos = IndexOf(ts, pos + 1); continue; }
            var id = ts[pos + 3];
            int packetLength;
            if (id == 0xBA)
            {
                if (pos + 14 > ts.Length) break;
                // Bits 01 at the top of byte 4 mark an MPEG-2 pack header of 14 bytes plus the
                // stuffing length in the low 3 bits of byte 13; otherwise the 12-byte MPEG-1
                // layout is used.
                packetLength = (ts[pos + 4] & 0xC0) == 0x40 ? 14 + (ts[pos + 13] & 0x07) : 12;
            }
            else if (id == 0xB9) break;
            else if (id >= 0xBB)
            {
                // Ids from 0xBB up carry a 16-bit length after the start code, counted from byte
                // 6.
                packetLength = 6 + (ts[pos + 4] << 8 | ts[pos + 5]);
            }
            else
            {
                // Ids below 0xB9 are not packets; resync skips them.
                pos = IndexOf(ts, pos + 1);
                continue;
            }
            // A truncated packet ends the walk; samples decoded so far are still written.
            if (pos + packetLength > ts.Length) break;
            // Only MPEG-2 style PES headers (bits 10 at byte 6) are parsed; byte 8 gives the
            // optional header length, and the payload starts at 9 plus that.
            if (packetLength > 9 && (ts[pos + 6] & 0xC0) == 0x80)
            {
                var headerLength = ts[pos + 8];
                // The PTS is read only when its flag in byte 7 is set and the packet is long
                // enough to hold it.
                var pts = (ts[pos + 7] & 0x80) != 0 && packetLength >= 14
                    ? ParsePts(ts.AsSpan(pos + 9))
                    : (long?)null;
                if (id is >= 0xE0 and <= 0xEF && pts is not null)
                {
                    first ??= pts.Value;
                }
                else if (id is >= 0xC0 and <= 0xDF && first is not null)
                {
                    var payload = ts.AsSpan(pos + 9 + headerLength, packetLength - 9 - headerLength);
                    if (pts is { } value)
                    {
                        // Converts the 90 kHz PTS gap to 8 kHz sample positions. An audio PTS
                        // 45000 ticks after the first video PTS gives 45000 * 8000 / 90000 = 4000,
                        // so with 1000 samples buffered, 3000 zero samples are inserted. Earlier
                        // timestamps clamp to 0, and positions behind the buffer insert nothing.
                        var offset = (int)Math.Max(0L, (value - first.Value) * 8000L / 90000L);
                        // Gaps of an hour of samples (28,800,000) or more are not filled.
                        if (offset > pcm.Count && offset - pcm.Count < 8000 * 3600)
                            pcm.AddRange(new short[offset - pcm.Count]);
                    }
                    foreach (var encoded in payload) pcm.Add(pt == 144 ? G711Codec.DecodeALaw(encoded) : G711Codec.DecodeMuLaw(encoded));
                }
            }
            // Advancing by the whole packet keeps payload bytes from being scanned for start
            // codes.
            pos += packetLength;
        }
        if (pcm.Count == 0) return false;
        // leaveOpen keeps the caller's stream usable after the writer is disposed.
        using var writer = new BinaryWriter(output, System.Text.Encoding.ASCII, leaveOpen: true);
        var dataBytes = pcm.Count * 2;
        // The RIFF size is 36 + data bytes; 8000 samples give 16000 data bytes and a RIFF size of
        // 16036.
        writer.Write("RIFF"u8); writer.Write(36 + dataBytes); writer.Write("WAVE"u8);
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
        // 8000 Hz, 16000 bytes per second, 2-byte blocks, 16 bits per sample, matching the mono
        // PCM format above.
        writer.Write(8000); writer.Write(16000); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(dataBytes);
        foreach (var sample in pcm) writer.Write(sample);
        return true;
    }

    /// <summary>Rewrites the video PES packets of a program stream as transport stream packets.</summary>
    public static int WriteTransportPackets(byte[] ts, Stream output, int streamPid)
    {
        var continuityCounters = new Dictionary<int, int>();
        var written = 0;
        // Tables go first, so a reader meets the PAT and PMT before any video.
        WriteTables();
        var pos = IndexOf(ts, 0xBA, 0);
        while (pos >= 0 && pos + 6 <= ts.Length)
        {
            if (ts[pos] != 0 || ts[pos + 1] != 0 || ts[pos + 2] != 1) { pos = IndexOf(ts, pos + 1); continue; }
            var id = ts[pos + 3];
            int packetLength;
            if (id == 0xBA)
            {
                if (pos + 14 > ts.Length) break;
                packetLength = (ts[pos + 4] & 0xC0) == 0x40 ? 14 + (ts[pos + 13] & 0x07) : 12;
            }
            else if (id == 0xB9) break;
            else if (id >= 0xBB)
            {
                packetLength = 6 + (ts[pos + 4] << 8 | ts[pos + 5]);
            }
            else
            {
                pos = IndexOf(ts, pos + 1);
                continue;
            }
            if (pos + packetLength > ts.Length) break;
            // Only video PES packets with more than 9 bytes are emitted; audio and other packets
            // are dropped.
            if (id is >= 0xE0 and <= 0xEF && packetLength > 9)
            {
                // Tables repeat before the 65th, 129th and later video PES, once after every 64
                // written.
                if (written > 0 && written % 64 == 0)
                    WriteTables();
                WriteVideoPes(output, ts.AsSpan(pos, packetLength), continuityCounters);
                written++;
            }
            pos += packetLength;
        }
        // Returns the count of video PES packets, not of transport packets.
        return written;

        // Captures output, the counters and streamPid, which BuildStreamPmt uses as the stream
        // type of the video PID.
        void WriteTables()
        {
            WriteTsPacket(output, 0, BuildPatSection(), continuityCounters);
            WriteTsPacket(output, PmtPid, BuildStreamPmt(streamPid), continuityCounters);
        }
    }

    private static void WriteVideoPes(Stream output, ReadOnlySpan<byte> pes, Dictionary<int, int> continuity)
    {
        // Video always asks for a PCR, which WritePes takes only when the PES has a PTS.
        WritePes(output, pes, continuity, VideoPid, true);
    }

    /// <summary>Writes one PES packet as 188-byte TS packets on a PID.</summary>
    internal static void WritePesPacket(Stream output, byte[] pes, Dictionary<int, int> continuity, int pid, bool withPcr)
    {
        WritePes(output, pes, continuity, pid, withPcr);
    }

    /// <summary>
    /// Splits a PES packet into TS packets; the first one starts the payload unit and, with
    /// <paramref name="withPcr"/>, carries a PCR taken from the PES's PTS. The last packet is
    /// filled up with adaptation-field stuffing.
    /// </summary>
    private static void WritePes(Stream output, ReadOnlySpan<byte> pes, Dictionary<int, int> continuity, int pid, bool withPcr)
    {
        // The PCR is the PES's PTS itself, taken only when requested, when the packet holds 14
        // bytes and when its PTS flag is set.
        long? pcr = withPcr && pes.Length >= 14 && (pes[7] & 0x80) != 0 ? ParsePts(pes[9..]) : null;
        Span<byte> packet = stackalloc byte[PacketSize];
        var offset = 0;
        var first = true;
        // Runs at least once, so even an empty PES produces one packet.
        while (first || offset < pes.Length)
        {
            // Prefilling with 0xff supplies the adaptation-field stuffing bytes.
            packet.Fill(0xff);
            var count = continuity.GetValueOrDefault(pid);
            // The packet carries the current count, and the dictionary keeps the next one,
            // wrapping from 15 to 0.
            continuity[pid] = (count + 1) & 0x0f;
            var adaptation = first && pcr is not null ? 8 : 0;
            var take = Math.Min(PacketSize - 4 - adaptation, pes.Length - offset);
            // Leftover space becomes adaptation field: with 100 bytes left, take is 100 and
            // adaptation 84, so byte 4 is 83, the flags byte is 0, stuffing runs to byte 87 and
            // the payload starts at 88.
            adaptation = PacketSize - 4 - take;
            packet[0] = 0x47;
            // 0x40 sets payload_unit_start on the first packet; the PID's top 5 bits follow.
            packet[1] = (byte)((first ? 0x40 : 0) | pid >> 8);
            packet[2] = (byte)(pid & 0xff);
            // 0x30: adaptation field and payload; 0x10: payload only.
            packet[3] = (byte)((adaptation > 0 ? 0x30 : 0x10) | count);
            if (adaptation > 0)
            {
                packet[4] = (byte)(adaptation - 1);
                // With exactly one spare byte, the field is just a length byte of 0, with no
                // flags.
                if (adaptation > 1)
                    packet[5] = (byte)(first && pcr is not null ? 0x10 : 0x00);
                if (first && pcr is { } value)
                {
                    // 33-bit base, 6 reserved bits, 9-bit extension of 0.
                    packet[6] = (byte)(value >> 25);
                    packet[7] = (byte)(value >> 17);
                    packet[8] = (byte)(value >> 9);
                    packet[9] = (byte)(value >> 1);
                    // The base's lowest bit goes to the top of byte 10, and 0x7e leaves the
                    // extension's high bit 0.
                    packet[10] = (byte)((value & 1) << 7 | 0x7e);
                    packet[11] = 0;
                }
            }
            pes.Slice(offset, take).CopyTo(packet[(4 + adaptation)..]);
            output.Write(packet);
            offset += take;
            first = false;
        }
    }

    /// <summary>
    /// Rebuilds the 33-bit timestamp from 5 bytes, dropping the marker bits: bytes 21 00 05 BF 21
    /// give 65536 + 24448 + 16 = 90000, one second at 90 kHz.
    /// </summary>
    private static long ParsePts(ReadOnlySpan<byte> bytes)
    {
        return ((long)(bytes[0] >> 1 & 0x07) << 30) | ((long)bytes[1] << 22) |
               ((long)(bytes[2] >> 1) << 15) | ((long)bytes[3] << 7) | (bytes[4] >> 1);
    }

    /// <summary>Emits a PAT announcing program 1 on the PMT PID.</summary>
    internal static byte[] BuildPatSection()
    {
        // Table id 0 with section length 13 (9 bytes after the length field plus the 4-byte CRC),
        // transport stream id 1, and program 1 mapped to PID 0x1000 after the three reserved bits.
        return WithCrc(new byte[] { 0x00, 0xB0, 0x0D, 0x00, 0x01, 0xC1, 0x00, 0x00, 0x00, 0x01, 0xF0, 0x00 });
    }

    private static byte[] BuildStreamPmt(int streamType)
    {
        return BuildPmtSection((streamType, VideoPid));
    }

    /// <summary>
    /// Emits one PMT describing every supplied elementary stream.
    /// </summary>
    internal static byte[] BuildPmtSection(params (int streamType, int pid)[] streams)
    {
        // Table id 2, length patched below, program 1, PCR PID from the first stream, no program
        // descriptors; an empty streams array throws at streams[0].
        var pmt = new List<byte>
        {
            0x02, 0x00, 0x00, 0x00, 0x01, 0xC1, 0x00, 0x00,
            (byte)(0xE0 | streams[0].pid >> 8), (byte)(streams[0].pid & 0xFF), 0xF0, 0x00,
        };
        foreach (var (streamType, pid) in streams)
            pmt.AddRange([(byte)streamType, (byte)(0xE0 | pid >> 8), (byte)(pid & 0xFF), 0xF0, 0x00]);
        // Counts the bytes after the length field plus the 4-byte CRC: one stream gives 12 + 5 =
        // 17 bytes, so 17 - 3 + 4 = 18.
        var pmtSectionLength = pmt.Count - 3 + 4;
        pmt[1] = (byte)(0xB0 | pmtSectionLength >> 8);
        pmt[2] = (byte)(pmtSectionLength & 0xFF);
        return WithCrc(pmt.ToArray());
    }

    /// <summary>Writes a 188-byte TS packet with a given PID and payload.</summary>
    internal static void WriteTsPacket(Stream output, int pid, byte[] payload,
        Dictionary<int, int> continuity)
    {
        Span<byte> packet = stackalloc byte[PacketSize];
        packet.Fill(0xff);
        // Uses the same per-PID counters as WritePes, so tables and PES on one PID share one
        // sequence.
        var count = continuity.GetValueOrDefault(pid);
        continuity[pid] = (count + 1) & 0x0f;
        packet[0] = 0x47;
        // Every table packet starts a payload unit; byte 4 is a zero pointer field, so the section
        // begins at byte 5.
        packet[1] = (byte)(0x40 | pid >> 8);
        packet[2] = (byte)(pid & 0xff);
        packet[3] = (byte)(0x10 | count);
        packet[4] = 0;
        // The section must fit in 183 bytes or CopyTo throws; the rest of the packet stays 0xff.
        payload.CopyTo(packet[5..]);
        output.Write(packet);
    }

    /// <summary>MPEG PSI sections require a CRC-32/MPEG-2 suffix.</summary>
    private static byte[] WithCrc(byte[] bytes)
    {
        var crc = 0xffff_ffffu;
        foreach (var b in bytes)
        {
            // MSB first with no reflection and no final XOR; the result is appended big-endian.
            crc ^= (uint)b << 24;
            for (var i = 0; i < 8; i++)
                crc = (crc & 0x8000_0000) != 0 ? (crc << 1) ^ 0x04c11db7 : crc << 1;
        }
        var value = new byte[bytes.Length + 4];
        var valueOffset = 0;
        bytes.AsSpan().CopyTo(value.AsSpan(valueOffset));
        valueOffset += bytes.Length;
        value[valueOffset++] = (byte)(crc >> 24);
        value[valueOffset++] = (byte)(crc >> 16);
        value[valueOffset++] = (byte)(crc >> 8);
        value[valueOffset++] = (byte)crc;
        return value;
    }

    private static int IndexOf(ReadOnlySpan<byte> bytes, byte value, int from)
    {
        // Needs all four bytes in range; returns the offset of the first 00 00 01 value at or
        // after from, or -1.
        for (var i = from; i + 3 < bytes.Length; i++)
            if (bytes[i] == 0 && bytes[i + 1] == 0 && bytes[i + 2] == 1 && bytes[i + 3] == value) return i;
        return -1;
    }

    private static int IndexOf(byte[] bytes, int from)
    {
        for (var i = from; i + 3 < bytes.Length; i++)
            if (bytes[i] == 0 && bytes[i + 1] == 0 && bytes[i + 2] == 1 && bytes[i + 3] is >= 0xbb or 0xba) return i;
        return -1;
    }
}
