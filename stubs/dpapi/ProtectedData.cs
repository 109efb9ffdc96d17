// Stand-in for System.Security.Cryptography.ProtectedData (the Windows Data Protection API, DPAPI) on systems
// that have none (Linux). Compiled into 001_Attendance only when the build is not on Windows; on Windows the real
// package System.Security.Cryptography.ProtectedData is used. Same calls, same contract: Protect seals the bytes
// for the current user (or the machine), Unprotect opens them, and wrong entropy, another key or tampered data
// throw CryptographicException. It seals with AES-256-GCM under a random key kept in a key file per scope:
// CurrentUser in the user's home (LocalApplicationData), LocalMachine in CommonApplicationData. The entropy and
// the scope are bound as associated data.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

internal static class ProtectedData
{
    private const byte Version = 1;
    private const int NonceSize = 12, TagSize = 16, Header = 2 + NonceSize + TagSize;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var blob = new byte[Header + userData.Length];
        blob[0] = Version;
        blob[1] = (byte)scope;
        RandomNumberGenerator.Fill(blob.AsSpan(2, NonceSize));
        using var gcm = new AesGcm(Key(scope, create: true), TagSize);
        gcm.Encrypt(blob.AsSpan(2, NonceSize), userData, blob.AsSpan(Header), blob.AsSpan(2 + NonceSize, TagSize), Aad(optionalEntropy, scope));
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < Header || encryptedData[0] != Version || encryptedData[1] != (byte)scope)
            throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - Header];
        using var gcm = new AesGcm(Key(scope, create: false), TagSize);
        gcm.Decrypt(encryptedData.AsSpan(2, NonceSize), encryptedData.AsSpan(Header), encryptedData.AsSpan(2 + NonceSize, TagSize), plain, Aad(optionalEntropy, scope));
        return plain;
    }

    private static byte[] Aad(byte[]? entropy, DataProtectionScope scope) => [(byte)scope, .. entropy ?? []];

    private static byte[] Key(DataProtectionScope scope, bool create)
    {
        var folder = Path.Combine(Environment.GetFolderPath(scope == DataProtectionScope.CurrentUser
            ? Environment.SpecialFolder.LocalApplicationData : Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.Create), "dpapi");
        var path = Path.Combine(folder, scope == DataProtectionScope.CurrentUser ? "user.key" : "machine.key");
        if (!File.Exists(path))
        {
            if (!create) throw new CryptographicException("Key not valid for use in specified state.");
            Directory.CreateDirectory(folder);
            var temp = path + "." + Guid.NewGuid().ToString("N");
            var mode = scope == DataProtectionScope.CurrentUser ? UnixFileMode.UserRead | UnixFileMode.UserWrite
                : UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead;
            using (var file = new FileStream(temp, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = mode }))
                file.Write(RandomNumberGenerator.GetBytes(32));
            // A key written meanwhile by another process wins; ours is dropped.
            try { File.Move(temp, path); } catch (IOException) when (File.Exists(path)) { File.Delete(temp); }
        }
        var key = File.ReadAllBytes(path);
        return key.Length == 32 ? key : throw new CryptographicException("Key not valid for use in specified state.");
    }
}
