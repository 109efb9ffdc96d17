/*
 * Turns authentication challenges plus credentials into a delegate that takes a request method and
 * URI and returns an Authorization header value. If a challenge matches the first resource prefix,
 * its parameters are parsed once and captured, and each call hashes credentials, method and URI
 * with MD5. When its qop list holds the expected token, a nonce count and client nonce are added.
 * Otherwise a challenge matching a second prefix yields one fixed base64 credential header. Null
 * means an empty username or no usable challenge.
 */
using System.Text.RegularExpressions;

namespace Devices;

/// <summary>
/// RTSP/ONVIF authentication header generation. Builds an Authorization
/// header provider from the WWW-Authenticate challenges, using digest when
/// offered and basic otherwise.
///
/// MD5 is the protocol spec — not used for any security claim of ours.
/// </summary>
public static class DigestHeaderFactory
{
    public static Func<string, string, string>? CreateHeaderProvider(
        IEnumerable<string> wwwAuthCandidates,
        string username,
        string password)
    {
        // Materialized once so the input is enumerated a single time for the emptiness test and
        // both searches.
        string[] challenges = wwwAuthCandidates.ToArray();
        if (username.Length == 0 || challenges.Length == 0)
            return null;

        string? digest = challenges.FirstOrDefault(
            c => c.StartsWith(Resources.Messages.aVK(), StringComparison.OrdinalIgnoreCase));
        if (digest != null)
        {
            // Returns the regex's first capture group; when a parameter is absent the match fails
            // and the value is an empty string, never null.
            string HeaderFor(string key) => System.Text.RegularExpressions.Regex
                .Match(digest, key + Resources.Messages.aVL(), System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                .Groups[1].Value;

            string realm = HeaderFor(Resources.Messages.aJx());
            string nonce = HeaderFor(Resources.Messages.aJY());
            string opaque = HeaderFor(Resources.Messages.aJy());
            // Entries are trimmed so a token still matches when the list has spaces after commas.
            string[] knownQop = HeaderFor(Resources.Messages.aJZ()).Split(',')
                .Select(q => q.Trim())
                .ToArray();
            bool hasAuth = knownQop.Contains(Resources.Messages.aJz());

            // Nonce count kept per provider and incremented for every request.
            int nonceCount = 0;

            return (method, uri) =>
            {
                string ha1 = Hex(username + Resources.Messages.fK() + realm + Resources.Messages.fK() + password);
                string ha2 = Hex(method + Resources.Messages.fK() + uri);
                string opaquePart = opaque.Length > 0
                    ? Resources.Messages.aVl() + opaque + Resources.Messages.HB()
                    : Resources.Messages.aW();

                if (hasAuth)
                {
                    // Atomic increment on the captured counter gives each call of this one
                    // provider its own count: the first request gets 1, the next 2.
                    string nc = System.Threading.Interlocked.Increment(ref nonceCount).ToString(Resources.Messages.aVo(), System.Globalization.CultureInfo.InvariantCulture);
                    // Eight random bytes give a fresh 16-character lowercase hex client nonce per
                    // request.
                    string cnonce = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
                    return Resources.Messages.aVM() + username + Resources.Messages.aVm() + realm + Resources.Messages.aVN() + nonce
                            + Resources.Messages.aVn() + uri + Resources.Messages.aVP() + nc + Resources.Messages.aVp() + cnonce
                            + Resources.Messages.aVO()
                            + Hex(ha1 + Resources.Messages.fK() + nonce + Resources.Messages.fK() + nc + Resources.Messages.fK() + cnonce + Resources.Messages.aVQ() + ha2)
                            + Resources.Messages.HB() + opaquePart;
                }

                // Without the qop token the response hash covers only ha1, nonce and ha2, and no
                // count or client nonce is sent.
                return Resources.Messages.aVM() + username + Resources.Messages.aVm() + realm + Resources.Messages.aVN() + nonce
                        + Resources.Messages.aVn() + uri + Resources.Messages.aVO()
                        + Hex(ha1 + Resources.Messages.fK() + nonce + Resources.Messages.fK() + ha2)
                        + Resources.Messages.HB() + opaquePart;
            };
        }

        // Reached only when no challenge matched the first prefix.
        if (!challenges.Any(c => c.StartsWith(Resources.Messages.aVk(), StringComparison.OrdinalIgnoreCase)))
            return null;

        // Built once, so the returned delegate ignores method and URI and gives back the same
        // string every call.
        string header = Resources.Messages.ajA() + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(username + Resources.Messages.fK() + password));
        return (_, _) => header;
    }

    private static string Hex(string s)
        => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
}
