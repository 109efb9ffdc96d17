using System.Runtime.InteropServices;

namespace CaltaRio.Sdk;

/// <summary>The XCloud LAN SDK's message callback (XCloudSDK_RegisterCallback).</summary>
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
internal delegate int NativeCallback(int sender, int message, int result, int param2, int param3, nint text, nint data, long sequence, int requestId, nint context, nint reserved);
