namespace Display;

/// <summary>A release manifest: the file, its hash and size, and its signatures.</summary>
public sealed record UpdateInfo(string Version, string File, string Sha256, long Size, string Notes, IReadOnlyList<ReleaseSignature>? Signatures);

/// <summary>A signature of a manifest by the key named Key (Value: base64).</summary>
public sealed record ReleaseSignature(string Key, string Value);
