/*
 * Decides whether two sets of discovery clues describe one device. Same tries a usable MAC, then
 * serial, then endpoint, and the first clue present on both sides decides. Otherwise the addresses
 * must match and firmware, brand family and model must not conflict. Clues that are too short or
 * too uniform count as absent, not as a mismatch.
 */
using System.Text;

namespace CaltaRio.Core;

public static partial class DeviceSameness
{
    /// <summary>
    /// Model names that identify nothing. They are compared after reduction, so "IP Camera" becomes
    /// IPCAMERA and counts as no model.
    /// </summary>
    private static readonly HashSet<string> GenericModels = ["IPC", "NVT", "IPCAMERA", "CAMERA", "LOCALHOST", "ONVIF", "HDIPC", "NETWORKCAMERA", "CHUAXACDINH"];
    /// <summary>
    /// Substring terms for each brand family. When text holds terms from several groups, the
    /// earlier entry wins.
    /// </summary>
    private static readonly (string Group, string[] Terms)[] Families =
    [
        ("hikvision", ["hikvision", "hik", "ezviz", "hilook", "hiwatch", "hikmicro"]),
        ("dahua", ["dahua", "imou", "lechange", "kbvision", "amcrest"]),
        ("unv", ["uniview", "unv", "uniarch"]),
        ("xmeye", ["xmeye", "xiongmai", "xm"]),
        ("tiandy", ["tiandy"]), ("axis", ["axis"]), ("hanwha", ["hanwha", "wisenet", "samsung"]),
        ("bosch", ["bosch"]), ("vivotek", ["vivotek"]), ("reolink", ["reolink"]), ("tplink", ["tplink", "vigi", "tapo"]),
        ("milesight", ["milesight"]), ("tvt", ["tvt"]), ("jovision", ["jovision"]), ("avtech", ["avtech"]),
        ("geovision", ["geovision"]), ("mobotix", ["mobotix"]), ("panasonic", ["panasonic", "ipro"]), ("sony", ["sony"]),
        ("ubiquiti", ["ubiquiti", "unifi"]), ("foscam", ["foscam"]), ("dlink", ["dlink"]),
    ];

    public sealed record Clues(string Address, string Mac = "", string Serial = "", string Firmware = "", string Model = "", string Endpoint = "", string Source = "", string Protocol = "", string Maker = "");

    public static bool Same(Clues a, Clues b, bool oneAnswerPerSource = false)
    {
        var mac = Mac(a.Mac);
        if (mac is not null && Mac(b.Mac) is { } otherMac) return mac == otherMac;
        var serial = Serial(a.Serial);
        // Serials match when one contains the other, e.g. ABC12345 and ABC1234567.
        if (serial is not null && Serial(b.Serial) is { } otherSerial) return serial.Contains(otherSerial, StringComparison.Ordinal) || otherSerial.Contains(serial, StringComparison.Ordinal);
        if (a.Endpoint.Trim().Length > 0 && b.Endpoint.Trim().Length > 0) return a.Endpoint.Trim().Equals(b.Endpoint.Trim(), StringComparison.OrdinalIgnoreCase);
        // With no strong identifier, the pair must share a non-empty address.
        if (a.Address.Length == 0 || !a.Address.Equals(b.Address, StringComparison.OrdinalIgnoreCase)) return false;
        // Two answers from the same source and protocol at one address are taken as two devices.
        if (oneAnswerPerSource && a.Source.Length > 0 && a.Source == b.Source && a.Protocol.Length > 0 && a.Protocol.Equals(b.Protocol, StringComparison.OrdinalIgnoreCase)) return false;
        if (!Agree(Plain(a.Firmware, 3), Plain(b.Firmware, 3))) return false;
        var familyA = Family(a.Maker, a.Model);
        // A brand clash rules the pair out, except for the Hikvision/XMEye pairing that Emulated
        // allows.
        if (familyA is not null && Family(b.Maker, b.Model) is { } familyB && familyA != familyB && !Emulated(familyA, a.Model, familyB, b.Model)) return false;
        return Agree(Model(a.Model), Model(b.Model));
    }

    public static string? Mac(string mac)
    {
        var value = new string(mac.Where(char.IsAsciiHexDigit).Select(char.ToUpperInvariant).ToArray());
        // Non-hex characters such as separators are dropped first. The distinct count then rejects
        // runs like 000000000000 or FFFFFFFFFFFF.
        return value.Length == 12 && value.Distinct().Count() > 1 ? value : null;
    }

    private static string? Serial(string serial)
    {
        var value = Plain(serial, 6);
        // A serial needs at least six characters that are not all one repeated character, so
        // 000000 is ignored.
        return value is not null && value.Distinct().Count() > 1 ? value : null;
    }

    private static string? Model(string model)
    {
        var value = Plain(model, 4);
        return value is null || GenericModels.Contains(value) ? null : value;
    }

    private static string? Plain(string text, int least)
    {
        // FormD splits an accented letter into its base letter plus a mark, and the mark is
        // dropped, so é keeps e.
        var value = new string(text.Normalize(NormalizationForm.FormD).Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        return value.Length < least ? null : value;
    }

    private static bool Emulated(string a, string modelA, string b, string modelB)
        => a == "hikvision" && b == "xmeye" && Family("", modelA) is null || a == "xmeye" && b == "hikvision" && Family("", modelB) is null;

    /// <summary>
    /// A null clue never causes disagreement. Otherwise one value must contain the other, e.g. V5.4
    /// and V5.4.10 reduce to V54 and V5410.
    /// </summary>
    private static bool Agree(string? x, string? y)
        => x is null || y is null || x.Contains(y, StringComparison.Ordinal) || y.Contains(x, StringComparison.Ordinal);

    /// <summary>
    /// The brand family whose terms appear in the maker, else in the model, with case and
    /// punctuation ignored; null when neither names one.
    /// </summary>
    private static string? Family(string maker, string model)
    {
        // The maker is tried first, so a brand in the maker outweighs a different brand in the
        // model.
        foreach (var text in new[] { maker, model })
        {
            var plain = new string(text.Where(char.IsAsciiLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
            if (plain.Length == 0) continue;
            foreach (var (group, terms) in Families)
                if (terms.Any(term => plain.Contains(term, StringComparison.Ordinal))) return group;
        }
        return null;
    }
}
