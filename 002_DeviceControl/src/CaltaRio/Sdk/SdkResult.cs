namespace CaltaRio.Sdk;

/// <summary>
/// A completed XCloud LAN SDK request: the result code (negative on failure), the two message
/// parameters, the reply's text, its JSON payload and, for binary replies, its bytes.
/// </summary>
internal sealed record SdkResult(int Result, int Length, int Extra, string? Text, string? Data, byte[]? Bytes);
