using CaltaRio.Core;
using Xunit;

namespace Program.Tests;

/// <summary>CaltaRio.Core: discovery merging, brand detection and the config checks (addresses are TEST-NET data).</summary>
public sealed class CaltaRioCoreTests
{
    [Fact]
    public void Merge_JoinsOneDeviceSeenTwice_AndFlagsAnIpConflict()
    {
        var onvif = new DiscoveredDevice
        {
            IpAddress = "192.0.2.10", Manufacturer = "HIKVISION", Model = "DS-2CD2143G0-I", Name = "Gate cam",
            Source = DiscoverySource.Onvif,
        };
        var sdk = new DiscoveredDevice
        {
            IpAddress = "192.0.2.10", MacAddress = "aa:bb:cc:00:11:22", Serial = "DS-2CD2143G0-I20200101AAWR123456",
            Manufacturer = "Hikvision", Model = "DS-2CD2143G0-I", Name = "DS-2CD2143G0-I", Source = DiscoverySource.VendorSdk,
        };
        var other = new DiscoveredDevice
        {
            IpAddress = "192.0.2.10", MacAddress = "aa:bb:cc:00:11:33", Manufacturer = "Dahua", Model = "DH-IPC-HFW1230S",
            Source = DiscoverySource.VendorSdk,
        };
        var noAddress = new DiscoveredDevice { Manufacturer = "Dahua" };

        var merged = DiscoveryResultMerger.Merge([onvif, sdk, other, noAddress]);

        Assert.Equal(2, merged.Count);
        Assert.All(merged, d => Assert.True(d.IpConflict));
        var hik = Assert.Single(merged, d => d.MacAddress == sdk.MacAddress);
        Assert.Equal((sdk.Serial, "Gate cam", true, "hikvision", "hikvision", 8000),
            (hik.Serial, hik.Name, hik.Onvif, hik.BrandId, hik.AdapterId, hik.SdkPort));
        Assert.Equal("dahua", Assert.Single(merged, d => d.MacAddress == other.MacAddress).BrandId);
    }

    [Fact]
    public void Same_AtOneAddress_RejectsDifferentBrandFamilies()
    {
        static DeviceSameness.Clues At(string maker, string model = "") => new("192.0.2.11", Model: model, Maker: maker);

        Assert.False(DeviceSameness.Same(At("Hikvision"), At("Dahua")));
        Assert.True(DeviceSameness.Same(At("Hikvision"), At("HiLook")));
        // A Hikvision-compatible XMEye device with a model that names no family is still the same device.
        Assert.True(DeviceSameness.Same(At("Hikvision", "IPC"), At("XMEye", "IPC")));

        var merged = DiscoveryResultMerger.Merge([
            new DiscoveredDevice { IpAddress = "192.0.2.11", Manufacturer = "Hikvision" },
            new DiscoveredDevice { IpAddress = "192.0.2.11", Manufacturer = "Dahua" },
        ]);
        Assert.Equal(2, merged.Count);
    }

    [Fact]
    public void Identify_ByMakerAndModelCode()
    {
        Assert.Equal(("HIKVISION", "Camera"), Brief(BrandCatalog.Identify("", "DS-2CD2143G0-I", true)));
        Assert.Equal(("HIKVISION", "Đầu ghi"), Brief(BrandCatalog.Identify("Hikvision", "DS-7608NI-K2", false)));
        Assert.Equal(("Imou", "Camera"), Brief(BrandCatalog.Identify("Dahua", "IPC-A22E", false)));
        Assert.Equal("Acme", BrandCatalog.Identify("Acme", "Z1", false).Brand);

        static (string, string) Brief(DeviceIdentity id) => (id.Brand, id.Kind);
    }

    [Fact]
    public void NormalizeDiscovery_GivesSdkDevicesTheirAdapterAndPort()
    {
        var sdk = BrandCatalog.NormalizeDiscovery(new DiscoveredDevice
        {
            IpAddress = "192.0.2.12", Manufacturer = "DAHUA", Model = "DH-IPC-HFW1230S", Source = DiscoverySource.VendorSdk,
        });
        Assert.Equal(("dahua", "Dahua", "dahua", 37777), (sdk.BrandId, sdk.Manufacturer, sdk.AdapterId, sdk.SdkPort));
        Assert.Equal(CameraTransport.DahuaSdk, BrandCatalog.DiscoveryTransport(sdk));

        var onvif = BrandCatalog.NormalizeDiscovery(sdk with { Source = DiscoverySource.Onvif, AdapterId = "onvif", SdkPort = 0 });
        Assert.Equal(("dahua", "onvif", 0), (onvif.BrandId, onvif.AdapterId, onvif.SdkPort));
        Assert.Equal(CameraTransport.OnvifRtsp, BrandCatalog.DiscoveryTransport(onvif));
    }

    [Fact]
    public void CameraConfigValidate_AcceptsGoodAndRefusesBad()
    {
        var onvif = new CameraConfig { DeviceUrl = "http://192.0.2.20/onvif/device_service", RtspUrl = "rtsp://192.0.2.20/s1" };
        var sdk = new CameraConfig { Transport = CameraTransport.HikvisionSdk, SdkHost = "192.0.2.20", SdkPort = 8000 };
        onvif.Validate();
        sdk.Validate();

        Assert.Throws<ArgumentException>(() => (onvif with { Name = " " }).Validate());
        Assert.Throws<ArgumentException>(() => (onvif with { DeviceUrl = "", RtspUrl = "" }).Validate());
        Assert.Throws<ArgumentException>(() => (onvif with { RtspUrl = "rtsp://admin:pw@192.0.2.20/s1" }).Validate());
        Assert.Throws<ArgumentException>(() => (onvif with { DeviceUrl = "rtsp://192.0.2.20/" }).Validate());
        Assert.Throws<ArgumentException>(() => (sdk with { SdkPort = 0 }).Validate());
        Assert.Throws<ArgumentException>(() => (sdk with { SdkHost = "192.0.2.20:8000" }).Validate());
        Assert.Throws<ArgumentException>(() => (sdk with { Transport = (CameraTransport)99 }).Validate());
    }

    [Fact]
    public void LiveGroupValidate_AcceptsGoodAndRefusesBad()
    {
        var a = new LiveGroupMember(Guid.NewGuid());
        var b = new LiveGroupMember(Guid.NewGuid(), 2);
        var group = new LiveGroup { Name = "Lobby", Members = [a, b], Layout = 4, Places = [0, 2] };
        group.Validate();

        Assert.Throws<ArgumentException>(() => (group with { Members = [], Places = null }).Validate());
        Assert.Throws<ArgumentException>(() => (group with { Members = [a, a] }).Validate());
        Assert.Throws<ArgumentException>(() => (group with { Members = [a, b with { Channel = 0 }] }).Validate());
        Assert.Throws<ArgumentException>(() => (group with { Layout = 5 }).Validate());
        Assert.Throws<ArgumentException>(() => (group with { Places = [0, 4] }).Validate());
        Assert.Throws<ArgumentException>(() => (group with { Places = [1, 1] }).Validate());
    }

    [Fact]
    public void NaturalOrder_SortsNumbersByValue()
    {
        string[] names = ["cam10", "cam2", "cam007", null!, "cam"];
        Assert.Equal([null!, "cam", "cam2", "cam007", "cam10"], names.OrderBy(n => n, NaturalOrder.Instance).ToArray());
        Assert.True(NaturalOrder.Instance.Compare("NVR 9", "NVR 10") < 0);
    }
}
