using System.Diagnostics;
using System.Text.Json;
using CaltaRio.Core;
using CaltaRio.Sdk;
using Xunit;

namespace Program.Tests;

/// <summary>
/// The SADP worker (004_CaltaRio/src/Program.cs) run as a process, as the program starts it, against the
/// stand-in runtime of stubs/sadp built into the output. Each run gets its own network namespace, since
/// discovery multicasts on every non-loopback adapter.
/// </summary>
public sealed class CaltaRioWorkerTests : IDisposable
{
    static readonly string Output = AppContext.BaseDirectory;
    static readonly string Runtime = Path.Combine(Output, "sadp", "runtime", "x64");
    readonly string _folder = Directory.CreateTempSubdirectory("sadp-").FullName;
    string Devices => Path.Combine(_folder, "devices.txt");
    string Result => Path.Combine(_folder, "out.json");

    public CaltaRioWorkerTests() => File.WriteAllLines(Devices, [
        "DS0001 aa:bb:cc:00:00:01 192.168.1.64 255.255.255.0 192.168.1.1 8000 80 0 5 - DS-2CD2043G2-I",
        "DS0002 aa:bb:cc:00:00:02 192.168.1.65 255.255.255.0 192.168.1.1 8000 80 0 5 Secret123 DS-7608NI-K2"]);

    public void Dispose() => Directory.Delete(_folder, true);

    int Run(string stdin, params string[] args)
    {
        var start = new ProcessStartInfo("unshare", ["--net", "dotnet", Path.Combine(Output, "CaltaRio.dll"), .. args]) { RedirectStandardInput = true };
        start.Environment["SADP_STUB_DEVICES"] = Devices;
        using var process = Process.Start(start)!;
        process.StandardInput.Write(stdin);
        process.StandardInput.Close();
        process.WaitForExit();
        return process.ExitCode;
    }

    int Provision(string operation, string serial, string mac, string password, bool dhcp = false)
        => Run(JsonSerializer.Serialize(new VendorProvisionRequest(operation,
            new DiscoveredDevice { Serial = serial, MacAddress = mac, IpAddress = "192.168.1.65", SdkPort = 8000, HttpPort = 80 },
            "admin", password, "192.168.1.70", "255.255.255.0", "192.168.1.1", Dhcp: dhcp)), "provision", Runtime, Result);

    string[] Device(int line) => File.ReadAllLines(Devices)[line].Split(' ');

    [Theory]
    [InlineData("")]
    [InlineData("/")]
    public void Discovery_WritesEveryReportedDeviceAsJson(string runtimeEnd)
    {
        Assert.Equal(0, Run("", "discovery", Runtime + runtimeEnd, Result));
        var devices = JsonDocument.Parse(File.ReadAllText(Result)).RootElement.EnumerateArray()
            .OrderBy(d => d.GetProperty("IpAddress").GetString()).ToArray();
        Assert.Equal(["192.168.1.64", "192.168.1.65"], devices.Select(d => d.GetProperty("IpAddress").GetString()));
        Assert.Equal(["aa:bb:cc:00:00:01", "aa:bb:cc:00:00:02"], devices.Select(d => d.GetProperty("MacAddress").GetString()));
        Assert.Equal([(int)DeviceActivationState.Inactive, (int)DeviceActivationState.Active], devices.Select(d => d.GetProperty("ActivationState").GetInt32()));
        Assert.All(devices, d => Assert.Equal(1016, Convert.FromBase64String(d.GetProperty("NativePayload").GetString()!).Length));
    }

    [Fact]
    public void FewerThanThreeArguments_ExitTwoWithoutOutput()
    {
        Assert.Equal(2, Run("", "discovery", Runtime));
        Assert.False(File.Exists(Result));
    }

    [Fact]
    public void Activate_SetsThePasswordOnTheDevice()
    {
        Assert.Equal(0, Provision("activate", "DS0001", "aa:bb:cc:00:00:01", "Abcd12345"));
        Assert.True(JsonDocument.Parse(File.ReadAllText(Result)).RootElement.GetProperty("ok").GetBoolean());
        Assert.Equal("Abcd12345", Device(0)[9]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Network_AppliesAddressAndDhcp(bool dhcp)
    {
        Assert.Equal(0, Provision("network", "DS0002", "aa:bb:cc:00:00:02", "Secret123", dhcp));
        Assert.True(JsonDocument.Parse(File.ReadAllText(Result)).RootElement.GetProperty("ok").GetBoolean());
        Assert.Equal(["192.168.1.70", dhcp ? "1" : "0"], new[] { Device(1)[2], Device(1)[7] });
    }

    [Fact]
    public void Network_WrongPasswordIsRefusedWithTheVendorCode()
    {
        Assert.Equal(1, Provision("network", "DS0002", "aa:bb:cc:00:00:02", "Wrong1234"));
        var result = JsonDocument.Parse(File.ReadAllText(Result)).RootElement;
        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.StartsWith("SDK_HIKVISION_SADP_NETWORK_2024_PASSWORD_REFUSED", result.GetProperty("error").GetString());
        Assert.Equal("192.168.1.65", Device(1)[2]);
    }
}
