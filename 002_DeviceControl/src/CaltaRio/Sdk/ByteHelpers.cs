using Display;

namespace CaltaRio.Sdk;

/// <summary>
/// CameraSession2's names for the JSON values and setting names of its settings (GetChannelValue,
/// SetDeviceConfig): Display.CameraConfigConverter's.
/// </summary>
internal static class ByteHelpers
{
    public static string Combine(string wide, string plain) => CameraConfigConverter.PickNonEmpty(wide, plain);

    public static byte[] TruncateUtf8(string text, int limit) => CameraConfigConverter.TruncateUtf8(text, limit);

    public static (int[], int[]) SplitPairs(int[] sizes) => CameraConfigConverter.SplitAtMarker(sizes);

    /// <summary>Null when the request names no setting this session knows.</summary>
    public static string[]? SplitNames(string input) => CameraConfigConverter.GetFieldPaths(input);

    public static int ParseIndex(string input) => CameraConfigConverter.GetCodeIndex(input);
}
