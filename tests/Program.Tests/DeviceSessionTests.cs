using System.Security.Cryptography;
using System.Text.Json;
using DeviceControl;
using Xunit;

namespace Program.Tests;

/// <summary>002 DeviceSession: the parts that run before any vendor library is loaded.</summary>
public sealed class DeviceSessionTests
{
    static string TempDir()
    {
        // A unique folder per call keeps parallel tests from sharing manifests.
        var dir = Path.Combine(Path.GetTempPath(), "ds-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The manifest sits at the runtime root as {"files":[{"path":…,"sha256":…}]}.
    /// </summary>
    static void Manifest(string runtime, params (string Path, string Sha256)[] files)
        => File.WriteAllText(Path.Combine(runtime, "vendor-runtime-manifest.json"),
            JsonSerializer.Serialize(new { files = files.Select(f => new Dictionary<string, string> { ["path"] = f.Path, ["sha256"] = f.Sha256 }) }));

    [Fact]
    public void RuntimeManifest_RefusesMissingBrandLibraryBadHashAndEscapingPath_BeforeLoadingAnything()
    {
        string runtime = TempDir(), data = TempDir();
        File.WriteAllBytes(Path.Combine(runtime, "NetSDK.dll"), [1, 2, 3]);
        // Convert.ToHexString gives upper-case hex.
        string good = Convert.ToHexString(SHA256.HashData(new byte[] { 1, 2, 3 }));

        // A manifest that covers the library lets construction go on to the native loader (which fails here).
        Manifest(runtime, ("NetSDK.dll", good));
        // Three bytes are no real library, so the native load fails. Any exception other than
        // InvalidOperationException shows the manifest check passed.
        var passed = Record.Exception(() => new DeviceSession(runtime, data, true, (_, _) => { }));
        Assert.NotNull(passed);
        Assert.IsNotType<InvalidOperationException>(passed);

        // The brand library is not listed.
        Manifest(runtime, ("other.dll", good));
        Assert.Throws<InvalidOperationException>(() => new DeviceSession(runtime, data, true, (_, _) => { }));

        // The listed hash does not match the file.
        Manifest(runtime, ("NetSDK.dll", new string('0', 64)));
        Assert.Throws<InvalidOperationException>(() => new DeviceSession(runtime, data, true, (_, _) => { }));

        // Even with a good entry for the library, one entry whose path leaves the runtime folder
        // refuses the whole manifest.
        Manifest(runtime, ("NetSDK.dll", good), ("../outside.dll", good));
        Assert.Throws<InvalidOperationException>(() => new DeviceSession(runtime, data, true, (_, _) => { }));

        // The legacy SDK needs its stream converter listed as well.
        File.WriteAllBytes(Path.Combine(runtime, "dvrdvssdk.dll"), [1, 2, 3]);
        Manifest(runtime, ("dvrdvssdk.dll", good));
        // With false, the legacy SDK is chosen. Listing only its own library is refused.
        Assert.Throws<InvalidOperationException>(() => new DeviceSession(runtime, data, false, (_, _) => { }));
    }

    [Fact]
    public void DeviceStateRunning_OnlyStateTwo_PrefersSerialThenModel()
    {
        // The serial wins over the model when both are set.
        Assert.Equal("S1", new DeviceState(2, 0, "M1", "S1").Running);
        Assert.Equal("M1", new DeviceState(2, 0, "M1", "").Running);
        Assert.Null(new DeviceState(2, 0, "", "").Running);
        // Any state but 2 gives null, even with a model and serial.
        Assert.Null(new DeviceState(3, 0, "M1", "S1").Running);
    }
}
