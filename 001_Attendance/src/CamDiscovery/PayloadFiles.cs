/*
 * Stores text as the 4-byte CMP1 marker followed by a DPAPI CurrentUser blob, made with fixed
 * entropy, of the gzip-compressed UTF-8 text. Unmarked files read back as plain legacy text.
 * WritePayloadFile replaces files through a uniquely named temporary sibling. UpgradeLegacyFiles
 * runs each name in ManagedFileNames, and its backup copy, through that writer.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace CamDiscovery;

/// <summary>
/// Protects private CaltaRio files with the current Windows user's DPAPI secret.
/// </summary>
public static class PayloadFiles
{
    private static readonly byte[] Magic = "CMP1"u8.ToArray();
    private static readonly byte[] ProtectionEntropy = "CamMesh.PrivateFile"u8.ToArray();
    /// <summary>
    /// Names compare ordinally and case-insensitively.
    /// </summary>
    public static readonly IReadOnlySet<string> ManagedFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ApplicationBranding.ConfigFileName,
        ApplicationBranding.UsersFileName,
        ApplicationBranding.UsersAuditFileName,
        ApplicationBranding.UsersSessionsFileName,
        ApplicationBranding.UsersSecretFileName,
        ApplicationBranding.LicenseFileName,
        ApplicationBranding.LicenseTelemetryFileName,
        ApplicationBranding.ClientIdFileName,
        ApplicationBranding.PortalConfigFileName,
        ApplicationBranding.PortalLockoutFileName,
        ApplicationBranding.SyslogConfigFileName,
    };

    /// <summary>
    /// Needs more than the 4 marker bytes, so a file holding only CMP1 reads as plain text.
    /// </summary>
    public static bool HasMagicHeader(ReadOnlySpan<byte> bytes)
        => bytes.Length > Magic.Length && bytes[..Magic.Length].SequenceEqual(Magic);

    public static byte[] EncodePayload(string plaintext)
    {
        using var compressed = new MemoryStream();
        using (var gzip = new GZipStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
        {
            gzip.Write(Encoding.UTF8.GetBytes(plaintext));
        }

        var protectedPayload = ProtectedData.Protect(compressed.ToArray(), ProtectionEntropy, DataProtectionScope.CurrentUser);
        return Magic
            .Concat(protectedPayload)
            .ToArray();
    }

    public static string? DecodePayload(byte[] bytes)
    {
        if (!HasMagicHeader(bytes))
        {
            // Unmarked bytes are legacy plain text, returned with any leading BOM removed.
            return Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        }

        try
        {
            var protectedPayload = bytes[Magic.Length..];
            var compressed = ProtectedData.Unprotect(protectedPayload, ProtectionEntropy, DataProtectionScope.CurrentUser);
            using var gzip = new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress);
            using var reader = new StreamReader(gzip, Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null both for a missing file and for one that cannot be decoded.
    /// </summary>
    public static string? ReadPayloadFile(string path)
        => File.Exists(path) ? DecodePayload(File.ReadAllBytes(path)) : null;

    public static void WritePayloadFile(string path, string plaintext)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temp file sits beside the target, so the move stays within one directory.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, EncodePayload(plaintext));
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // Removes the temp file if the write or the move failed.
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    public static int UpgradeLegacyFiles(string dataDirectory)
    {
        var protectedCount = 0;
        foreach (var name in ManagedFileNames)
        {
            var paths = new[]
            {
                Path.Combine(dataDirectory, name),
                Path.Combine(dataDirectory, name + ApplicationBranding.BackupExtension),
            };
            foreach (var path in paths)
            {
                // Errors on one file are swallowed, so the remaining files are still tried.
                try
                {
                    if (!File.Exists(path)) continue;
                    // Reads one byte more than the marker, as HasMagicHeader requires.
                    var header = new byte[Magic.Length + 1];
                    using (var probe = File.OpenRead(path))
                    {
                        // A short read counts as unprotected, so a file under 5 bytes, even an
                        // empty one, is rewritten in protected form.
                        if (probe.Read(header) == header.Length && HasMagicHeader(header))
                            continue;
                    }
                    var raw = File.ReadAllBytes(path);
                    var text = Encoding.UTF8.GetString(raw).TrimStart('\uFEFF');
                    WritePayloadFile(path, text);
                    // The count includes only files rewritten without an error.
                    protectedCount++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
                {
                }
            }
        }
        return protectedCount;
    }
}
