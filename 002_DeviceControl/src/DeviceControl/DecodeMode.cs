namespace DeviceControl
{
    /// <summary>Whether players bound to a window should ask their decoder for hardware decoding.</summary>
    internal static class DecodeMode
    {
        internal static volatile bool Wanted;
    }
}
