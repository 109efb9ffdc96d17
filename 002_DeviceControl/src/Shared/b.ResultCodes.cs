using System.Globalization;
using Resources;

namespace b;

/// <summary>Explains the device result codes the sessions name, from the code at the end of a failure text.</summary>
public static class ResultCodes
{
    private static readonly Dictionary<int, Func<string>> Known = new()
    {
        [70119] = Messages.NoRecordFound,
        [70208] = Messages.DeviceBusy,
        [70607] = Messages.pN,
    };

    public static string? Explain(string failure)
    {
        int start = failure.Length;
        while (start > 0 && char.IsAsciiDigit(failure[start - 1])) start--;
        return int.TryParse(failure.AsSpan(start), NumberStyles.None, CultureInfo.InvariantCulture, out int code) && Known.TryGetValue(code, out Func<string>? text) ? text() : null;
    }
}
