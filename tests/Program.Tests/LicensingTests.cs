using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BRABENO.Licensing;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Stubs.LicenceServer;
using Xunit;

namespace Program.Tests;

/// <summary>
/// BRABENO.Licensing as the program uses it: a LicenseClient over a temp store, pointed at the refusing licence
/// server stand-in. The trusted root is 32 random bytes whose private key exists nowhere, so nothing here can
/// make a licence the check accepts.
/// </summary>
public sealed class LicensingTests : IDisposable
{
    private const string Product = "program";
    /// <summary>
    /// A fixed clock makes the request timestamp and the offline day exact values that the tests
    /// can compare against.
    /// </summary>
    private const long Now = 1_750_000_000;
    private readonly string _store = Directory.CreateTempSubdirectory("lic-").FullName;
    private readonly RefusingLicenceServer _server = new();

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_store, true);
    }

    /// <summary>
    /// Each call draws a new random root whose private key is never kept, so no licence can chain
    /// to it and Install can never succeed here.
    /// </summary>
    private LicenseClient Client(string? installId = null) => new(new LicenseClientOptions
    {
        Product = Product,
        Roots = new Dictionary<string, string> { ["r1"] = Base64Url.Encode(RandomNumberGenerator.GetBytes(32)) },
        StoreDir = _store,
        ApiBase = _server.BaseUrl,
        InstallId = installId,
        Clock = () => Now,
    });

    /// <summary>A well-formed licence token whose certificate is signed by a throwaway key, not by any root.</summary>
    private static string ForeignToken()
    {
        // This root only signs the certificate. The certificate names "r1", but the client's "r1"
        // is a different random key, so the chain fails at the certificate signature.
        var rootKey = new Ed25519PrivateKeyParameters(new Org.BouncyCastle.Security.SecureRandom());
        var certKey = new Ed25519PrivateKeyParameters(new Org.BouncyCastle.Security.SecureRandom());
        var cert = Signed("BRABENO1C", "{\"typ\":\"cert\",\"v\":1,\"kid\":\"k1\",\"rid\":\"r1\",\"prods\":[\"" + Product +
            "\"],\"use\":[\"lic\"],\"nbf\":0,\"exp\":4102444800,\"pub\":\"" +
            Base64Url.Encode(certKey.GeneratePublicKey().GetEncoded()) + "\"}", rootKey);
        var lic = Signed("BRABENO1L", "{\"typ\":\"lic\",\"v\":1,\"lid\":\"L1\",\"prod\":\"" + Product +
            "\",\"cust\":{\"id\":\"c1\"},\"plan\":\"pro\",\"feat\":[],\"lim\":{},\"iat\":1700000000,\"exp\":4102444800," +
            "\"bind\":{\"m\":\"none\"},\"on\":{\"m\":\"none\"}}", certKey);
        // The installed token is the licence and then its certificate, joined by "~".
        return lic + "~" + cert;
    }

    private static string Signed(string tag, string json, Ed25519PrivateKeyParameters key)
    {
        // Each part is tag, then base64url of the JSON, then the signature over the ASCII bytes of
        // those first two parts.
        var text = tag + "." + Base64Url.Encode(Encoding.UTF8.GetBytes(json));
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        var input = Encoding.ASCII.GetBytes(text);
        signer.BlockUpdate(input, 0, input.Length);
        return text + "." + Base64Url.Encode(signer.GenerateSignature());
    }

    [Fact]
    public void Evaluate_WithNoLicence_IsNoLicense()
    {
        using var client = Client();
        var result = client.Evaluate();
        Assert.Equal("no_license", result.Code);
        Assert.False(result.Ok);
        Assert.Null(result.License);
    }

    [Fact]
    public void Install_RefusesMalformedAndUnchainedTokens_AndStoresNothing()
    {
        using var client = Client();
        // Structure is checked before any signature, so this token is "malformed" rather than a
        // signature failure.
        Assert.Equal("malformed", client.Install("BRABENO1L.not-a-token").Code);
        // A well-formed token gets past parsing and is refused at the chain check, which shows the
        // two codes come from different stages.
        Assert.Equal("bad_cert_signature", client.Install(Armor.Wrap(ForeignToken())).Code);
        // A refused install must leave no licence file behind.
        Assert.False(File.Exists(client.LicensePath));
        Assert.Equal("no_license", client.Evaluate().Code);
    }

    [Fact]
    public void RequestCode_DecodesWithRequestTryDecode()
    {
        // Off Windows the fingerprint is empty, and Request.TryDecode takes an empty fp only beside an inst.
        using var client = Client(installId: "install-0001");
        var code = client.RequestCode(host: "pc1", app: "9.1");
        Assert.StartsWith("BRABENO1Q.", code);
        Assert.True(Request.TryDecode(code, out var request));
        Assert.Equal(Product, request!.Product);
        Assert.Equal("install-0001", request.Inst);
        Assert.Equal("pc1", request.Host);
        Assert.Equal("9.1", request.App);
        Assert.Equal(Now, request.Ts);
        // Only the count is compared, because off Windows the fingerprint is empty.
        Assert.Equal(client.Fingerprint.Count, request.Fingerprint.Count);
    }

    [Fact]
    public async Task ActivateTrialClaim_AgainstRefusingServer_ReturnRefusal_AndKeepState()
    {
        using var client = Client();
        // A refused ping still writes the state file, and these bytes are compared at the end.
        await client.PingAsync(); // leaves a state file behind to watch
        var state = File.ReadAllBytes(client.StatePath);

        Assert.Equal(RefusingLicenceServer.RefusalCode, (await client.ActivateAsync("abcde-fghjk-mnpqr-stvwx")).Code);
        Assert.Equal(RefusingLicenceServer.RefusalCode, (await client.StartTrialAsync()).Code);
        Assert.Equal(RefusingLicenceServer.RefusalCode, (await client.ClaimAsync()).Code);

        // Each call reaches the server exactly once and in this order, so nothing is retried.
        Assert.Equal(["POST /v1/ping", "POST /v1/activate", "POST /v1/trial", "POST /v1/claim"], _server.Requests);
        // The refused activate, trial and claim calls must not rewrite the state, not even with
        // the same content.
        Assert.Equal(state, File.ReadAllBytes(client.StatePath));
        Assert.False(File.Exists(client.LicensePath));
        Assert.Equal("no_license", client.Evaluate().Code);
    }

    [Fact]
    public async Task Ping_AgainstRefusingServer_ReturnsRefusal_AndRecordsAnOfflineDay()
    {
        using var client = Client();
        var result = await client.PingAsync();
        Assert.Equal(RefusingLicenceServer.RefusalCode, result.Code);
        // A refusal still gives Next as 900 and sets neither Claim nor Check.
        Assert.Equal(900, result.Next);
        Assert.False(result.Claim || result.Check);

        // The refused ping counts today (UTC+7) as a day without the server; the next ping sends it.
        using var doc = JsonDocument.Parse(File.ReadAllBytes(client.StatePath));
        // FromUnixTimeSeconds gives a UTC time, so adding 7 hours before formatting gives the
        // calendar date in UTC+7.
        var day = DateTimeOffset.FromUnixTimeSeconds(Now + 7 * 3600).ToString("yyyy-MM-dd");
        Assert.Equal([day], doc.RootElement.GetProperty("off").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal("no_license", client.Evaluate().Code);
    }

    [Fact]
    public void LicenseInputParse_ClassifiesLicenceRequestCodeAndUnknown()
    {
        var token = ForeignToken();
        // The leading label line and the armor are stripped, leaving the bare token as the value.
        var licence = LicenseInput.Parse("Licence:\n" + Armor.Wrap(token));
        Assert.Equal((LicenseInputKind.License, token), (licence.Kind, licence.Value));

        var request = LicenseInput.Parse("Request code:\nBRABENO1Q.eyJ0eXAiOiJyZXEifQ\n");
        Assert.Equal((LicenseInputKind.Request, "BRABENO1Q.eyJ0eXAiOiJyZXEifQ"), (request.Kind, request.Value));

        var code = LicenseInput.Parse("code: abcde-fghjk-mnpqr-stvwo");
        // Codes are upper-cased, and a letter O becomes zero: "stvwo" comes back as "STVW0".
        Assert.Equal((LicenseInputKind.Code, "ABCDE-FGHJK-MNPQR-STVW0"), (code.Kind, code.Value));

        Assert.Equal(LicenseInputKind.Unknown, LicenseInput.Parse("hello").Kind);
        // Null input is classified as Unknown instead of throwing.
        Assert.Equal(LicenseInputKind.Unknown, LicenseInput.Parse(null).Kind);
    }
}
