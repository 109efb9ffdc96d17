namespace Core;

/// <summary>AES-GCM sealed bytes with their PBKDF2 salt and GCM nonce, all Base64.</summary>
public sealed record SealedSecret(string Salt, string Nonce, string Sealed);
