using System.Security.Cryptography;
using System.Text;
using App.Patterns;
namespace Core;

/// <summary>AES-256-GCM sealing under a recovery key or an already-known key, and the recovery-key format.</summary>
public static class CryptoHelper {
    /// <summary>
    /// This count is not stored with a sealed secret, so changing it leaves every existing secret
    /// undecryptable.
    /// </summary>
    private const int Iterations = 210_000;

    /// <summary>Thirty-two random bytes for a fresh key.</summary>
    public static byte[] GenerateKey() => RandomNumberGenerator.GetBytes(32);

    /// <summary>Seals bytes under a human recovery key, with a fresh random salt and nonce.</summary>
    public static SealedSecret Encrypt(byte[] plaintext, string recoveryKey) {
        // Key is the 16-byte PBKDF2 salt that Decrypt later reads back from Salt; Nonce is GCM's
        // 12-byte nonce.
        byte[] Key = RandomNumberGenerator.GetBytes(16), Nonce = RandomNumberGenerator.GetBytes(12);
        byte[] Derived = DeriveKey(recoveryKey, Key);
        try {
            byte[] Ciphertext = new byte[plaintext.Length], Tag = new byte[16];
            using (AesGcm Gcm = new(Derived, 16)) {
                Gcm.Encrypt(Nonce, plaintext, Ciphertext, Tag);
            }
            // The 16-byte tag follows the ciphertext; Decrypt accepts only 48 bytes, so only
            // 32-byte plaintexts can be opened again.
            return new(Convert.ToBase64String(Key), Convert.ToBase64String(Nonce), Convert.ToBase64String(Ciphertext.Concat(Tag).ToArray()));
        } finally {
            // The derived key is wiped even when encryption throws.
            CryptographicOperations.ZeroMemory(Derived);
        }
    }

    /// <summary>The 32-byte plaintext a sealed secret holds, or null when the key does not match or the sealed value was altered.</summary>
    public static byte[]? Decrypt(SealedSecret box, string recoveryKey) {
        byte[] Derived = DeriveKey(recoveryKey, Convert.FromBase64String(box.Salt));
        try {
            byte[] Joined = Convert.FromBase64String(box.Sealed);
            // A wrong length returns null, but invalid base64 still throws FormatException.
            if (Joined.Length != 16 + 32) {
                return null;
            }
            byte[] Plaintext = new byte[32];
            using AesGcm Gcm = new(Derived, 16);
            try {
                // The first 32 bytes are the ciphertext and the last 16 are the tag.
                Gcm.Decrypt(Convert.FromBase64String(box.Nonce), Joined[..32], Joined[32..], Plaintext);
                return Plaintext;
            } catch (AuthenticationTagMismatchException) {
                return null;
            }
        } finally {
            CryptographicOperations.ZeroMemory(Derived);
        }
    }

    /// <summary>A 25-character key from an unambiguous 32-character alphabet, written as five dash-separated groups of five.</summary>
    public static string GenerateRecoveryCode() {
        const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        // Each of the 32 symbols carries 5 bits, so 25 characters give 125 random bits.
        char[] Buffer = Enumerable.Range(0, 25).Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]).ToArray();
        return string.Join("-", Enumerable.Range(0, 5).Select(i => new string(Buffer, i * 5, i < 4 ? 5 : 5)));
    }

    /// <summary>Normalises a typed recovery key: upper case, letters and digits only, dash-separated groups of five.</summary>
    public static string FormatRecoveryCode(string entry) => string.Join("-", new string(entry.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray()).Chunk(5).Select(c => new string(c)));

    /// <summary>Seals bytes under an already-known key: random nonce first, then the ciphertext, then the tag.</summary>
    public static byte[] Seal(byte[] key, byte[] plaintext) {
        byte[] Nonce = RandomNumberGenerator.GetBytes(12), Ciphertext = new byte[plaintext.Length], Tag = new byte[16];
        using (AesGcm Gcm = new(key, 16)) {
            Gcm.Encrypt(Nonce, plaintext, Ciphertext, Tag);
        }
        // Layout: 12-byte nonce, then ciphertext, then 16-byte tag.
        return [.. Nonce, .. Ciphertext, .. Tag];
    }

    /// <summary>The plaintext a sealed value holds, throwing CryptographicException when it is truncated or was tampered with.</summary>
    public static byte[] Open(byte[] key, byte[] envelope) {
        // 28 bytes is the smallest value, holding an empty plaintext.
        if (envelope.Length < 12 + 16) {
            throw new CryptographicException("The sealed value is truncated.");
        }
        byte[] Plaintext = new byte[envelope.Length - 28];
        using AesGcm Gcm = new(key, 16);
        // A tag mismatch throws AuthenticationTagMismatchException, which derives from
        // CryptographicException.
        Gcm.Decrypt(envelope[..12], envelope[12..^16], envelope[^16..], Plaintext);
        return Plaintext;
    }

    private static byte[] DeriveKey(string secret, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(secret), salt, Iterations, HashAlgorithmName.SHA256, 32);
}
