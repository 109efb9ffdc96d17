/*
 * Serializes a value to JSON, seals it with AES-GCM under a key derived from a password by
 * PBKDF2-SHA256, and stores the result in a JSON envelope; decryption reverses each step and
 * checks it. The format string is stored in the envelope and also bound as associated data, so a
 * blob only decrypts under the format it was written with. Both paths wipe the plaintext and key
 * buffers in finally blocks.
 */
namespace Devices;

// AES-GCM + PBKDF2-SHA256, Blob mit Format/Version/Iterations/Salt/Nonce/Tag/Data.
public static class EncryptedJson
{
    public const int MinPasswordLength = 8;
    /// <summary>
    /// Every new envelope gets this count, but decryption uses the count stored in the envelope, so
    /// blobs with any count from 100,000 to 5,000,000 still open.
    /// </summary>
    private const int Pbkdf2Iterations = 310_000;

    public static byte[] EncryptToJson<T>(T value, string password, string format)
    {
        if (password.Length < MinPasswordLength)
        {
            throw new ArgumentException(Resources.Messages.alt() + MinPasswordLength + Resources.Messages.dj());
        }

        var plain = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value);
        // Each call draws a fresh 16-byte salt and 12-byte nonce, so encrypting the same value
        // twice gives different blobs.
        var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        var nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(12);
        // The 32-byte output is used as an AES-256 key.
        var key = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes(password), salt, Pbkdf2Iterations, System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        try
        {
            using var aes = new System.Security.Cryptography.AesGcm(key, 16);
            aes.Encrypt(nonce, plain, cipher, tag, System.Text.Encoding.UTF8.GetBytes(format));
            return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new EncryptedEnvelope(format, 1, Pbkdf2Iterations, System.Convert.ToBase64String(salt), System.Convert.ToBase64String(nonce), System.Convert.ToBase64String(tag), System.Convert.ToBase64String(cipher)), new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Every failure becomes an InvalidDataException built from source and description. The
    /// failures are an unreadable envelope, a wrong format or version, an iteration count outside
    /// 100,000 to 5,000,000, bad Base64, failed authentication, and plaintext that does not map to
    /// T or yields null.
    /// </summary>
    public static T DecryptFromJson<T>(byte[] data, string password, string format, string source, string description) where T : class
    {
        EncryptedEnvelope envelope;
        try
        {
            envelope = System.Text.Json.JsonSerializer.Deserialize<EncryptedEnvelope>(data) ?? throw new InvalidDataException();
        }
        catch (System.Text.Json.JsonException)
        {
            throw new InvalidDataException(source + Resources.Messages.alU() + description + Resources.Messages.alu());
        }

        // The iteration bounds stop a stored count from forcing a very cheap or very costly key
        // derivation.
        if (envelope.Format != format || envelope.Version != 1 || envelope.Iterations < 100_000 || envelope.Iterations > 5_000_000)
        {
            throw new InvalidDataException(source + Resources.Messages.alU() + description + Resources.Messages.alV());
        }

        byte[] salt;
        byte[] nonce;
        byte[] tag;
        byte[] cipher;
        try
        {
            salt = System.Convert.FromBase64String(envelope.Salt);
            nonce = System.Convert.FromBase64String(envelope.Nonce);
            tag = System.Convert.FromBase64String(envelope.Tag);
            cipher = System.Convert.FromBase64String(envelope.Data);
        }
        catch (FormatException)
        {
            throw new InvalidDataException(source + Resources.Messages.alv() + description + Resources.Messages.alW());
        }

        var key = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes(password), salt, envelope.Iterations, System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
        var plain = new byte[cipher.Length];
        try
        {
            using var aes = new System.Security.Cryptography.AesGcm(key, 16);
            try
            {
                // A wrong password and a changed cipher, tag, nonce or format string all fail here
                // in the same way, as a CryptographicException.
                aes.Decrypt(nonce, cipher, tag, plain, System.Text.Encoding.UTF8.GetBytes(format));
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                throw new InvalidDataException(source + Resources.Messages.alw());
            }

            return System.Text.Json.JsonSerializer.Deserialize<T>(plain) ?? throw new InvalidDataException(source + Resources.Messages.alX() + description + Resources.Messages.uV());
        }
        catch (System.Text.Json.JsonException)
        {
            throw new InvalidDataException(source + Resources.Messages.alX() + description + Resources.Messages.uV());
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
        }
    }

    private sealed record EncryptedEnvelope(string Format, int Version, int Iterations, string Salt, string Nonce, string Tag, string Data);
}
