namespace CaltaRio.Sdk;

/// <summary>
/// The platform application block (GetPlatformApp 1, 2932 bytes): a count, then 48-byte entries of
/// a 40-byte name and a running flag. SetPlatformApp 0 takes (index, running).
/// </summary>
internal static class RunStateCodec
{
    internal sealed record RunState(bool Running, int Index);

    public static IEnumerable<(string, RunState)> All(byte[] block)
    {
        int count = Math.Clamp(BitConverter.ToInt32(block, 0), 0, (block.Length - 4) / 48);
        for (int index = 0; index < count; index++)
            yield return (CameraSession2.CString(block, 4 + index * 48, 40), new RunState(BitConverter.ToInt32(block, 44 + index * 48) != 0, index));
    }

    /// <summary>Null when the block lists no application of that name.</summary>
    public static RunState? A(byte[] block, string name) => All(block).Where(entry => entry.Item1 == name).Select(entry => entry.Item2).FirstOrDefault();

    public static byte[] A(byte[] block, int index, bool running)
    {
        byte[] request = new byte[8];
        BitConverter.GetBytes(index).CopyTo(request, 0);
        BitConverter.GetBytes(running ? 1 : 0).CopyTo(request, 4);
        return request;
    }
}
