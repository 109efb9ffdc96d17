/*
 * Converts a camera mesh data block of at least 152 bytes to and from XML. SerializeCameraMesh
 * reads single bytes at fixed offsets and turns some of them into names through the lookup tables.
 * CreateDefaultXml builds a template that lists the allowed values and does not depend on any
 * data. ApplyXml serializes the current bytes as a baseline, compares it with incoming XML, and
 * writes back only the fields whose text differs. The name tables and offsets are the only shared
 * state, and they are read-only.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Resources;

namespace DeviceDiscovery;

public static class CameraMeshXml {
  /// <summary>
  /// In each lookup table, the array index is the byte value stored at the matching offset, and
  /// IndexOfOption maps a name back to that index. The first entry of ExtraOptionNames is also the
  /// fallback name in ApplyXml.
  /// </summary>
  static readonly string?[] ExtraOptionNames = [Messages.aW(), Messages.tj(), Messages.tk(), Messages.tK()];
  static readonly XNamespace Ns = Messages.adI();
  static readonly string?[] TypeNames = [Messages.RF(), Messages.Rf(), Messages.ES(), Messages.bb(), Messages.adi()];
  static readonly string?[] SelectorNames = [Messages.RJ(), Messages.Rj(), Messages.RK()];
  static readonly string?[] PresetNames = [Messages.vq(), Messages.RR(), Messages.vQ(), Messages.vR(), Messages.vV(), Messages.vr(), Messages.adJ(), Messages.adj(), Messages.adK(), Messages.adk(), Messages.adL(), Messages.adl(), Messages.adM(), Messages.ES(), Messages.adm(), Messages.adN(), Messages.adn()];
  static readonly string?[] OptionNames = [Messages.aW(), Messages.VU(), Messages.Vu(), Messages.VV(), Messages.Vv(), Messages.tK()];
  public const uint MeshTypeIdOne = 1067, MeshTypeIdTwo = 1068;
  public const int MinimumDataLength = 152;
  public const string ParameterSetName = "camMeshCameraParameters";
  /// <summary>
  /// Every offset is below MinimumDataLength (the largest is 118), so the single length check in
  /// each public method covers all indexing.
  /// </summary>
  const int PresetOffset = 20, ModeOffset = 52, LevelOffset = 53, TypeOffset = 72, TypeValueOffset = 77,
    TypeRangeOffset = 78, OptionOffset = 84, SelectorOffset = 108, SingleValueOffset = 109,
    FirstValueOffset = 110, SecondValueOffset = 111, ExtraOptionOffset = 118;
  /// <summary>
  /// Used by ApplyXml when the option is enabled, no name is given, and the stored byte is outside
  /// 1..5.
  /// </summary>
  const byte DefaultOption = 5;

  /// <summary>
  /// The ab value is written only as one child element's text. Selector byte 0 writes the first
  /// selector name; 2 writes the third name plus the bytes at 110 and 111; any other value writes
  /// the second name plus byte 109. Output is a single unformatted line.
  /// </summary>
  public static string SerializeCameraMesh(ReadOnlySpan<byte> aa, int ab) =>
    aa.Length < MinimumDataLength ? throw new ArgumentException(Messages.aDs()) : new XElement(Ns + Messages.aDX(),
      new XAttribute((XName)Messages.aDx(), Messages.SE()), new XElement(Ns + Messages.G(), ab),
      new XElement(Ns + Messages.RD(),
        new XElement(Ns + Messages.RE(), OptionName(TypeNames, aa[TypeOffset])),
        new XElement(Ns + Messages.RG(), aa[TypeValueOffset]),
        new XElement(Ns + Messages.RH(), aa[TypeRangeOffset])),
      aa[SelectorOffset] switch { 0 => new XElement(Ns + Messages.aDT(), new XElement(Ns + Messages.aDt(), Messages.RJ())),
        2 => new XElement(Ns + Messages.aDT(), new XElement(Ns + Messages.aDt(), Messages.RK()),
          new XElement(Ns + Messages.aDU(), new XElement(Ns + Messages.aDu(), aa[FirstValueOffset]),
            new XElement(Ns + Messages.aDV(), aa[SecondValueOffset]))),
        _ => new XElement(Ns + Messages.aDT(), new XElement(Ns + Messages.aDt(), Messages.Rj()),
          new XElement(Ns + Messages.aDv(), new XElement(Ns + Messages.aDW(), aa[SingleValueOffset]))) },
      new XElement(Ns + Messages.Rl(),
        new XElement(Ns + Messages.nx(), aa[OptionOffset] != 0 ? Messages.ck() : Messages.cJ()),
        aa[OptionOffset] is > 0 and < 6 ? new XElement(Ns + Messages.aDw(), OptionNames[aa[OptionOffset]]) : null),
      new XElement(Ns + Messages.RN(),
        new XElement(Ns + Messages.aDt(),
          aa[ModeOffset] switch { 1 => Messages.tx(), 2 => Messages.ES(), _ => Messages.RJ() }),
        new XElement(Ns + Messages.ub(), aa[LevelOffset])),
      new XElement(Ns + Messages.aDY(), new XElement(Ns + Messages.aDy(), OptionName(PresetNames, aa[PresetOffset]))),
      aa[ExtraOptionOffset] is > 0 and < 4
        ? new XElement(Ns + Messages.tJ(), new XElement(Ns + Messages.nx(), Messages.ck()),
          new XElement(Ns + Messages.tp(), ExtraOptionNames[aa[ExtraOptionOffset]]))
        : new XElement(Ns + Messages.tJ(), new XElement(Ns + Messages.nx(), Messages.cJ()))).ToString(
      SaveOptions.DisableFormatting);

  public static string CreateDefaultXml() => new XElement(Ns + Messages.aDX(),
    new XElement(Ns + Messages.RD(),
      new XElement(Ns + Messages.RE(), new XAttribute((XName)Messages.pO(), Messages.aDZ())),
        new XElement(Ns + Messages.RG(), new XAttribute((XName)Messages.pO(), Messages.aDz()))),
    new XElement(Ns + Messages.aDT(),
      new XElement(Ns + Messages.aDt(),
        new XAttribute((XName)Messages.pO(), string.Join(',', SelectorNames)))),
    new XElement(Ns + Messages.Rl(),
      new XElement(Ns + Messages.nx(), new XAttribute((XName)Messages.pO(), Messages.adA())),
      new XElement(Ns + Messages.aDw(),
        new XAttribute((XName)Messages.pO(), string.Join(',', OptionNames[1..])))),
    new XElement(Ns + Messages.RN(),
      new XElement(Ns + Messages.aDt(), new XAttribute((XName)Messages.pO(), Messages.ada())),
      new XElement(Ns + Messages.ub(), new XAttribute((XName)Messages.Oa(), Messages.C()),
        new XAttribute((XName)Messages.OB(), Messages.adB()))),
    new XElement(Ns + Messages.aDY(),
      new XElement(Ns + Messages.aDy(), new XAttribute((XName)Messages.pO(), Messages.adb())))).ToString(
    SaveOptions.DisableFormatting);

  /// <summary>
  /// Modifies aa in place and throws ArgumentException on a bad name or number. Fields are written
  /// one after another, so fields handled before a throwing field keep their new bytes.
  /// </summary>
  public static void ApplyXml(byte[] aa, XElement ab) {
    if (aa.Length < MinimumDataLength) throw new ArgumentException(Messages.aDs());
    // The baseline uses 0 for the serializer's second argument. Elements that are missing or
    // unchanged compared with this baseline leave their bytes as they are.
    XElement? ac = XElement.Parse(SerializeCameraMesh(aa, 0), LoadOptions.None);
    string? ad;
    if ((ad = ChangedValue(Messages.adC(), ac, ab)) != null)
      aa[TypeOffset] = IndexOfOption(TypeNames, ad, Messages.Re());
    if ((ad = ChangedValue(Messages.adc(), ac, ab)) != null)
      aa[TypeValueOffset] = ParseByteInRange(ad, 7, Messages.Rg());
    if ((ad = ChangedValue(Messages.adD(), ac, ab)) != null)
      aa[TypeRangeOffset] = ParseByteInRange(ad, 120, Messages.Rh());
    if ((ad = ChangedValue(Messages.RI(), ac, ab)) != null)
      aa[SelectorOffset] = IndexOfOption(SelectorNames, ad, Messages.sk());
    if ((ad = ChangedValue(Messages.@add(), ac, ab)) != null)
      aa[SingleValueOffset] = ParseByteInRange(ad, 100, Messages.adE());
    if ((ad = ChangedValue(Messages.ade(), ac, ab)) != null)
      aa[FirstValueOffset] = ParseByteInRange(ad, 100, Messages.adE());
    if ((ad = ChangedValue(Messages.adF(), ac, ab)) != null)
      aa[SecondValueOffset] = ParseByteInRange(ad, 100, Messages.adE());
    // Both elements are rechecked if either one changed. A flag other than the enabled string
    // stores 0. Otherwise a non-empty name stores its index, and a missing or empty name keeps a
    // current 1..5 byte or falls back to 5.
    if (ChangedValue(Messages.tU(), ac, ab) != null || ChangedValue(Messages.tv(), ac, ab) != null)
      aa[OptionOffset] = FindValue(ab, Messages.tU()) != Messages.ck() ? (byte)0 :
        FindValue(ab, Messages.tv()) is { Length: > 0 } v ? IndexOfOption(OptionNames, v, Messages.adf()) :
          aa[OptionOffset] is > 0 and < 6 ? aa[OptionOffset] : DefaultOption;
    // Only the three mode names are accepted. Other text throws instead of writing a byte.
    if ((ad = ChangedValue(Messages.tu(), ac, ab)) != null)
      aa[ModeOffset] = ad switch {
        _ when ad == Messages.RJ() => (byte)0,
        _ when ad == Messages.tx() => (byte)1,
        _ when ad == Messages.ES() => (byte)2,
        _ => throw new ArgumentException(Messages.adG()) };
    if ((ad = ChangedValue(Messages.Rn(), ac, ab)) != null)
      aa[LevelOffset] = ParseByteInRange(ad, 100, Messages.RO());
    if ((ad = ChangedValue(Messages.RQ(), ac, ab)) != null)
      aa[PresetOffset] = IndexOfOption(PresetNames, ad, Messages.sq());
    // A disabled flag stores 0. If the flag is enabled but no name is given, the first table entry
    // is looked up, which stores index 0.
    if (ChangedValue(Messages.adg(), ac, ab) != null || ChangedValue(Messages.adH(), ac, ab) != null)
      aa[ExtraOptionOffset] = FindValue(ab, Messages.adg()) != Messages.ck() ? (byte)0 : IndexOfOption(ExtraOptionNames, FindValue(ab, Messages.adH()) ?? Messages.aW(), Messages.adh());
  }

  /// <summary>
  /// Returns the incoming text only when it exists and differs from the baseline text. Otherwise it
  /// returns null.
  /// </summary>
  static string? ChangedValue(string aa, XElement? ab, XElement ac) {
    string? ad = FindValue(ac, aa);
    return ad != null && ad != FindValue(ab, aa) ? ad : null;
  }

  /// <summary>
  /// Splits the path on '/' and, at each step, takes the first child with that local name, ignoring
  /// the namespace. It returns the trimmed text of the last element, or null if any step finds no
  /// child.
  /// </summary>
  static string? FindValue(XElement? aa, string ab) =>
    ab.Split('/').Aggregate(
      aa, static (ac, ad) => ac?.Elements().FirstOrDefault(ae => ae.Name.LocalName == ad))?.Value
      .Trim();

  /// <summary>
  /// Bytes beyond the table become decimal text. For example, 200 in a five-name table gives "200".
  /// </summary>
  static string? OptionName(string?[] aa, byte ab) =>
    ab < aa.Length ? aa[ab] : ab.ToString(CultureInfo.InvariantCulture);

  /// <summary>
  /// NumberStyles.None rejects signs and surrounding whitespace, and text above 255 fails TryParse.
  /// With ab = 120, "120" is accepted and "121" throws.
  /// </summary>
  internal static byte ParseByteInRange(string aa, int ab, string ac) =>
    byte.TryParse(aa, NumberStyles.None, CultureInfo.InvariantCulture, out byte ad) && ad <= ab
      ? ad
      : throw new ArgumentException($"{ac}{Messages.adO()}{ab}{Messages.am()}");

  /// <summary>
  /// Matching is exact and case-sensitive, returning the first matching index. The largest table
  /// has 17 entries, so the index fits in a byte.
  /// </summary>
  internal static byte IndexOfOption(string?[] aa, string ab, string ac) {
    int ad = Array.IndexOf(aa, ab);
    return ad >= 0 ? (byte)ad : throw new ArgumentException(ac + Messages.ado());
  }
}
