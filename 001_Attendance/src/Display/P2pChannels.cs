/*
 * Reads a table of ten 33-byte name slots starting at offset 0 and a parallel array of four-byte
 * running flags starting at offset 332. SetChannelRunning writes one of those flags into a copy.
 */
namespace Display;

/// <summary>
/// Channel table of the peer-to-peer service: named slots and their running flags.
/// </summary>
public static class P2pChannels
{
    public const int MinPayloadLength = 2932;
    public const int ChannelSlotCount = 10;
    public const int ChannelNameLength = 33;
    public const int RunningFlagsOffset = 332;
    public const int RunningFlagValue = 1;
    public const int BaseIndex = 0;
    public const string P2pTag = "p2p";

    private const int FlagLength = 4;

    /// <summary>
    /// Buffers shorter than 2932 bytes give an empty list. Slot 3, for example, takes its name from
    /// bytes 99 to 131 and its flag from bytes 344 to 347. Any nonzero flag counts as running.
    /// Empty names are skipped, so the returned indices can have gaps.
    /// </summary>
    public static IReadOnlyList<ChannelInfo> ParseChannels(byte[] buffer)
    {
        if (buffer.Length < MinPayloadLength)
        {
            return [];
        }

        return Enumerable.Range(BaseIndex, ChannelSlotCount)
            .Select(index => (Index: index,
                              Name: SnapshotCodec.ReadTrimmedString(buffer, index * ChannelNameLength, ChannelNameLength)))
            .Where(item => item.Name.Length > 0)
            .Select(item => new ChannelInfo(item.Index,
                                            item.Name,
                                            BitConverter.ToInt32(buffer, RunningFlagsOffset + item.Index * FlagLength) != 0))
            .ToArray();
    }

    /// <summary>
    /// The first case-insensitive match wins. The nullable cast makes a missing name yield null
    /// instead of a default ChannelInfo.
    /// </summary>
    public static ChannelInfo? FindChannelByName(byte[] buffer, string name) =>
        ParseChannels(buffer)
            .Where(channel => channel.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            .Select(channel => (ChannelInfo?)channel)
            .FirstOrDefault();

    /// <summary>
    /// Returns a copy of the table with the running flag of one channel set to 1 or 0.
    /// </summary>
    public static byte[] SetChannelRunning(byte[] buffer, int index, bool enabled)
    {
        var updated = (byte[])buffer.Clone();
        // Writes the flag at 332 plus four times the index, the same place ParseChannels reads it.
        BitConverter.GetBytes(enabled ? 1 : 0).CopyTo(updated, RunningFlagsOffset + index * FlagLength);
        return updated;
    }

    public readonly record struct ChannelInfo(int Index, string Name, bool Running);
}
