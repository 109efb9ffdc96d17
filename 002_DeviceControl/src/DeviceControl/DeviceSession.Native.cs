using System;
using System.Runtime.InteropServices;

namespace DeviceControl;

/// <summary>Export shapes the session calls for which Camera.cs / DeviceSession.9.cs declare none.</summary>
public sealed partial class DeviceSession : IPlaybackSource, IDisposable
{
    /// <summary>Any export taking a 32-bit legacy handle (player port, playback, talk, logout).</summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeIntCall(int handle);

    /// <summary>Any export taking a 64-bit handle of the new API (playback, export, talk, search).</summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeHandleCall(long handle);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeQueryConfig(long session, int type, nint input, nint output, int timeout);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int tp(uint kind, nint buffer);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int PtzControlV2(long session, int channel, int command, int first, int second, int third, int stop);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int PtzPresetControl(int handle, int channel, uint command, uint preset);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int PtzPresetControlByHandle(int handle, uint command, uint preset);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int LastErrorGetter();

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int DeviceTimeGetter(long session, ref TimeFields time, int timeout);
}
