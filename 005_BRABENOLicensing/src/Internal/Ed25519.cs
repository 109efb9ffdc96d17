using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace BRABENO.Licensing.Internal;

/// <summary>Xác minh chữ ký Ed25519</summary>
internal static class Ed25519
{
    /// <summary>Kiểm tra chữ ký Ed25519 theo RFC 8032, không phụ thuộc OpenSSL của hệ điều hành</summary>
    public static bool Verify(byte[] publicKey, byte[] signature, byte[] message)
    {
        // Wrong sizes return false before BouncyCastle runs, so a 31-byte key never reaches the
        // parser.
        if (publicKey.Length != 32 || signature.Length != 64)
        {
            return false;
        }

        try
        {
            // The key bytes are read from offset 0; a malformed point can throw here and is caught
            // below.
            var key = new Ed25519PublicKeyParameters(publicKey, 0);
            var verifier = new Ed25519Signer();
            verifier.Init(false, key);
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
        // khoá hoặc chữ ký xấu không được phép làm ứng dụng sụp
        catch (Exception)
        {
            return false;
        }
    }
}
