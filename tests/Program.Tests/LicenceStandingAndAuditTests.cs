using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AuditLog;
using BRABENO.Licensing;
using CaltaRio.Core;
using DeviceDiscovery;
using Stubs.LanDevice;
using Stubs.LicenceServer;
using Xunit;

namespace Program.Tests;

/// <summary>
/// 001's audit log (sealed, hash-chained segments under a DPAPI-kept key); its licence standing (LicenseService over
/// BRABENO.Licensing, pointed at the refusing licence server), its rows and feature settings; LAN discovery against
/// stand-in devices in a network namespace of its own; text search and G.711.
/// </summary>
public sealed class LicenceStandingAndAuditTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("b4-").FullName;
    private readonly RefusingLicenceServer _server = new();

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Records go out sealed (AES-GCM under the key kept by DPAPI) and hash-chained: in each segment line n carries
    /// sequence n and the SHA-256 of line n-1. Reading back goes through file patterns held in hidden strings.
    /// </summary>
    [Fact]
    public void AuditLog_RecordsSealedChainedLines()
    {
        var store = new AuditLogStore(_folder);
        store.Record("camera.add", "ok", Guid.NewGuid(), null, "c-1", 12);
        ((IAuditLog)store).Record("onvif GetProfiles", "failed", Guid.NewGuid(), "http 401", "c/2", 340);
        var background = new AuditLogStore(_folder, background: true);
        for (var i = 0; i < 3; i++) background.Record("login", "ok");
        background.WaitForDrain();
        Assert.Null(background.LastBackgroundError);

        var segments = Directory.GetFiles(_folder, "*", SearchOption.AllDirectories).Where(f => Path.GetDirectoryName(f) != _folder).ToArray();
        Assert.Equal(5, segments.Sum(f => File.ReadLines(f).Count()));
        foreach (var segment in segments)
        {
            var lines = File.ReadAllLines(segment);
            Assert.DoesNotContain("camera", File.ReadAllText(segment));
            for (var n = 0; n < lines.Length; n++)
            {
                using var line = JsonDocument.Parse(lines[n]);
                Assert.Equal(n + 1, line.RootElement.GetProperty("Sequence").GetInt64());
                if (n > 0) Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(lines[n - 1]))), line.RootElement.GetProperty("Previous").GetString());
            }
        }

        // A store appending to a segment replays it first, so one changed line there stops the record.
        foreach (var segment in segments)
            File.WriteAllLines(segment, File.ReadAllLines(segment).Select(l => Regex.Replace(l, "\"Tag\":\"(.)", m => "\"Tag\":\"" + (m.Groups[1].Value == "A" ? "B" : "A"))));
        var until = DateTime.UtcNow.AddSeconds(2);
        Assert.Throws<InvalidDataException>(() => { while (DateTime.UtcNow < until) { new AuditLogStore(_folder).Record("x", "y"); Thread.Sleep(10); } });
    }

    /// <summary>The options the program gives LicenseService, with ApiBase set to the refusing stand-in.</summary>
    private LicenseService Service() => new(new LicenseClientOptions
    {
        Product = LicenseConstants.ProductSlug,
        Roots = LicenseConstants.Roots,
        StoreDir = _folder,
        ApiBase = _server.BaseUrl,
    });

    [Fact]
    public async Task Licence_WithoutLicenceAndRefused_StaysFree()
    {
        using var service = Service();
        var standing = service.Evaluate();
        Assert.Equal("no_license", standing.Code);
        Assert.False(standing.Ok || standing.Open);
        Assert.Equal(LicenseConstants.FreeCameraLimit, standing.CameraLimit);

        var results = new[]
        {
            await service.ActivateAsync("ABCDE-FGHIJ-KLMNO-PQRST"), await service.StartTrialAsync(), await service.ClaimAsync(),
        };
        Assert.All(results, r => Assert.Equal((RefusingLicenceServer.RefusalCode, false, 256), (r.Code, r.Ok, r.Standing.CameraLimit)));
        Assert.Equal(RefusingLicenceServer.RefusalCode, (await service.PingAsync()).Code);
        Assert.Equal(["POST /v1/activate", "POST /v1/trial", "POST /v1/claim", "POST /v1/ping"], _server.Requests);
        Assert.False(File.Exists(Path.Combine(_folder, LicenseClient.LicenseFileName)));
        // A pasted token that no root signed is refused too.
        Assert.False(service.Activate("BRABENO1L.x.y~BRABENO1C.x.y").Ok);
    }

    [Fact]
    public void Licence_ReadsTheLastCheckTheClientWrites()
    {
        File.WriteAllText(Path.Combine(_folder, LicenseClient.StateFileName), "{\"hw\":0,\"last_check\":1750000000}");
        using var service = Service();
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1_750_000_000), service.Evaluate().LastCheck);
    }

    [Fact]
    public void LicenseFormatter_RowsForTheFreeStanding()
    {
        using var service = Service();
        var standing = service.Evaluate();
        var now = DateTimeOffset.UtcNow;
        // The same rows at the limit and over it, where only the camera row turns flagged; Open shows plan and
        // cameras, with room for 50,000.
        var atLimit = LicenseFormatter.BuildLicenseRows(standing, 256, now);
        var over = LicenseFormatter.BuildLicenseRows(standing, 300, now);
        Assert.Equal(atLimit.Count, over.Count);
        Assert.Equal([true], atLimit.Zip(over).Where(p => p.First.Warning != p.Second.Warning).Select(p => p.Second.Warning));
        Assert.Equal([false, false], LicenseFormatter.BuildLicenseRows(standing with { Open = true }, 300, now).Select(r => r.Warning));

        var settings = new FeatureSettings { Modes = new() { ["s"] = FeatureMode.Disabled, ["n"] = FeatureMode.Hidden, ["d"] = FeatureMode.Enabled } };
        var rows = LicenseFormatter.BuildFeatureRows(standing, settings).ToDictionary(r => r.Key, r => r.Standing);
        Assert.Equal(FeatureCatalog.All.Count, rows.Count);
        Assert.Equal((FeatureStanding.TurnedOff, FeatureStanding.Hidden, FeatureStanding.Granted), (rows["s"], rows["n"], rows["k"]));
        // Features that need a licence flag stay NotLicensed whatever the user's mode.
        Assert.Equal(["R", "a", "d", "u"], rows.Where(r => r.Value == FeatureStanding.NotLicensed).Select(r => r.Key).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void FeatureRows_UsableWhenGranted_DimmedWhenNotLicensed()
    {
        // What the licence panel counts: usable tiles, and dimmed ones (shown but not licensed); turned-off and hidden are neither.
        var settings = new FeatureSettings { Modes = new() { ["s"] = FeatureMode.Disabled, ["n"] = FeatureMode.Hidden } };
        var rows = LicenseFormatter.BuildFeatureRows(LicenseStanding.Free, settings);
        Assert.Equal(FeatureCatalog.All.Count - 6, rows.Count(r => r.Usable));
        Assert.Equal(["R", "a", "d", "u"], rows.Where(r => r.Dimmed).Select(r => r.Key).Order(StringComparer.Ordinal));
        Assert.DoesNotContain(rows, r => (r.Key == "s" || r.Key == "n") && (r.Usable || r.Dimmed));
    }

    [Fact]
    public void FeatureSettings_SaveLoad_AndGating()
    {
        var saved = new FeatureSettings { Modes = new() { ["s"] = FeatureMode.Disabled, ["n"] = FeatureMode.Hidden } };
        saved.Save(_folder);
        var loaded = FeatureSettings.Load(_folder);
        Assert.Equal(saved.Modes, loaded.Modes);
        Assert.Empty(FeatureSettings.Load(Directory.CreateDirectory(Path.Combine(_folder, "none")).FullName).Modes);

        var free = LicenseStanding.Free;
        Assert.Equal((false, true, false, true), (loaded.IsEnabledFor("s", free), loaded.IsVisibleFor("s", free), loaded.IsVisibleFor("n", free), loaded.IsEnabledFor("k", free)));
        // A licensed feature is never enabled without its flag, and an unknown key never.
        Assert.False(loaded.IsEnabledFor("d", free) || loaded.IsEnabledFor("zz", free));

        // Unknown keys and undefined modes are refused on load and on save.
        File.WriteAllText(Path.Combine(_folder, "devsefstate.json"), "{\"Modes\":{\"zz\":0}}");
        Assert.Throws<InvalidDataException>(() => FeatureSettings.Load(_folder));
        Assert.Throws<InvalidDataException>(() => new FeatureSettings { Modes = new() { ["s"] = (FeatureMode)7 } }.Save(_folder));
    }

    private const string InsideNamespace = "B4_LAN_SCAN_OUT";

    /// <summary>
    /// The scan runs in a child (this test again, through `dotnet test` with a filter) under `unshare --net`: only
    /// loopback, brought up, and a route that keeps the 255.255.255.255 probe on it. Inside, two stand-in devices
    /// answer every probe; the child writes what DeviceScanner found to a file.
    /// </summary>
    [Fact]
    public void LanDiscovery_FindsTheStandInDevices()
    {
        var output = Environment.GetEnvironmentVariable(InsideNamespace);
        if (output is not null)
        {
            using var devices = new DiscoveryResponder(
                new("AA:BB:CC:00:00:01", "192.168.1.64", "255.255.255.0", "192.168.1.1", false, "CAM-1", "S1", "V5.1", true, 8000, 80),
                new("aa:bb:cc:00:00:02", "192.168.1.65", "255.255.255.0", "192.168.1.1", true, "NVR-2", "S2", "V4.0", false));
            var seen = DeviceScanner.DiscoverAsync([IPAddress.Loopback], TimeSpan.FromSeconds(2.5), default).GetAwaiter().GetResult();
            File.WriteAllText(output, JsonSerializer.Serialize(new { devices.Probes, Found = seen.OrderBy(d => d.Serial) }));
            return;
        }

        var result = Path.Combine(_folder, "scan.json");
        var start = new ProcessStartInfo("unshare", ["--net", "sh", "-c",
            "ip link set lo up && ip route add 255.255.255.255/32 dev lo && exec dotnet test \"$0\" --filter \"$1\"",
            typeof(LicenceStandingAndAuditTests).Assembly.Location, "FullyQualifiedName=" + typeof(LicenceStandingAndAuditTests).FullName + "." + nameof(LanDiscovery_FindsTheStandInDevices)])
        { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment[InsideNamespace] = result;
        using var child = Process.Start(start)!;
        var log = child.StandardOutput.ReadToEndAsync();
        var errors = child.StandardError.ReadToEndAsync();
        if (!child.WaitForExit(120_000)) child.Kill(entireProcessTree: true);
        Assert.True(File.Exists(result), log.Result + errors.Result);

        var scan = JsonDocument.Parse(File.ReadAllText(result)).RootElement;
        // Rounds(2.5 s) = 3 probes a second apart (the last may miss a slow window), each answered by both
        // devices; one entry per MAC.
        Assert.InRange(scan.GetProperty("Probes").GetInt32(), 2, 3);
        var found = scan.GetProperty("Found").Deserialize<DeviceScanner.DeviceInfo[]>()!;
        Assert.Equal([
            new("AA:BB:CC:00:00:01", "192.168.1.64", "255.255.255.0", "192.168.1.1", false, "CAM-1", "S1", "V5.1", true, 8000, 80),
            new DeviceScanner.DeviceInfo("aa:bb:cc:00:00:02", "192.168.1.65", "255.255.255.0", "192.168.1.1", true, "NVR-2", "S2", "V4.0", false, 8000, 80)], found);
    }

    [Fact]
    public void TextSearch_IgnoresAccentsCaseSeparatorsAndNumberFormat()
    {
        Assert.True(SearchText.Matches("da nang", "Đà Nẵng"));
        Assert.True(SearchText.Matches("NẴNG cam", "camera Đà Nẵng"));
        Assert.False(SearchText.Matches("nang hue", "Đà Nẵng"));
        // With accents in the query they must match; without, any accent passes.
        Assert.False(SearchText.Matches("nàng", "Đà Nẵng"));
        Assert.True(SearchText.Matches("200 000đ", "giá 200000"));
        // Dates are indexed in both orders and year lengths.
        Assert.True(SearchText.Matches("05/03/24", "ngày 5/3/2024") && SearchText.Matches("03/05/2024", "2024-03-05"));
        // Plates and codes match across separators, but separators between digits must line up.
        Assert.True(SearchText.Matches("AB-23", "xe ab23") && SearchText.Matches("ab23", "xe AB-23") && SearchText.Matches("23/45", "so 23 45"));
        Assert.False(SearchText.Matches("23/45", "so 234 5"));
        Assert.True(SearchText.Matches("", "anything"));
        Assert.Equal("da nang", SearchText.FoldDiacritics("  Đà Nẵng "));
        Assert.Equal("ABC123", SearchText.RemoveSeparators("AB-C 1:23"));
        // Ranges of the original text, overlapping hits merged.
        Assert.Equal([(0, 2), (3, 4)], SearchText.FindMatchRanges("Đà Nẵng", "da nang"));
        Assert.Equal([(4, 5)], SearchText.FindMatchRanges("cam camera", "came amer"));
        Assert.Equal([(3, 6)], SearchText.FindMatchRanges("so 234-56 x", "23456"));
        // A query that holds a digit finds the serial number or address that holds it.
        Assert.True(SearchText.Matches("A1001", "SN-A1001") && SearchText.Matches("10.20.0.21", "10.20.0.21"));
        Assert.Equal([(3, 5)], SearchText.FindMatchRanges("SN-A1001", "A1001"));
    }

    [Fact]
    public void G711_EncodeDecode()
    {
        Assert.Equal((0xCE, 988), (G711Codec.EncodeMuLaw(1000), G711Codec.DecodeMuLaw(0xCE)));
        Assert.Equal((0xFF, 0x7F), (G711Codec.EncodeMuLaw(0), G711Codec.EncodeMuLaw(-1)));
        Assert.Equal(-32124, G711Codec.DecodeMuLaw(G711Codec.EncodeMuLaw(short.MinValue)));
        Assert.Equal((0xD5, 0x55), (G711Codec.EncodeALaw(0), G711Codec.EncodeALaw(-1)));
        Assert.Equal(32256, G711Codec.DecodeALaw(G711Codec.EncodeALaw(short.MaxValue)));
        // Both laws keep every sample within their step of the original.
        short[] samples = [-30000, -5000, -200, -1, 0, 7, 300, 4095, 20000, 32767];
        var mu = new byte[samples.Length];
        var a = new byte[samples.Length];
        G711Codec.EncodeSamples(samples, mu, aLaw: false);
        G711Codec.EncodeSamples(samples, a, aLaw: true);
        for (var i = 0; i < samples.Length; i++)
        {
            var step = Math.Max(16, Math.Abs(samples[i]) / 16);
            Assert.InRange(G711Codec.DecodeMuLaw(mu[i]) - samples[i], -step, step);
            Assert.InRange(G711Codec.DecodeALaw(a[i]) - samples[i], -step, step);
        }
    }
}
