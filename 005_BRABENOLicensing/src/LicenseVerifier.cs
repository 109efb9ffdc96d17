/*
 * Verifies signed license tokens, status bundles and revocation-list bundles, each made of a
 * signed document and an issuer certificate joined by a tilde. Every path runs the same chain:
 * SplitBundle normalizes and splits the text, VerifyCert checks the certificate against a
 * caller-supplied root key, VerifySigned checks the document's Ed25519 signature with the
 * certificate's key, a field checker validates the JSON schema, and CertAllows checks the
 * certificate's product list and validity window. Failures inside the chain throw the private Fail
 * exception with an outcome code. The public entry points catch it and return that code, and they
 * map any other exception to "malformed" so nothing escapes to callers.
 */
using System.Text;
using System.Text.Json;
using BRABENO.Licensing.Internal;

namespace BRABENO.Licensing;

public static class LicenseVerifier
{
    /// <summary>
    /// Envelope tags. ParseEnvelope requires the first dot-separated part to equal one of these
    /// exactly, so a document signed under one tag cannot be passed off as another kind.
    /// </summary>
    public const string TagCert = "BRABENO1C";
    public const string TagLicense = "BRABENO1L";
    public const string TagStatus = "BRABENO1S";
    public const string TagRevocations = "BRABENO1R";
    public const string TagRequest = "BRABENO1Q";

    /// <summary>
    /// Upper bounds in Unicode code points, counted by SplitBundle after whitespace is stripped or
    /// the armor is normalized, so the raw input may be longer.
    /// </summary>
    public const int MaxTokenLength = 8192;
    public const int MaxStatusLength = 16384;
    public const int MaxRevocationsLength = 4_194_304;

    /// <summary>
    /// The only values accepted in a certificate's "use" array; VerifyCert then requires the
    /// operation's own use to be among them.
    /// </summary>
    private static readonly string[] CertUses = { "lic", "sta", "rev" };

    // ----- Public API (SPEC.md, "Protocol") -----

    /// <summary>
    /// Verifies an armored license token: exact armor rules, envelope syntax, issuer
    /// certificate trust, Ed25519 signature, certificate use/product/validity at issue
    /// time, product match, schema, expiry/update coverage, revocation, and fingerprint
    /// binding. Whitespace (ASCII space, TAB, CR, LF) anywhere in
    /// <paramref name="token"/> is ignored; the visible armor and base64url alphabets
    /// themselves are fixed by the protocol. <paramref name="roots"/> maps
    /// qualified root author IDs to standard un-padded base64url Ed25519 public keys;
    /// entries that do not decode to exactly 32 key bytes never participate. If
    /// <paramref name="buildTime"/> is set, it must not be later than the license's
    /// update coverage. <paramref name="revokedLids"/> and
    /// <paramref name="revokedKids"/> carry the verifier's current local revocation
    /// state. Returns the outcome code with the authentic or usable decoded structures.
    /// </summary>
    public static VerifyResult VerifyLicense(
        string token,
        string product,
        IReadOnlyDictionary<string, string> roots,
        long now,
        IEnumerable<string>? revokedKids = null,
        IEnumerable<string>? revokedLids = null,
        long? buildTime = null,
        IReadOnlyDictionary<string, string>? fingerprint = null,
        string? installId = null)
        => VerifyLicenseDetailed(
            token, product, roots, now, revokedKids, revokedLids, buildTime,
            fingerprint, installId, out _);

    /// <summary>
    /// <see cref="VerifyLicense"/> that additionally reports the SPEC result branch to
    /// applications through the <c>authentic</c> out-parameter: non-null whenever the
    /// outcome is <c>ok</c> or a license error that precedes the binding check
    /// (expired/updateNotCovered/machineMismatch), carrying the complete authentic
    /// license. <c>authentic</c> is always assigned (null for pre-authenticity and
    /// rejected cases).
    /// </summary>
    public static VerifyResult VerifyLicenseDetailed(
        string token,
        string product,
        IReadOnlyDictionary<string, string> roots,
        long now,
        IEnumerable<string>? revokedKids,
        IEnumerable<string>? revokedLids,
        long? buildTime,
        IReadOnlyDictionary<string, string>? fingerprint,
        string? installId,
        out License? authentic)
    {
        // Core only returns "ok" with a non-null license, so the null-forgiving dereference below
        // is sound. When Core fails, authentic stays null.
        string code = Core(token, product, roots, revokedKids, out License? lic);
        authentic = lic;
        if (code != "ok")
        {
            // A pre-authenticity failure returns neither the usable nor the authentic license.
            return new VerifyResult(code, null, null);
        }

        License v = lic!;
        try
        {
            // Ordinal comparison, so license ids must match byte for byte; a null list is treated
            // as empty. A revoked id wins over all time and binding checks.
            var rev = new HashSet<string>(revokedLids ?? Array.Empty<string>(), StringComparer.Ordinal);
            if (rev.Contains(v.Lid))
            {
                return Err("license_revoked", v);
            }
            if (now < v.NotBefore)
            {
                return Err("not_yet_valid", v);
            }
            // Expiry is exclusive: with exp=1000, now=999 passes and now=1000 is expired. A null
            // expiry never expires.
            if (v.ExpiresAt is long exp && now >= exp)
            {
                return Err("expired", v);
            }
            // Skipped when either the build time or the license's update coverage is absent. For
            // example buildTime=500 with upd=400 fails, and 400 with 400 passes.
            if (buildTime is long bt && v.UpdatesUntil is long upd && bt > upd)
            {
                return Err("update_not_covered", v);
            }
            if (!FingerprintMatches(v, fingerprint, installId))
            {
                return Err("machine_mismatch", v);
            }

            // Only here is the license returned in both slots; the Err results above keep it only
            // as the authentic license and leave authentic assigned.
            return new VerifyResult("ok", v, v);
        }
        catch (Exception)
        {
            // Unreachable by construction (strict schema/type gates); kept so the
            // verifier can never throw past this boundary.
            authentic = null;
            return new VerifyResult("malformed", null, null);
        }
    }

    /// <summary>
    /// Verifies an <c>BRABENO1S</c> status bundle, checks its product, license id and, if
    /// one is given, its nonce, and returns its Ed25519-authentic fields.
    /// </summary>
    public static StatusResult VerifyStatus(
        string bundle,
        string product,
        string lid,
        IReadOnlyDictionary<string, string> roots,
        IEnumerable<string>? revokedKids = null,
        string? nonce = null)
    {
        try
        {
            (string statusText, string certText) = SplitBundle(bundle, false, MaxStatusLength);
            // The certificate is checked first, so a bad or untrusted certificate is reported
            // before anything about the status document.
            Cert cert = VerifyCert(certText, roots, "sta", revokedKids);
            JsonElement st = VerifySigned(statusText, TagStatus, "sta", cert);
            LicenseStatus s = CheckStatusFields(st);
            // The certificate window is checked against the status document's own signed "now"
            // field, not against the verifier's clock.
            CertAllows(cert, s.Product, s.Now);
            // The certificate product gate runs before this comparison, so a certificate that does
            // not cover the signed product reports cert_product_denied even when the caller asked
            // for a different product.
            if (s.Product != product)
            {
                throw new Fail("wrong_product");
            }
            if (s.Lid != lid)
            {
                throw new Fail("wrong_license");
            }
            // The nonce is compared only when the caller supplies one; otherwise any nonce that
            // passes the field checks is accepted.
            if (nonce is not null && s.Nonce != nonce)
            {
                throw new Fail("nonce_mismatch");
            }
            return new StatusResult("ok", s);
        }
        catch (Fail f)
        {
            return new StatusResult(f.Code, null);
        }
        catch (Exception)
        {
            return new StatusResult("malformed", null);
        }
    }

    /// <summary>
    /// Verifies an <c>BRABENO1R</c> signed revocation-list bundle (SPEC.md, "Fixed UTF-8
    /// input structures") and returns its Ed25519-authentic fields; persistence,
    /// sequence checks and local revocation tables stay with the caller. Applies the
    /// use="rev" certificate gate like the other operations.
    /// </summary>
    public static RevocationResult VerifyRevocations(
        string bundle,
        string product,
        IReadOnlyDictionary<string, string> roots,
        IEnumerable<string>? revokedKids = null)
    {
        try
        {
            (string listText, string certText) = SplitBundle(bundle, false, MaxRevocationsLength);
            // This uses the "rev" certificate use. Unlike status, no license id or nonce applies
            // here; sequence ordering against earlier lists is left to the caller.
            Cert cert = VerifyCert(certText, roots, "rev", revokedKids);
            JsonElement r = VerifySigned(listText, TagRevocations, "rev", cert);
            RevocationList rl = CheckRevFields(r);
            // As with status, the certificate must cover the list's own product and its signed
            // "now".
            CertAllows(cert, rl.Product, rl.Now);
            if (rl.Product != product)
            {
                throw new Fail("wrong_product");
            }
            return new RevocationResult("ok", rl);
        }
        catch (Fail f)
        {
            return new RevocationResult(f.Code, null);
        }
        catch (Exception)
        {
            return new RevocationResult("malformed", null);
        }
    }

    // ----- Core pipeline -----

    /// <summary>
    /// Runs the full license pipeline and returns the outcome code; on any non-"ok"
    /// code <paramref name="license"/> is null.
    /// </summary>
    internal static string Core(
        string token,
        string product,
        IReadOnlyDictionary<string, string> roots,
        IEnumerable<string>? revokedKids,
        out License? license)
    {
        // Assigned up front so every return path, including exceptions, leaves the out-parameter
        // null unless the pipeline reaches "ok".
        license = null;
        try
        {
            // Armor & envelope.
            (string payloadText, string certText) = SplitBundle(token, true, MaxTokenLength);
            // The order sets which code wins when several things are wrong: envelope syntax, then
            // certificate trust and use, then the license signature, then schema, then certificate
            // product and time, then the product match.
            Cert cert = VerifyCert(certText, roots, "lic", revokedKids);
            JsonElement pl = VerifySigned(payloadText, TagLicense, "lic", cert);
            CheckLicenseFields(pl);
            var lic = new License(pl);

            // Certificate validity bound to the license's issued_at.
            CertAllows(cert, lic.Product, lic.IssuedAt);

            // Exact; no wildcard matching.
            if (lic.Product != product)
            {
                throw new Fail("wrong_product");
            }

            license = lic;
            return "ok";
        }
        catch (Fail f)
        {
            return f.Code;
        }
        catch (Exception)
        {
            return "malformed";
        }
    }

    internal static bool FingerprintMatches(
        License lic,
        IReadOnlyDictionary<string, string>? fingerprint,
        string? installId)
    {
        // Mode "none" always matches; "inst" needs a non-null install id equal to the bound one;
        // every other mode goes to the hardware threshold check.
        return lic.BindMode switch
        {
            "none" => true,
            "inst" => installId is not null && installId == lic.BindInstallId,
            _ => Hw(lic, fingerprint),
        };

        static bool Hw(License lic, IReadOnlyDictionary<string, string>? fp)
        {
            // A missing or empty caller fingerprint fails even before counting, so a
            // hardware-bound license cannot match without one.
            if (fp is null || fp.Count == 0)
            {
                return false;
            }
            int matched = 0;
            foreach ((string k, string v) in lic.BindFingerprint)
            {
                // Values are compared with ordinary string equality, and caller keys not named in
                // the license are ignored. Example: the license binds three keys with k=2, and the
                // caller matches two of them while a third differs, so 2 >= 2 passes.
                if (fp.TryGetValue(k, out string? have) && have == v)
                {
                    matched++;
                }
            }
            // Absent keys count as mismatch; at least k of the license keys must match.
            return matched >= lic.BindThreshold!.Value;
        }
    }

    // ----- Envelopes & trust -----

    private static (string FirstText, string CertText) SplitBundle(string text, bool armor, int limit)
    {
        if (text is null)
        {
            throw new Fail("malformed");
        }
        // Armored tokens use the exact visible alphabet; status and revocation bundles
        // use fixed UTF-8 structures containing SPEC.md's visible ASCII separator
        // whitespace (space, TAB, LF, CR). Other Unicode whitespace and invisible
        // characters are never stripped.
        string? normalized = armor ? Armor.TryNormalize(text) : Internal.Syntax.StripWhitespace(text);
        // The limit is applied to the normalized text. A null from normalization, meaning rejected
        // armor or input, is reported as malformed too.
        if (normalized is null || Internal.Syntax.CodePoints(normalized) > limit)
        {
            throw new Fail("malformed");
        }
        string[] t1 = normalized.Split('~');
        // Exactly one tilde is allowed: "a~b" splits into the document and the certificate, while
        // "a~b~c" or text with no tilde is malformed.
        if (t1.Length != 2)
        {
            throw new Fail("malformed");
        }
        return (t1[0], t1[1]);
    }

    private sealed record Envelope(
        byte[] Payload,
        byte[] Signature,
        byte[] SigningInput);

    private static Envelope ParseEnvelope(string text, string tag)
    {
        // Each part must decode to a non-empty payload and exactly 64 signature bytes.
        string[] p = text.Split('.');
        // Exactly three parts with the exact tag, for example TAG.payload.sig; an extra dot
        // anywhere gives more parts and fails.
        if (p.Length != 3 || p[0] != tag)
        {
            throw new Fail("malformed");
        }
        if (!Base64Url.TryDecode(p[1], out byte[] payload) ||
            !Base64Url.TryDecode(p[2], out byte[] sig))
        {
            throw new Fail("malformed");
        }
        // Ed25519 signatures are 64 bytes, so any other length is rejected before verification is
        // attempted.
        if (payload.Length == 0 || sig.Length != 64)
        {
            throw new Fail("malformed");
        }
        // The signed bytes are the ASCII tag, a dot and the still-encoded payload text, not the
        // decoded payload. Re-encoding the same JSON differently therefore invalidates the
        // signature.
        return new Envelope(payload, sig, Encoding.ASCII.GetBytes(tag + "." + p[1]));
    }

    private static JsonElement JsonObject(byte[] payload)
    {
        try
        {
            // Only FormatException is translated here; any other exception falls through to the
            // caller's catch-all, which also yields "malformed".
            return PyJson.ParseObject(payload);
        }
        catch (FormatException)
        {
            throw new Fail("malformed");
        }
    }

    private static Cert VerifyCert(
        string text, IReadOnlyDictionary<string, string> roots, string use, IEnumerable<string>? revokedKids)
    {
        Envelope env = ParseEnvelope(text, TagCert);
        JsonElement c = JsonObject(env.Payload);
        // The type and version are checked before the signature, so a certificate with a wrong
        // type or version fails as malformed or unsupported_version even if it is unsigned.
        if (PyJson.GetStr(c, "typ") != "cert")
        {
            throw new Fail("malformed");
        }
        if (!PyJson.IsVersionOne(c))
        {
            throw new Fail("unsupported_version");
        }
        Cert cert = CheckCertFields(c);

        // Root lookup uses the certificate's own "rid", so the root named inside the certificate
        // chooses which trusted key is tried. Unknown ids and null entries are untrusted.
        if (!roots.TryGetValue(cert.Rid, out string? raw) || raw is null)
        {
            throw new Fail("untrusted_root");
        }
        if (!Base64Url.TryDecode(raw, out byte[] rootKey))
        {
            throw new Fail("untrusted_root");
        }
        // A root entry that decodes to a length other than 32 bytes reports bad_cert_signature
        // rather than untrusted_root.
        if (rootKey.Length != 32 || !Ed25519.Verify(rootKey, env.Signature, env.SigningInput))
        {
            throw new Fail("bad_cert_signature");
        }
        if (!cert.Uses.Contains(use))
        {
            throw new Fail("cert_use_denied");
        }
        // The issuer revocation check runs only after authenticity and use are established, so a
        // forged certificate naming a revoked kid still reports a signature failure.
        if (revokedKids is not null && new HashSet<string>(revokedKids, StringComparer.Ordinal).Contains(cert.Kid))
        {
            throw new Fail("issuer_revoked");
        }
        return cert;
    }

    private static Cert CheckCertFields(JsonElement c)
    {
        string kid = PyJson.GetStr(c, "kid");
        string rid = PyJson.GetStr(c, "rid");
        if (!Internal.Syntax.IsId(kid) || !Internal.Syntax.IsId(rid))
        {
            throw new Fail("malformed");
        }
        // At least one product is required. "*" is accepted as a wildcard entry that CertAllows
        // treats as covering every product; duplicates are not rejected.
        List<string> prods = StringArray(c, "prods", 1, int.MaxValue,
            p => p == "*" || Internal.Syntax.IsProd(p));
        List<string> uses = StringArray(c, "use", 1, int.MaxValue, u => Array.IndexOf(CertUses, u) >= 0);
        long nbf = Int(c, "nbf");
        long exp = Int(c, "exp");

        // The issuer public key must decode to exactly 32 bytes, the Ed25519 key size, or
        // Ed25519.Verify in VerifySigned would have no usable key.
        if (!Base64Url.TryDecode(PyJson.GetStr(c, "pub"), out byte[] pub) || pub.Length != 32)
        {
            throw new Fail("malformed");
        }
        return new Cert(kid, rid, pub, prods, uses, nbf, exp);
    }

    private static JsonElement VerifySigned(string text, string tag, string typ, Cert cert)
    {
        Envelope env = ParseEnvelope(text, tag);
        // The signature is verified before the payload is parsed, so tampered or garbage payloads
        // report bad_signature, never a schema error.
        if (!Ed25519.Verify(cert.Pub, env.Signature, env.SigningInput))
        {
            throw new Fail("bad_signature");
        }
        JsonElement p = JsonObject(env.Payload);
        // The payload type must match the operation, so a validly signed document of another type
        // cannot be substituted even with the same key.
        if (PyJson.GetStr(p, "typ") != typ)
        {
            throw new Fail("malformed");
        }
        if (!PyJson.IsVersionOne(p))
        {
            throw new Fail("unsupported_version");
        }
        return p;
    }

    private sealed record Cert(
        string Kid,
        string Rid,
        byte[] Pub,
        List<string> Prods,
        List<string> Uses,
        long Nbf,
        long Exp);

    private static void CertAllows(Cert cert, string prod, long t)
    {
        // A wildcard anywhere in the list covers every product; otherwise an exact entry is
        // needed.
        if (!cert.Prods.Contains("*") && !cert.Prods.Contains(prod))
        {
            throw new Fail("cert_product_denied");
        }
        // Both bounds are inclusive: with nbf=100 and exp=200, t=100 and t=200 pass while t=99 and
        // t=201 fail.
        if (t < cert.Nbf || t > cert.Exp)
        {
            throw new Fail("cert_not_valid_at_issue");
        }
    }

    // ----- Shared field extraction -----

    private static long Int(JsonElement obj, string name)
    {
        // A missing field and a field of non-integer type both fail the same way; what counts as
        // an integer is decided by PyJson.IsInt.
        if (!PyJson.TryGet(obj, name, out JsonElement v) || !PyJson.IsInt(v, out long n))
        {
            throw new Fail("malformed");
        }
        return n;
    }

    private static List<string> StringArray(
        JsonElement obj, string name, int min, int max, Func<string, bool> ok)
    {
        if (!PyJson.TryGet(obj, name, out JsonElement v) || v.ValueKind != JsonValueKind.Array)
        {
            throw new Fail("malformed");
        }
        int len = v.GetArrayLength();
        // Both bounds are inclusive, so certificate arrays need at least one entry and revocation
        // arrays may be empty.
        if (len < min || len > max)
        {
            throw new Fail("malformed");
        }
        var result = new List<string>(len);
        foreach (JsonElement el in v.EnumerateArray())
        {
            string? s = PyJson.Str(el);
            // One bad element rejects the whole array. Non-strings surface as a null string and
            // fail here without reaching the predicate.
            if (s is null || !ok(s))
            {
                throw new Fail("malformed");
            }
            result.Add(s);
        }
        return result;
    }

    private static bool Optional(JsonElement obj, string name, Func<JsonElement, bool> ok)
        => !PyJson.TryGet(obj, name, out JsonElement v) || ok(v);

    private static bool IsNullOrInt(JsonElement v)
        => v.ValueKind == JsonValueKind.Null || PyJson.IsInt(v);

    // Field set, value types and optional-field nullability per SPEC.md signed
    // JSON schemas, plus structural rules for the binding and online-check
    // objects, hw forms and limits/features/fingerprint counts.

    private static void CheckLicenseFields(JsonElement p)
    {
        // One short-circuit conjunction covers the top-level schema. The binding and online-check
        // objects are captured along the way, and the throw below guarantees they are assigned
        // before the mode checks use them.
        if (!(Internal.Syntax.IsLid(PyJson.GetStr(p, "lid")) &&
              Internal.Syntax.IsProd(PyJson.GetStr(p, "prod")) &&
              PyJson.TryGet(p, "cust", out JsonElement cust) &&
              cust.ValueKind == JsonValueKind.Object &&
              Internal.Syntax.StrLenOk(PyJson.GetStr(cust, "id"), 1, 64) &&
              Optional(cust, "name", n => Internal.Syntax.StrLenOk(PyJson.Str(n), 0, 200)) &&
              Internal.Syntax.StrLenOk(PyJson.GetStr(p, "plan"), 1, 64) &&
              CheckFeatures(p) &&
              CheckLimits(p) &&
              PyJson.TryGet(p, "iat", out JsonElement iat) && PyJson.IsInt(iat) &&
              Optional(p, "nbf", PyJson.IsInt) &&
              PyJson.TryGet(p, "exp", out JsonElement expv) && IsNullOrInt(expv) &&
              Optional(p, "upd", IsNullOrInt) &&
              Optional(p, "x", x => x.ValueKind == JsonValueKind.Object) &&
              PyJson.TryGet(p, "bind", out JsonElement bind) && bind.ValueKind == JsonValueKind.Object &&
              PyJson.TryGet(p, "on", out JsonElement on) && on.ValueKind == JsonValueKind.Object))
        {
            throw new Fail("malformed");
        }

        // A missing "m" or a non-string "m" becomes null and lands in the default case as
        // malformed.
        string? bmode = PyJson.TryGet(bind, "m", out JsonElement bm) ? PyJson.Str(bm) : null;
        switch (bmode)
        {
            case "hw":
                // The threshold k must lie between 1 and the number of fingerprint entries: with
                // three entries, k=3 passes and k=4 or k=0 fails.
                if (!PyJson.TryGet(bind, "fp", out JsonElement fp) ||
                    !CheckFp(fp, out int count) ||
                    !PyJson.TryGet(bind, "k", out JsonElement k) ||
                    !PyJson.IsInt(k, out long kv) || kv < 1 || kv > count)
                {
                    throw new Fail("malformed");
                }
                break;
            case "inst":
                if (!Internal.Syntax.IsInst(PyJson.GetStr(bind, "id")))
                {
                    throw new Fail("malformed");
                }
                break;
            case "none":
                break;
            default:
                throw new Fail("malformed");
        }

        string? omode = PyJson.TryGet(on, "m", out JsonElement om) ? PyJson.Str(om) : null;
        // The online-check mode must be one of three fixed strings; anything else, including
        // absence, is malformed.
        if (omode is not ("none" or "opt" or "req"))
        {
            throw new Fail("malformed");
        }
        bool hasD = PyJson.TryGet(on, "d", out JsonElement ond);
        // The "d" value is optional in general but must be a positive integer whenever present.
        if (hasD && (!PyJson.IsInt(ond, out long dv) || dv < 1))
        {
            throw new Fail("malformed");
        }
        // The "req" mode needs "d", so "req" without "d" is malformed while "opt" or "none"
        // without it pass.
        if (omode == "req" && !hasD)
        {
            throw new Fail("malformed");
        }
    }

    private static bool CheckFeatures(JsonElement p)
    {
        if (!PyJson.TryGet(p, "feat", out JsonElement v) || v.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        // An empty feature list passes; only the count and each entry's name syntax are checked,
        // not duplicates.
        if (v.GetArrayLength() > 64)
        {
            return false;
        }

        foreach (JsonElement el in v.EnumerateArray())
        {
            if (!Internal.Syntax.IsName(PyJson.Str(el)))
            {
                return false;
            }
        }

        return true;
    }

    private static bool CheckLimits(JsonElement p)
    {
        if (!PyJson.TryGet(p, "lim", out JsonElement v) || v.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        System.Collections.Generic.Dictionary<string, JsonElement> props = PyJson.Props(v);
        // At most 64 limits, each keyed by a valid name with an integer value; an empty object
        // passes.
        if (props.Count > 64)
        {
            return false;
        }

        foreach ((string k, JsonElement val) in props)
        {
            if (!Internal.Syntax.IsName(k) || !PyJson.IsInt(val))
            {
                return false;
            }
        }

        return true;
    }

    internal static bool CheckFp(JsonElement fp, out int count)
    {
        count = 0;
        if (fp.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        System.Collections.Generic.Dictionary<string, JsonElement> props = PyJson.Props(fp);
        // Between 1 and 32 entries, so an empty fingerprint can never satisfy the k >= 1 rule in
        // CheckLicenseFields.
        if (props.Count is < 1 or > 32)
        {
            return false;
        }

        foreach ((string k, JsonElement v) in props)
        {
            if (!Internal.Syntax.IsFpKey(k))
            {
                return false;
            }

            string? s = PyJson.Str(v);
            // Each value must decode to exactly 9 bytes; a non-string value becomes null and fails
            // decoding.
            if (!Base64Url.TryDecode(s, out byte[] raw) || raw.Length != 9)
            {
                return false;
            }
        }

        // The count is set only on success, so callers see 0 whenever the check fails.
        count = props.Count;
        return true;
    }

    private static LicenseStatus CheckStatusFields(JsonElement s)
    {
        string prod = PyJson.GetStr(s, "prod");
        string lid = PyJson.GetStr(s, "lid");
        string outcome = PyJson.GetStr(s, "st");
        long now = 0;
        // The "why" length is counted in Unicode scalar values (runes), so a 300-emoji reason
        // passes even though it spans more UTF-16 units.
        bool ok = Internal.Syntax.IsProd(prod) && Internal.Syntax.IsLid(lid) &&
                  outcome is "ok" or "revoked" or "unknown" &&
                  PyJson.TryGet(s, "now", out JsonElement nowv) && PyJson.IsInt(nowv, out now) &&
                  Optional(s, "lic", l => l.ValueKind == JsonValueKind.String) &&
                  Optional(s, "why", w => w.ValueKind == JsonValueKind.String && w.GetString()!.EnumerateRunes().Count() <= 300);
        long? updatesUntil = null;
        if (ok)
        {
            bool haveLu = PyJson.TryGet(s, "lu", out JsonElement luv);
            // The "lu" field is mandatory when the outcome is "ok" and must be an integer whenever
            // present. Example: "revoked" without "lu" gives a null update bound, while "ok"
            // without it is malformed.
            if (outcome == "ok" || haveLu)
            {
                if (haveLu && PyJson.IsInt(luv, out long lu))
                {
                    updatesUntil = lu;
                }
                else
                {
                    ok = false;
                }
            }
        }
        if (!ok)
        {
            throw new Fail("malformed");
        }
        // The nonce must decode to at least 16 bytes.
        string nonce = PyJson.GetStr(s, "nonce");
        // The nonce must be valid base64url decoding to at least 16 bytes; the encoded string
        // itself is what VerifyStatus compares.
        if (!Base64Url.TryDecode(nonce, out byte[] nb) || nb.Length < 16)
        {
            throw new Fail("malformed");
        }
        return new LicenseStatus(s, prod, lid, outcome, now, nonce, updatesUntil,
            PyJson.GetStr(s, "lic"), PyJson.GetStr(s, "why"));
    }

    private static RevocationList CheckRevFields(JsonElement r)
    {
        string prod = PyJson.GetStr(r, "prod");
        if (!Internal.Syntax.IsProd(prod))
        {
            throw new Fail("malformed");
        }
        long seq = Int(r, "seq");
        long now = Int(r, "now");
        // Each list allows up to 100,000 entries with per-entry id syntax; duplicates are kept as
        // given.
        List<string> lids = StringArray(r, "lids", 0, 100_000, Internal.Syntax.IsLid);
        List<string> kids = StringArray(r, "kids", 0, 100_000, Internal.Syntax.IsId);
        return new RevocationList(r, prod, seq, now, lids.AsReadOnly(), kids.AsReadOnly());
    }

    private static VerifyResult Err(string code, License v)
        => new VerifyResult(code, null, v);

    /// <summary>
    /// Carries an outcome code through the pipeline. The public entry points and Core catch it and
    /// return Code as the result, distinguishing it from unexpected exceptions that become
    /// "malformed".
    /// </summary>
    private sealed class Fail : Exception
    {
        public Fail(string code) : base(code)
        {
            Code = code;
        }

        public string Code { get; }
    }
}
