namespace b;

/// <summary>One entry of a native log block as written to JSON: kind, two 32-bit words, the two halves of the sub-type byte and the flags byte.</summary>
public sealed record NativeLogEntry<TKind, TFirst, TSecond, TLow, THigh, TFlags>(TKind Kind, TFirst First, TSecond Second, TLow Low, THigh High, TFlags Flags);
