using System.Runtime.InteropServices;
using Resources;

namespace DeviceControl
{
    /// <summary>
    /// The on-screen information layer of the decoder libraries: Show is the wanted state for all
    /// players; ApplyTraceLevels pushes it to one decoder port when it differs from what that port
    /// last got, or always when force is set.
    /// </summary>
    internal static class TraceBridge
    {
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int OverlaySetter(int port, int enabled);

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<(nint, int), bool> Applied = new();

        internal static volatile bool Show;

        internal static bool ApplyTraceLevels(nint library, int port, bool force)
        {
            bool wanted = Show;
            if (!force && Applied.TryGetValue((library, port), out bool current) && current == wanted) return true;
            if (library == 0 || !NativeLibrary.TryGetExport(library, Messages.TraceLevelExport(), out nint export)) return false;
            bool ok = Marshal.GetDelegateForFunctionPointer<OverlaySetter>(export)(port, wanted ? 1 : 0) != 0;
            if (ok) Applied[(library, port)] = wanted;
            return ok;
        }
    }
}
