using System.Globalization;

namespace Devices;

public static class SizeFormatter
{
    /// <summary>
    /// A fixed culture keeps output the same on every machine, so 1234.5 with "N1" is always
    /// "1,234.5".
    /// </summary>
    public static readonly CultureInfo Culture = CultureInfo.GetCultureInfo(Resources.Messages.jc() /* en-US */);

    /// <summary>Number with a max fraction count.</summary>
    public static string FormatNumber(double value, string format = "0.#")
        => value.ToString(format, Culture);

    public static string FormatInteger(long value)
        => value.ToString(Resources.Messages.Jq() /* N0 */, Culture);

    /// <summary>Number in the given format followed by a fixed suffix.</summary>
    public static string FormatWithSuffix(double value, string format = "0")
        => value.ToString(format, Culture) + Resources.Messages.aMH();

    /// <summary>Size with a unit picked by magnitude.</summary>
    public static string FormatBytes(double value)
    {
        // 1048576 is 1024 × 1024, so 1572864 formats as "1.5" plus the suffix.
        if (value >= 1048576 /* 1 MB */)
            return (value / 1024 / 1024).ToString(Resources.Messages.XM() /* N1 */, Culture) + Resources.Messages.aMh();
        if (value >= 1024 /* 1 KB */)
            return (value / 1024).ToString(Resources.Messages.kP() /* N1 */, Culture) + Resources.Messages.afi();
        return value.ToString(Resources.Messages.C() /* N0 */, Culture) + Resources.Messages.aMI();
    }

    public static string FormatMegabytes(double value)
        => FormatBytes(value * 1024.0 * 1024.0);
}
