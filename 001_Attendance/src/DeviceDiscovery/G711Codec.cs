/*
 * Converts 16-bit PCM samples to and from 8-bit G.711 mu-law and A-law codes, one byte per sample.
 * EncodeSamples applies either encoder to a whole buffer. The conversion is lossy, so a round trip
 * gives back a nearby value.
 */
namespace DeviceDiscovery;
public static class G711Codec {
    public static byte EncodeMuLaw(short sample) {
        int s = sample, sign = (s >> 8) & 0x80;
        if (sign != 0) {
            s = -s;
        }
        if (s > 32635) {
            s = 32635;
        }
        s += 132;

        int segment = 7;
        for (int mask = 0x4000; (s & mask) == 0 && segment > 0; segment--, mask >>= 1) { }

        int high = (s >> (segment + 3)) & 0x0F;
        // Example: 1000 gives s = 1132, whose top set bit is 0x400. That makes segment 3 and high
        // = (1132 >> 6) & 0x0F = 1, so the result is ~0x31 = 0xCE. DecodeMuLaw(0xCE) returns (140
        // << 3) - 132 = 988.
        return (byte)~(sign | (segment << 4) | high);
    }
	public static short DecodeMuLaw(byte b) {
        int u = ~b & 0xFF;
        int v = ((u & 0x0F) << 3) + 132;
        v <<= (u & 0x70) >> 4;
        return (short)((u & 0x80) != 0 ? 132 - v : v - 132);
	}

    public static byte EncodeALaw(short sample) {
        int s = sample;
        int sign = (~s >> 8) & 0x80;
        if (sign == 0) {
            s = -s;
        }
        if (s > 32635) {
            s = 32635;
        }

        int value;
        if (s >= 256) {
            int segment = 7;
            for (int mask = 0x4000; ((s & mask) == 0) && segment > 1; segment--, mask >>= 1) { }

            value = (segment << 4) | ((s >> (segment + 3)) & 0x0F);
        } else {
            value = s >> 4;
        }

        // Example: 300 is positive, so sign is 0x80. Segment 1 and (300 >> 4) & 0x0F = 2 give
        // value 0x12 and the byte 0xC7. DecodeALaw turns that back into 32 + 264 = 296.
        return (byte)(((value ^ sign ^ 0x55) & 0xFF));
    }

    public static short DecodeALaw(byte b) {
        int a = b ^ 0x55;
        int high = (a & 0x0F) << 4;
        int segment = (a & 0x70) >> 4;

        high = segment switch {
            0 => high + 8,
            1 => high + 264,
            _ => (high + 264) << (segment - 1)
        };

        return (short)((a & 0x80) != 0 ? high : -high);
    }

    /// <summary>
    /// output needs at least samples.Length bytes, or the indexing throws.
    /// </summary>
    public static void EncodeSamples(ReadOnlySpan<short> samples, Span<byte> output, bool aLaw) {
        for (int i = 0; i < samples.Length; i++) {
            output[i] = aLaw ? EncodeALaw(samples[i]) : EncodeMuLaw(samples[i]);
        }
    }
}
