namespace DeviceControl;

/// <summary>One picture format an encoder offers (GetChannelsJson2 capabilities).</summary>
internal sealed record VideoFormat<TCodec, TWidth, THeight, TRate>(TCodec Codec, TWidth Width, THeight Height, TRate FrameRate);
