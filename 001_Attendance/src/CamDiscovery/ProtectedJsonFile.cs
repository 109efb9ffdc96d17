/*
 * Saves an object as JSON inside a versioned envelope whose payload is DPAPI-protected for the
 * current user with the given entropy. When ProfileStore.SealKey is set at save time, the JSON
 * bytes first pass through CryptoHelper.Seal and the envelope is flagged Sealed, so Load then
 * needs the key to open it. Plaintext buffers are zeroed after use.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Core;

namespace CamDiscovery;

/// <summary>
/// Stores a JSON object as a CurrentUser DPAPI blob.
/// </summary>
public sealed class ProtectedJsonFile<T> where T : class
{
    private readonly byte[] _entropy;
    private readonly string _what;
    private readonly string _path;
    public ProtectedJsonFile(string path, string entropy, string what)
    {
        _what = what;
        // Entropy must match between Save and Load, or Unprotect fails.
        _entropy = Encoding.UTF8.GetBytes(entropy);
        _path = path;
    }
    public string FilePath => _path;

    public T? Load()
    {
        // A missing file loads as null; a bad envelope or a version other than 1 throws
        // InvalidDataException.
        if (!File.Exists(FilePath)) return null;
        var envelope = JsonSerializer.Deserialize<StoredEnvelope>(File.ReadAllText(FilePath))
            ?? throw new InvalidDataException($"Invalid protected envelope for {_what}.");
        if (envelope.Version != 1) throw new InvalidDataException($"Unsupported protected {_what} format.");
        // DPAPI failures propagate from here as CryptographicException.
        var payload = ProtectedData.Unprotect(Convert.FromBase64String(envelope.ProtectedPayload), _entropy, DataProtectionScope.CurrentUser);
        if (envelope.Sealed)
        {
            // A sealed file with no key, or one the key cannot open, throws SealKeyException.
            var key = ProfileStore.SealKey ?? throw new SealKeyException();
            var sealedPayload = payload;
            try { payload = CryptoHelper.Open(key, sealedPayload); }
            catch (CryptographicException) { throw new SealKeyException(); }
            finally { CryptographicOperations.ZeroMemory(sealedPayload); }
        }
        try { return JsonSerializer.Deserialize<T>(payload); }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    public void Save(T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var plainText = JsonSerializer.SerializeToUtf8Bytes(value);
        // Read once, so the Sealed flag matches whether sealing was done.
        var key = ProfileStore.SealKey;
        try
        {
            if (key is not null)
            {
                var sealed2 = CryptoHelper.Seal(key, plainText);
                CryptographicOperations.ZeroMemory(plainText);
                plainText = sealed2;
            }
            var protectedBytes = ProtectedData.Protect(plainText, _entropy, DataProtectionScope.CurrentUser);
            var temp = FilePath + ".tmp-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, JsonSerializer.Serialize(new StoredEnvelope(1, Convert.ToBase64String(protectedBytes), key is not null)));
                // File.Replace swaps over an existing file; otherwise a plain move creates it.
                if (File.Exists(FilePath)) File.Replace(temp, FilePath, null);
                else File.Move(temp, FilePath);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        finally { CryptographicOperations.ZeroMemory(plainText); }
    }

    /// <summary>
    /// Sealed defaults to false, so an envelope without the field loads as unsealed.
    /// </summary>
    private sealed record StoredEnvelope(int Version, string ProtectedPayload, bool Sealed = false);
}
