/*
 * Keeps a 32-byte AES key in a DPAPI-protected file named .export-key under a root folder, and
 * seals or opens text records with AES-GCM. Each record's authenticated data binds the session's
 * file name, the sequence number and the previous value, so Open must get the same three values
 * that Seal used. Seal emits a JSON envelope, and Open checks it before decrypting. Dispose zeroes
 * the key, so calls to Seal or Open must come before it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Core;

internal sealed class SecureJournal : IDisposable
{
    /// <summary>
    /// Holds the unwrapped key for the object's lifetime; the constructor ensures it is exactly 32
    /// bytes (AES-256).
    /// </summary>
    private readonly byte[] key;

    internal SecureJournal(string root, bool mayCreate)
    {
        var path = Path.Combine(root, ".export-key");
        if (!File.Exists(path))
        {
            // A fresh random key could not open envelopes sealed under an earlier key.
            if (!mayCreate) throw new CryptographicException("No export generation key");
            Directory.CreateDirectory(root);
            var material = RandomNumberGenerator.GetBytes(32);
            // Writing to a uniquely named temp file and then moving it means the key path never
            // holds a partial file.
            var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    // Protecting with the CurrentUser scope lets only the same Windows user unwrap
                    // the key.
                    var protectedBytes = ProtectedData.Protect(material, null, DataProtectionScope.CurrentUser);
                    stream.Write(protectedBytes);
                    stream.Flush(true);
                }
                // Throws if the key file appeared meanwhile; the finally block still removes the
                // temp file.
                File.Move(temp, path);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(material);
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
        // Both paths read the key from disk, since the generated material has already been zeroed.
        key = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        if (key.Length != 32) throw new CryptographicException("Export generation key is corrupt");
    }

    internal string Seal(string sessionName, long sequence, string previous, string plaintext)
    {
        // A new random 12-byte nonce per call keeps nonces from repeating under the same key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plaintextBytes = Encoding.UTF8.GetBytes(plaintext);
        var ciphertext = new byte[plaintextBytes.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(key, 16);
        try { gcm.Encrypt(nonce, plaintextBytes, ciphertext, tag, Aad(sessionName, sequence, previous)); }
        finally { CryptographicOperations.ZeroMemory(plaintextBytes); }
        return JsonSerializer.Serialize(new SealedRecord(1, sequence, previous, Convert.ToBase64String(nonce), Convert.ToBase64String(ciphertext), Convert.ToBase64String(tag)));
    }

    internal string Open(string sessionName, long sequence, string previous, string stored)
    {
        var envelope = JsonSerializer.Deserialize<SealedRecord>(stored) ?? throw new CryptographicException("Invalid export envelope");
        // Compares the stored identity fields with the caller's values before decrypting.
        if (envelope.Version != 1 || envelope.Sequence != sequence || envelope.Previous != previous) throw new CryptographicException("Export envelope identity mismatch");
        var ciphertext = Convert.FromBase64String(envelope.Ciphertext);
        var plaintext = new byte[ciphertext.Length];
        using var gcm = new AesGcm(key, 16);
        try
        {
            // Throws CryptographicException if the tag fails, for example because the ciphertext
            // was altered or the session name differs.
            gcm.Decrypt(Convert.FromBase64String(envelope.Nonce), ciphertext, Convert.FromBase64String(envelope.Tag), plaintext, Aad(sessionName, sequence, previous));
            return Encoding.UTF8.GetString(plaintext);
        }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 text as 64 uppercase hex characters.
    /// </summary>
    internal static string ComputeHash(string plaintext) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(plaintext)));

    private static byte[] Aad(string sessionName, long sequence, string previous)
        => Encoding.UTF8.GetBytes($"caltario-model-export|{Path.GetFileName(sessionName)}|{sequence}|{previous}");

    public void Dispose() => CryptographicOperations.ZeroMemory(key);
    internal sealed record SealedRecord(int Version, long Sequence, string Previous, string Nonce, string Ciphertext, string Tag);
}
