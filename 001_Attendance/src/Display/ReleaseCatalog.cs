using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Patterns;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Messages = Resources.Messages;

namespace Display;

/// <summary>Logic "cập nhật chương trình": đọc manifest, kiểm chữ ký, so phiên bản.</summary>
public static class ReleaseCatalog
{
    /// <summary>Địa chỉ mặc định của thư mục phân phối bản cập nhật.</summary>
    public const string ReleasesUrl = "https://updates.example/releases";

    /// <summary>Manifest của luồng ổn định.</summary>
    public const string ManifestFileName = "phien-ban.json";

    /// <summary>Manifest riêng cho bản AI.</summary>
    public const string AiManifestFileName = "phien-ban-ai.json";

    /// <summary>Các địa chỉ gốc để tải file cập nhật; phần tử đầu là mặc định.</summary>
    public static readonly IReadOnlyList<string> ReleaseBaseUrls = new SingleItemCollection<string>(Messages.DefaultReleaseBaseUrl());

    /// <summary>Byte được ký của manifest: version, file, sha256 (chữ thường), size, kênh, notes; UTF-8.</summary>
    public static byte[] BuildManifestBytes(UpdateInfo info)
    {
        // The hash is lower-cased here, so upper- and lower-case hex produce the same signed
        // bytes. Size is formatted invariantly so the bytes do not depend on the machine's
        // culture.
        return Encoding.UTF8.GetBytes(string.Join(Messages.ManifestFieldSeparator(),
            info.Version, info.File, info.Sha256.ToLowerInvariant(),
            info.Size.ToString(CultureInfo.InvariantCulture), Messages.ManifestChannel(), info.Notes));
    }

    /// <summary>Địa chỉ file trên thư mục phân phối — escape tên file.</summary>
    public static string BuildDownloadUrl(UpdateInfo info, string? source = null)
    {
        // The file name is escaped as a single path segment, so characters such as '/' or '?' in
        // it cannot change the path or add a query.
        return (source ?? ReleaseBaseUrls[0]) + "/" + Uri.EscapeDataString(info.File);
    }

    /// <summary>Khoá công khai tin cậy (mã khoá → SubjectPublicKeyInfo base64) dùng để kiểm chữ ký manifest.</summary>
    public static readonly IReadOnlyDictionary<string, string> TrustedKeys = new Dictionary<string, string>
    {
        ["caltario-release-ed25519-d1"] = "MCowBQYDK2VwAyEATqKePFKDw+8oesmOvCK1HZKH9q25dH5L2v0ad3b4bCc=",
        ["caltario-tribal-rsa-d1"] = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA50vLFxECUE9WNZ41RlvIERSIG9d3NDGpq2mArlEO1LvEPxSmpZQf7O3X+Ey35/WhUoktzKPJa4CC8gh9Cf1mHfIpN6tx4fk4t9x7kfH+yvljIj8W3jyvTWsnx5nc0uMxNhuEXqVTzsWwndGJrAPTe6gRQYfXZzZ1MazpURUhQPZqEthVb8wu4CWe4f+decyGZjYzEOgekVREkMFJK7anXOv6ZvdarAL0ftB8J1FZvR8LzMUF/tSK+yZlP8mX7xp3Z3WCLK9NeAixfLe1a6XnKuOHXLaS2rH7asL+MyjgEW9gs6BFQEcvUjymljpNxmvNDYwB1uExAppjEx6hcsM/VQIDAQAB",
    };

    /// <summary>Đọc + xác thực manifest: version hợp lệ, tên file theo mẫu, SHA-256 và kích thước hợp lý, đủ chữ ký của mọi khoá tin cậy.</summary>
    public static (UpdateInfo? Info, string? Error) ParseManifest(string json, IReadOnlyDictionary<string, string>? trusted = null, bool allowLegacy = false)
    {
        // When no key set is passed, the built-in trusted keys are used.
        trusted ??= TrustedKeys;
        UpdateInfo? raw;
        try { raw = JsonSerializer.Deserialize<UpdateInfo>(json); }
        catch (JsonException) { return (null, "Manifest JSON không hợp lệ."); }
        // A version that does not match the release pattern, or a missing signature list, rejects
        // the manifest before any signature work is done.
        if (raw == null || ParseVersion(raw.Version) == null || raw.Signatures == null) return (null, "Manifest JSON không hợp lệ.");
        if (!Regex.IsMatch(raw.File, (allowLegacy ? Messages.LegacyReleaseFilePattern() : Messages.ReleaseFilePattern()) + Messages.ReleaseFileSuffixPattern())) return (null, "Tên file ngoài mẫu an toàn của bản cập nhật.");
        // The size must be between 1 byte and 1 GiB (1,073,741,824 bytes) inclusive.
        if (!Regex.IsMatch(raw.Sha256, "^[0-9a-fA-F]{64}$") || raw.Size is <= 0 or > 1L * 1024 * 1024 * 1024) return (null, "Manifest JSON không hợp lệ.");
        // The signature is checked over bytes rebuilt from the parsed fields, not over the raw
        // JSON, so JSON fields outside those six are not covered by it.
        var signatureError = VerifySignatures(BuildManifestBytes(raw), raw.Signatures, trusted);
        return signatureError != null ? (null, signatureError) : (raw, null);
    }

    /// <summary>Mỗi khoá tin cậy phải có chữ ký hợp lệ trên payload, theo loại khoá: Ed25519, RSA (PKCS#1 v1.5, SHA-256) hoặc ECDSA SHA-256.</summary>
    private static string? VerifySignatures(byte[] payload, IReadOnlyList<ReleaseSignature>? signatures, IReadOnlyDictionary<string, string> trusted)
    {
        foreach (var (keyId, publicKey) in trusted)
        {
            // If one key has several signatures, only the first is checked.
            var signature = signatures?.FirstOrDefault(s => s.Key == keyId);
            if (signature == null) return Messages.SignatureMissing();
            // The key's own algorithm decides how it verifies (the built-in keys are Ed25519 and RSA).
            var key = PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey));
            var verifier = SignerUtilities.GetSigner(key switch
            {
                Ed25519PublicKeyParameters => "Ed25519",
                RsaKeyParameters => "SHA256withRSA",
                _ => "SHA256withECDSA",
            });
            verifier.Init(false, key);
            verifier.BlockUpdate(payload, 0, payload.Length);
            byte[] signatureBytes;
            // Bad base64 in a signature is reported as an invalid signature rather than thrown.
            try { signatureBytes = Convert.FromBase64String(signature.Value); }
            catch (FormatException) { return Messages.SignatureInvalid(); }
            if (!verifier.VerifySignature(signatureBytes)) return Messages.SignatureInvalid();
        }
        return null;
    }

    /// <summary>Phiên bản ba đoạn thành một số để so sánh; null nếu sai mẫu.</summary>
    public static int? ParseVersion(string? version)
    {
        var match = Regex.Match(version ?? "", Messages.ReleaseVersionPattern());
        if (!match.Success) return null;
        // Example: "1.2.3" becomes 10203. The order matches version order only while minor and
        // patch stay below 100.
        return int.Parse(match.Groups[1].Value) * 10000 + int.Parse(match.Groups[2].Value) * 100 + int.Parse(match.Groups[3].Value);
    }

    /// <summary>Bản trong manifest mới hơn bản đang dùng.</summary>
    public static bool IsNewerThan(UpdateInfo info, string currentVersion)
    {
        // If either version cannot be parsed, the result is false, so no update is offered.
        return ParseVersion(info.Version) is int available && ParseVersion(currentVersion) is int current && available > current;
    }
}
