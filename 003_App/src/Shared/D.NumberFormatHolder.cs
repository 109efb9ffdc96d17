using System.Globalization;

namespace D;

/// <summary>The number format the program shows numbers in (counts, percentages, scores): the invariant one.</summary>
internal static class NumberFormatHolder
{
    internal static NumberFormatInfo NumberFormatInfo => CultureInfo.InvariantCulture.NumberFormat;

    internal static IFormatProvider Provider => NumberFormatInfo;

    /// <summary>The value in the given .NET number format.</summary>
    internal static string Format(double value, string format) => value.ToString(format, NumberFormatInfo);
}
