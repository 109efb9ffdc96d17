/*
 * Turns the manufacturer and model text a discovered device reports into a catalogue brand, a
 * device kind and an adapter choice. Identify searches the catalogue and then lets hard-coded
 * model-code rules override the match. NormalizeDiscovery runs a DiscoveredDevice through
 * Identify, maps the result to a short brand id, picks the adapter and default SDK port, and
 * returns a modified copy. DiscoveryTransport then reads that copy to choose an SDK transport or
 * ONVIF/RTSP, while NaturalOrder is a separate comparer for text with embedded numbers.
 */
using System.Runtime.InteropServices;

namespace CaltaRio.Core;

/// <summary>Nhận diện hãng/model và áp lịch kết nối rõ ràng.</summary>
public static class BrandCatalog
{
    /// <summary>
    /// Entries are in search order, and Identify skips the first, generic one. The third argument
    /// is an adapter id, which SdkVendor.FromId turns into a transport, or into null for "onvif".
    /// </summary>
    public static IReadOnlyList<CameraBrand> All { get; } = new[]
    {
        new CameraBrand("auto", "Tự nhận diện / Hãng khác", "onvif", "Đọc nhận diện thiết bị"),
        new CameraBrand("hikvision", "HIKVISION", "hikvision", "SDK hãng"),
        new CameraBrand("dahua", "DAHUA", "dahua", "SDK hãng"),
        new CameraBrand("imou", "Imou", "dahua", "Đã xác minh thiết bị lab qua SDK Dahua LAN; vẫn cần thử đúng model/firmware"),
        new CameraBrand("ezviz", "EZVIZ", "hikvision", "Đã xác minh thiết bị lab qua SDK Hikvision LAN; vẫn cần thử đúng model/firmware"),
        new CameraBrand("tiandy", "TIANDY", "tiandy", "SDK hãng"),
        new CameraBrand("unv", "UNV / Uniview", "unv", "SDK hãng"),
        new CameraBrand("hilook", "HiLook", "hikvision", "Cùng hệ sinh thái; cần thử đúng model"),
        new CameraBrand("hiwatch", "HiWatch", "hikvision", "Ứng viên; cần xác minh model"),
        new CameraBrand("uniarch", "Uniarch", "unv", "Cùng hệ sinh thái; cần thử đúng model"),
        new CameraBrand("kbvision", "KBVISION", "onvif", "SDK qua hãng; không tự gán Dahua"),
        new CameraBrand("kbone", "KBONE", "onvif", "Chưa xác minh SDK theo model"),
        new CameraBrand("amcrest", "Amcrest", "onvif", "HTTP API hãng có ngoại lệ Smart Home"),
        new CameraBrand("annke", "ANNKE", "onvif", "Không tự gán SDK OEM"),
        new CameraBrand("lts", "LTS", "onvif", "Không tự gán SDK OEM"),
        new CameraBrand("lorex", "Lorex", "onvif", "Tùy model"),
        new CameraBrand("swann", "Swann", "onvif", "Tùy model"),
        new CameraBrand("hikmicro", "HIKMICRO", "onvif", "Cần xác minh SDK dòng nhiệt"),
        new CameraBrand("axis", "AXIS", "onvif", "VAPIX / ONVIF theo model"),
        new CameraBrand("hanwha", "Hanwha Vision / Wisenet", "onvif", "SUNAPI / ONVIF theo model"),
        new CameraBrand("bosch", "Bosch", "onvif", "ONVIF theo model"),
        new CameraBrand("vivotek", "VIVOTEK", "onvif", "ONVIF theo model"),
        new CameraBrand("panasonic", "Panasonic / i-PRO", "onvif", "ONVIF theo model"),
        new CameraBrand("sony", "Sony", "onvif", "ONVIF theo model"),
        new CameraBrand("honeywell", "Honeywell", "onvif", "Nhiều dòng sản phẩm; xác minh model"),
        new CameraBrand("avigilon", "Avigilon", "onvif", "ONVIF theo model"),
        new CameraBrand("pelco", "Pelco", "onvif", "ONVIF theo model"),
        new CameraBrand("geovision", "GeoVision", "onvif", "ONVIF theo model"),
        new CameraBrand("mobotix", "MOBOTIX", "onvif", "ONVIF theo model"),
        new CameraBrand("milesight", "Milesight", "onvif", "ONVIF theo model"),
        new CameraBrand("reolink", "Reolink", "onvif", "RTSP/ONVIF tùy model; dòng pin có giới hạn"),
        new CameraBrand("tplink", "TP-Link VIGI", "onvif", "ONVIF theo model"),
        new CameraBrand("tapo", "TP-Link Tapo", "onvif", "RTSP/ONVIF tùy model; tài khoản camera riêng"),
        new CameraBrand("dlink", "D-Link", "onvif", "ONVIF theo model"),
        new CameraBrand("foscam", "Foscam", "onvif", "ONVIF theo model"),
        new CameraBrand("tenvis", "TENVIS", "onvif", "Cần kiểm tra giao thức model"),
        new CameraBrand("acti", "ACTi", "onvif", "ONVIF theo model"),
        new CameraBrand("provision", "Provision-ISR", "onvif", "Không tự gán SDK OEM"),
        new CameraBrand("tvt", "TVT", "onvif", "SDK riêng; ONVIF theo model"),
        new CameraBrand("jovision", "Jovision", "onvif", "SDK riêng; ONVIF theo model"),
        new CameraBrand("xm", "XMEye (Xiongmai)", "xiongmai", "SDK hãng (XCloudSDK)"),
        new CameraBrand("avtech", "AVTECH", "onvif", "Cần kiểm tra giao thức model"),
        new CameraBrand("intelbras", "Intelbras", "onvif", "Không tự gán SDK OEM"),
        new CameraBrand("cpplus", "CP PLUS", "onvif", "Nhiều nền tảng; cần kiểm tra model"),
        new CameraBrand("samsung", "Samsung Techwin", "onvif", "Thiết bị cũ; kiểm tra model"),
        new CameraBrand("ubiquiti", "Ubiquiti UniFi", "onvif", "RTSP/ONVIF tùy dòng và bộ điều khiển")
    };

    /// <summary>
    /// model must not be null because it is upper-cased below; a null manufacturer is concatenated
    /// as empty. authenticated only selects the source note.
    /// </summary>
    public static DeviceIdentity Identify(string manufacturer, string model, bool authenticated)
    {
        var combined = (manufacturer + " " + model).ToLowerInvariant();
        // Picks the first entry, in list order, whose Id or whose Name before " / " appears
        // anywhere in the combined text, so the earliest of several matching entries wins.
        var brand = All.Skip(1).FirstOrDefault(b => combined.Contains(b.Id.Replace(" ", ""), StringComparison.OrdinalIgnoreCase) || combined.Contains(b.Name.Split(" / ")[0], StringComparison.OrdinalIgnoreCase));
        // Text after the slash in a Name is never searched above, so this alias gets its own
        // check, used only when nothing else matched.
        if (brand is null && combined.Contains("uniview")) brand = All.First(b => b.Id == "unv");
        var code = model.ToUpperInvariant();
        // These prefix rules run in order and each overwrites brand, so the last matching rule
        // wins: model "IPC-A22EP" first hits the IPC- rule, then ends on the A22E rule's entry.
        if (combined.Contains("hostone") || code.StartsWith("DS-2CD") || code.StartsWith("DS-2DE")) brand = All.First(b => b.Id == "hikvision");
        if (code == "TS1-P" || code.StartsWith("IPC-") || code.StartsWith("DH-IPC")) brand = All.First(b => b.Id == "dahua");
        if (code.StartsWith("CS-")) brand = All.First(b => b.Id == "ezviz");
        if (code.StartsWith("TC-")) brand = All.First(b => b.Id == "tiandy");
        if (code.Contains("A22E") || combined.Contains("imou") || combined.Contains("lechange") || combined.Contains("le change")) brand = All.First(b => b.Id == "imou");
        // Kind priority is recorder, then access control, then camera, then generic. "TC-R3105" is
        // a recorder even though it starts with TC-, since only TC-C and TC-H count as cameras.
        var recorder = code.Contains("NVR") || code.Contains("DVR") || code.Contains("XVR") || code.StartsWith("TC-R") || code.StartsWith("DS-7") || code.StartsWith("DS-8") || code.StartsWith("DS-9") || code.StartsWith("IDS-7") || code.StartsWith("IDS-9");
        var accessControl = code.StartsWith("DS-K") || combined.Contains("access control") || combined.Contains("accesscontrol");
        var camera = code == "TS1-P" || code.Contains("IPC") || code.StartsWith("DS-2CD") || code.StartsWith("DS-2DE") || code.StartsWith("CS-") || code.StartsWith("TC-C") || code.StartsWith("TC-H");
        var kind = recorder ? "Đầu ghi" : accessControl ? "Kiểm soát ra vào" : camera ? "Camera" : "Thiết bị";
        return new DeviceIdentity(brand?.Name ?? (string.IsNullOrWhiteSpace(manufacturer) ? "Chưa xác định" : manufacturer), kind, authenticated ? "Nhận diện ONVIF; loại suy từ model" : "Gợi ý từ quảng bá LAN", "Model/firmware cần đối chiếu trước khi chọn SDK OEM.");
    }


    /// <summary>Giữ cơ chế SDK Binary nhưng trình bày thương hiệu và TCP port chuẩn theo từng hãng.</summary>
    public static DiscoveredDevice NormalizeDiscovery(DiscoveredDevice device)
    {
        // device.Onvif is passed as the authenticated flag, so it only chooses the source note.
        var identity = Identify(device.Manufacturer, device.Model, device.Onvif);
        // Maps the display brand (catalogue name or raw manufacturer) to one of six ids by
        // substring, trying arms top to bottom; anything else keeps the device's BrandId.
        var brand = identity.Brand.ToLowerInvariant() switch
        {
            var v when v.Contains("dahua") => "dahua",
            var v when v.Contains("imou") || v.Contains("lechange") || v.Contains("le change") => "imou",
            var v when v.Contains("hikvision") => "hikvision",
            var v when v.Contains("ezviz") => "ezviz",
            var v when v.Contains("uniview") || v == "unv" => "unv",
            var v when v.Contains("tiandy") => "tiandy",
            _ => device.BrandId
        };
        // Only vendor-SDK discoveries are remapped, with "imou" sharing the "dahua" adapter and
        // "ezviz" the "hikvision" one; other brands and sources keep their adapter.
        var adapter = device.Source == DiscoverySource.VendorSdk
            ? brand switch { "dahua" or "imou" => "dahua", "hikvision" or "ezviz" => "hikvision", _ => device.AdapterId }
            : device.AdapterId;
        var manufacturer = brand switch
        {
            "dahua" => "Dahua",
            "imou" => "Imou",
            "hikvision" => "Hikvision",
            "ezviz" => "EZVIZ",
            "unv" => "UNV",
            "tiandy" => "TIANDY",
            _ => identity.Brand
        };
        // A positive reported port is kept. Otherwise a vendor-SDK device whose adapter maps to a
        // transport gets that transport's default port, and every other device gets 0, which
        // DiscoveryTransport reads as no SDK.
        var sdkPort = device.SdkPort > 0 ? device.SdkPort : device.Source == DiscoverySource.VendorSdk && SdkVendor.FromId(adapter) is { } transport ? SdkVendor.DefaultPort(transport) : 0;
        return device with { Manufacturer = manufacturer, BrandId = brand, AdapterId = adapter, Kind = identity.Kind, SdkPort = sdkPort };
    }

    /// <summary>Thiết bị tìm qua SDK hãng dùng SDK binary; còn lại dùng ONVIF/RTSP chuẩn.</summary>
    public static CameraTransport DiscoveryTransport(DiscoveredDevice device)
        => device.Source == DiscoverySource.VendorSdk && device.SdkPort > 0 && SdkVendor.FromId(device.AdapterId) is { } transport
            ? transport
            : CameraTransport.OnvifRtsp;
}

/// <summary>Sắp xếp chuỗi có chữ số theo thứ tự tự nhiên.</summary>
public sealed class NaturalOrder : IComparer<string>, System.Collections.IComparer
{
    public static readonly NaturalOrder Instance = new();

    /// <summary>
    /// Walks both strings run by run, where a run is a maximal stretch of digits or of non-digits,
    /// and returns at the first run pair that differs.
    /// </summary>
    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;
        var i = 0;
        var j = 0;
        while (i < x.Length && j < y.Length)
        {
            // Runs are compared as numbers only when both sides start with a digit. Otherwise each
            // side scans non-digits, so the side that starts with a digit gets an empty run and
            // sorts lower: "1a" comes before "aa".
            var digit = char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]);
            var ai = i;
            var bj = j;
            while (i < x.Length && char.IsAsciiDigit(x[i]) == digit) i++;
            while (j < y.Length && char.IsAsciiDigit(y[j]) == digit) j++;
            // Leading zeros are stripped, the shorter digit run is the smaller number, and equal
            // lengths compare digit by digit: "cam9" against "cam10" is 1 digit against 2, so -1,
            // and "07" ties with "7" here. Text runs use the current culture and ignore case.
            var result = digit
                ? MemoryExtensions.TrimStart(x.AsSpan(ai, i - ai), '0') is var left && MemoryExtensions.TrimStart(y.AsSpan(bj, j - bj), '0') is var right
                    ? left.Length == right.Length ? Math.Sign(left.SequenceCompareTo(right)) : left.Length.CompareTo(right.Length)
                    : 0
                : string.Compare(x[ai..i], y[bj..j], StringComparison.CurrentCultureIgnoreCase);
            if (result != 0) return result;
        }
        // If one string runs out first, the one with text left is larger, so "cam1" comes before
        // "cam1a". A full tie such as "007" against "7" falls back to ordinal order, which puts
        // "007" first, so distinct strings never compare equal.
        var remaining = (x.Length - i).CompareTo(y.Length - j);
        return remaining != 0 ? remaining : string.CompareOrdinal(x, y);
    }
    /// <summary>
    /// Two non-null non-strings go to the default comparer. If either argument is a string or null,
    /// both are converted with ToString and compared naturally, so a number against a string is
    /// ordered as text.
    /// </summary>
    public int Compare(object? x, object? y) => x is not string && y is not string && x is not null && y is not null ? System.Collections.Comparer.Default.Compare(x, y) : Compare(x?.ToString(), y?.ToString());
}
