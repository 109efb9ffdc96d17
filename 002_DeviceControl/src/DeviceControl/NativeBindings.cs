/*
 * Calls optional configuration exports on loaded native libraries and skips any export that is
 * absent. Decoder2 calls ConfigureDecoder right after loading its library in the flagged mode.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Resources;

namespace DeviceControl;

internal static class NativeBindings
{
    public static void ConfigureLibraries(nint library, string directory)
    {
        InvokeExport<IntFunction>(library, Messages.Cs(), function => function(0));
        // The companion library in the directory is optional; when it loads, its own export gets
        // the same call with 0.
        if (NativeLibrary.TryLoad(Path.Combine(directory, Messages.CT()), out nint companion))
        {
            InvokeExport<IntFunction>(companion, Messages.Ct(), function => function(0));
        }
    }

    public static void ConfigureDecoder(nint library)
    {
        InvokeExport<IntAction>(library, Messages.CU(), action => action(1));
    }

    /// <summary>
    /// Return values from the native calls are ignored.
    /// </summary>
    private static void InvokeExport<T>(nint library, string name, Action<T> invoke) where T : Delegate
    {
        if (NativeLibrary.TryGetExport(library, name, out nint address))
        {
            invoke(Marshal.GetDelegateForFunctionPointer<T>(address));
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int IntFunction(int value);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void IntAction(int value);
}
