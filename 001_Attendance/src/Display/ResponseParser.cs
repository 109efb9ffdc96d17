/*
 * Reads two display-output payloads: a mode list carrying an id and a name, and a current-mode
 * payload whose name field holds a mode string. Both are turned into DisplayMode values by one
 * regular expression. ParseDevice combines the two into a PortLayout. BuildRecord writes a 44-byte
 * record that uses the same id and name offsets.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using App.Patterns;

namespace Display;

/// <summary>
/// Parses the recorder's display output replies: the list of supported modes and the current mode.
/// </summary>
public static class ResponseParser
{
    public const int TypeCodeA = 184;
    public const int TypeCodeB = 183;
    public const int TypeCodeC = 1072;
    public const int TypeCodeD = 44;
    public const int MaxEntryCount = 32;
    public const int MaxEntryCountAlias = 32;
    public const string HdmiVgaLabel = "HDMI/VGA";

    private const int TypeOffset = 4;
    private const int IdOffset = 8;
    private const int NameOffset = 12;
    private const int NameLength = 32;
    private const int RecordSize = 44;
    private const int EntriesOffset = 48;

    /// <summary>
    /// Groups 1 and 2 give the first two numbers. The rate comes from group 3, else group 4, else
    /// the default rate text. int.Parse throws if a group captured non-numeric text.
    /// </summary>
    public static DisplayMode? ParseMode(string text)
    {
        var match = Regex.Match(text, Resources.Messages.DisplayModePattern(), RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return null;
        }

        var rate = match.Groups[3].Success
            ? match.Groups[3].Value
            : match.Groups[4].Success ? match.Groups[4].Value : Resources.Messages.DefaultRefreshRate();

        return new DisplayMode(
            int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
            int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture),
            int.Parse(rate, CultureInfo.InvariantCulture));
    }

    public static (int Id, string Name, IReadOnlyList<string> Modes) ParseDeviceList(byte[] data)
    {
        // The count sits at offset 44 and is clamped to 0..32. Entry i is a 32-byte string at 48 +
        // 32·i, so a count of 3 reads offsets 48, 80 and 112. Blank and repeated strings are
        // dropped.
        var count = Math.Clamp(BitConverter.ToInt32(data, RecordSize), 0, MaxEntryCount);
        var modes = Enumerable.Range(0, count)
            .Select(index => SnapshotCodec.ReadTrimmedString(data, EntriesOffset + index * NameLength, NameLength))
            .Where(mode => mode.Length > 0)
            .Distinct()
            .ToArray();
        var name = SnapshotCodec.ReadTrimmedString(data, NameOffset, NameLength);
        return (BitConverter.ToInt32(data, IdOffset),
                name.Length > 0 ? name : Resources.Messages.DefaultDisplayName(),
                modes);
    }

    public static DisplayMode? ParseModeFromBytes(byte[] data) =>
        ParseMode(SnapshotCodec.ReadTrimmedString(data, NameOffset, NameLength));

    /// <summary>
    /// Reads the same offset 8 that ParseDeviceList returns as the id.
    /// </summary>
    public static int ReadSequence(byte[] data) => BitConverter.ToInt32(data, IdOffset);

    /// <summary>
    /// Returns the first entry whose parsed mode equals the given one, or null when none matches.
    /// </summary>
    public static string? FindMatchingEntry(IReadOnlyList<string> entries, DisplayMode mode) =>
        entries.FirstOrDefault(entry => ParseMode(entry) == mode);

    public static PortLayout ParseDevice(byte[] listPayload, byte[] currentPayload)
    {
        var device = ParseDeviceList(listPayload);
        var modes = device.Modes
            .Select(ParseMode)
            .OfType<DisplayMode>()
            .Distinct()
            .ToArray();
        var current = ParseModeFromBytes(currentPayload);
        // PortLayout.Empty results only when there are no parsable modes and no current mode.
        // Otherwise one entry is built, even if one of the two is missing.
        if (modes.Length == 0 && current is null)
        {
            return PortLayout.Empty;
        }

        return new PortLayout(
            new SingleItemCollection<ConfigEntry>(new ConfigEntry(
                device.Id.ToString(CultureInfo.InvariantCulture),
                device.Name,
                current,
                modes,
                null,
                Array.Empty<string>())),
            false);
    }

    /// <summary>
    /// The name is measured in UTF-8 bytes and must stay under 32, so at least one zero byte
    /// follows it within bytes 12 to 43. The first four bytes hold the record's own size.
    /// </summary>
    public static byte[] BuildRecord(int typeCode, int id, string name)
    {
        var nameBytes = Encoding.UTF8.GetBytes(name);
        if (nameBytes.Length >= NameLength)
        {
            throw new ArgumentException(Resources.Messages.DisplayNameTooLong());
        }

        var record = new byte[RecordSize];
        BitConverter.GetBytes(RecordSize).CopyTo(record, 0);
        BitConverter.GetBytes(typeCode).CopyTo(record, TypeOffset);
        BitConverter.GetBytes(id).CopyTo(record, IdOffset);
        nameBytes.CopyTo(record, NameOffset);
        return record;
    }
}
