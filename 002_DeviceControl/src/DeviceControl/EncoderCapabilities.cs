namespace DeviceControl;

/// <summary>What a channel's encoder offers: codecs, picture formats, bit-rate bounds and whether it detects motion.</summary>
internal sealed record EncoderCapabilities<TCodecs, TFormats, TMaxRate, TMinRate, TDetection>(TCodecs Codecs, TFormats Formats, TMaxRate MaxBitRate, TMinRate MinBitRate, TDetection Detection);
