using System;
using System.Runtime.InteropServices;

namespace DeviceControl;

/// <summary>Export shapes the session calls for which DeviceSession.Interop.cs / DeviceSession.Queries.cs declare none.</summary>
public sealed partial class DeviceSession : IPlaybackSource, IDisposable
{
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeQueryConfig(long session, int type, nint input, nint output, int timeout);

    /// <summary>Sets one init parameter of the legacy SDK from a fixed native buffer.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeSetInitParam(uint kind, nint buffer);
}
