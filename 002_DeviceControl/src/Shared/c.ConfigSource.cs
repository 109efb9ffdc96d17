namespace c;

/// <summary>A named device configuration as last read from the device (its JSON text).</summary>
public sealed record ConfigSource(string Name, string Json);
