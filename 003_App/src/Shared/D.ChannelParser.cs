using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Localization;

namespace D;

/// <summary>
/// Reads the SDK worker's reply lines, the channel number of a channel token, and the paths of the
/// files the worker writes under the data root.
/// </summary>
internal static class ChannelParser
{
    /// <summary>One JSON line of the reader as <typeparamref name="T"/>; default at the end of the stream.</summary>
    public static T? ReadLine<T>(TextReader reader)
    {
        string? line = reader.ReadLine();
        return line == null ? default : JsonSerializer.Deserialize<T>(line);
    }

    /// <summary>
    /// The channel number of a token (prefix, number, separator, stream label) and whether it names
    /// the sub stream. Throws ArgumentException when the token has no number in 1..max.
    /// </summary>
    public static (int Channel, bool SubStream) ParseChannelToken(string token, int max)
    {
        string digits = new string(token.SkipWhile(c => !char.IsAsciiDigit(c)).TakeWhile(char.IsAsciiDigit).ToArray());
        if (!int.TryParse(digits, out int channel) || channel < 1 || channel > max)
            throw new ArgumentOutOfRangeException(nameof(token), token, null);
        return (channel, token.EndsWith(StringTable.SubStreamLabel(), StringComparison.Ordinal));
    }

    public static (int Channel, bool SubStream) Parse(string token, int max) => ParseChannelToken(token, max);

    public static (int Channel, bool SubStream) ProfileIndex(string token, int max) => ParseChannelToken(token, max);

    /// <summary>The path of a file the worker writes under the data root, by its name.</summary>
    public static string CombinePath(string root, string name) => Path.Combine(root, name);

    /// <summary>
    /// The file the worker wrote for <paramref name="key"/>: the key itself, or the key with the
    /// extension the worker gave it.
    /// </summary>
    public static string ResolvePath(string root, string key)
    {
        string path = Path.Combine(root, key);
        if (File.Exists(path)) return path;
        return Directory.EnumerateFiles(Path.GetDirectoryName(path)!, Path.GetFileName(path) + ".*").FirstOrDefault()
            ?? throw new FileNotFoundException(null, path);
    }
}
