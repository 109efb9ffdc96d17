using System.Globalization;

namespace C;

public static class KeyClassifier
{
    /// <summary>The kind of a right name: the part before a trailing "_N" channel number, else the whole name.</summary>
    public static string Kind(string key)
    {
        int cut = key.LastIndexOf('_');
        return Channel(key) > 0 ? key[..cut] : key;
    }

    /// <summary>The channel number after the last '_' of a right name; 0 when there is none.</summary>
    public static int Channel(string key)
    {
        int cut = key.LastIndexOf('_');
        return cut > 0 && int.TryParse(key.AsSpan(cut + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int channel) ? channel : 0;
    }
}
