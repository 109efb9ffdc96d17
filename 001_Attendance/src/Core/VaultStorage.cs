using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Core;

/// <summary>Persists the locking state in accounts.adminlock: JSON protected for the current user, wrapped in a versioned envelope and written to a temporary file that is then moved into place.</summary>
public sealed class VaultStorage {
    /// <summary>
    /// Unprotect needs the same entropy as Protect, so changing this string makes existing files
    /// unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("IxriDor account locking file");
    private readonly string Root;

    public VaultStorage(string root) => Root = root;

    private string FilePath => Path.Combine(Path.GetFullPath(Root), "accounts.adminlock");

    /// <summary>Empty state when the file does not exist, throwing on a version mismatch or a payload that will not unprotect for this user.</summary>
    public VaultConfig Load() {
        if (!File.Exists(FilePath)) {
            return VaultConfig.Empty;
        }
        // A literal JSON null throws here, and malformed JSON throws JsonException.
        VaultEnvelope Envelope = JsonSerializer.Deserialize<VaultEnvelope>(File.ReadAllText(FilePath)) ?? throw new InvalidDataException("The accounts file is empty.");
        if (Envelope.Version != 1) {
            throw new InvalidDataException("accounts.adminlock has an unsupported version; this build speaks 1.");
        }
        // Under another Windows user this throws CryptographicException.
        byte[] Payload = ProtectedData.Unprotect(Convert.FromBase64String(Envelope.ProtectedPayload), Entropy, DataProtectionScope.CurrentUser);
        try {
            return JsonSerializer.Deserialize<VaultConfig>(Payload) ?? throw new InvalidDataException("The accounts file is empty.");
        } finally {
            CryptographicOperations.ZeroMemory(Payload);
        }
    }

    /// <summary>Writes to a temporary file, then moves it over the existing one.</summary>
    public void Save(VaultConfig state) {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        byte[] Payload = JsonSerializer.SerializeToUtf8Bytes(state);
        byte[] Protected;
        try {
            Protected = ProtectedData.Protect(Payload, Entropy, DataProtectionScope.CurrentUser);
        } finally {
            CryptographicOperations.ZeroMemory(Payload);
        }
        // Every save uses the same temporary name.
        string Temp = FilePath + ".tmp";
        File.WriteAllText(Temp, JsonSerializer.Serialize(new VaultEnvelope(1, Convert.ToBase64String(Protected))));
        // A write that fails before the move leaves the previous file untouched.
        File.Move(Temp, FilePath, true);
    }

    /// <summary>
    /// Version stays outside the protected payload so it can be checked before unprotecting.
    /// </summary>
    private sealed record VaultEnvelope(int Version, string ProtectedPayload);
}
