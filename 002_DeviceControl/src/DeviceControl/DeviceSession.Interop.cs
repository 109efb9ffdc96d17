/*
 * Declares the native delegate signatures and struct layouts that DeviceSession uses to call an
 * unmanaged library through function pointers, along with a small DeviceState value. Each delegate
 * type describes one native entry point or callback. The structs are the blocks those calls read
 * or fill, passed by ref so the marshaler copies them to native memory in field order and back
 * after the call. Session handles travel as long and many per-channel or per-stream handles as
 * int, so each call must get the width its own delegate declares. DeviceState is separate from the
 * interop types and turns a state code plus two strings into one display value.
 */
using System;
using System.Runtime.InteropServices;

namespace DeviceControl;

public sealed partial class DeviceSession : IPlaybackSource, IDisposable {
	/// <summary>
	/// Sequential layout applies even without a StructLayout attribute, because that is the C#
	/// default for structs. The two TimeFields values are embedded inline rather than referenced,
	/// so the struct's native size grows with TimeFields.
	/// </summary>
	private struct RangeRequest {
		public uint Flags;
		public int RangeCount;
		public TimeFields StartRange;
		public TimeFields EndRange;
	}

	/// <summary>
	/// Winapi selects the platform's default unmanaged calling convention. The delegate's parameter
	/// order and widths must match the native function exactly, or the stack and the returned value
	/// are corrupted.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeFetchBlock(long session, int channel, nint buffer, int length, nint user, int timeout);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeChannelCall(int channel, nint data);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeIoControl(long session, uint code, int channel, nint buffer, uint length, ref uint returned, int timeout);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativePtzCommand(int channel, int command, uint first, uint second, uint third, uint fourth);

	/// <summary>
	/// RequestBlock and ResponseBlock contain managed arrays, so they are not blittable. Each call
	/// copies both structs into native memory and copies them back afterwards, which lets native
	/// writes to either block reach the caller.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeExchange(int handle, ref RequestBlock request, ref ResponseBlock response);

	/// <summary>
	/// Fields are laid out in declaration order with natural alignment. On a 64-bit process each
	/// nint is 8 bytes, so padding follows Version and Length; the byte offsets of later fields
	/// therefore differ between 32-bit and 64-bit processes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct ResponseBlock {
		internal uint Version;
		internal nint Data;
		internal uint Length;
		internal uint MaxLength;
		internal nint Context;
		internal uint Options;
		internal nint Tag;
		internal byte Kind;
		/// <summary>
		/// Kind plus the 23-byte Label fill 24 bytes. Label must be assigned an array of at least
		/// 23 elements before a call, because a shorter embedded array is rejected at marshal time.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 23)]
		internal byte[] Label;
	}

	/// <summary>
	/// Range is a delegate field that is marshaled as a native function pointer. The delegate
	/// instance has to stay referenced from managed code for as long as native code may invoke it;
	/// otherwise the garbage collector can reclaim it and the pointer dangles.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct OpenRequest {
		public uint Size;
		public int Depth;
		public RangeProvider Range;
		public nint Handle;
	}

	private struct CountRequest {
		public uint Size;
		public int Total;
	}

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate long NativeOpenRequest(long session, ref OpenRequest request, ref RequestOptions options, int timeout);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeControlRequest(long session, ref ControlRequest request, ref RequestOptions options, int timeout);

	/// <summary>
	/// The byte[] arguments are passed as pointers to their first element. The lengths are sent
	/// separately, so inputLength and outputLength must not exceed the actual array sizes. The
	/// returned argument is a raw pointer that the caller must point at writable memory.
	/// </summary>
	private delegate int NativeExchangeBuffers(long session, byte[] input, uint inputLength, byte[] output, uint outputLength, nint returned, int timeout);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeChannelRead(int channel, nint buffer);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeQueryRecords(long session, ref RecordQuery query, nint buffer, int length, ref int count, int timeout);

	private struct NativeRequestParams {
		internal uint Flags;
	}

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeUpgradePoll(int handle);

	/// <summary>
	/// The native side calls back with progress counters as 64-bit values. The five arguments are
	/// passed through unchanged, so done and total come back in whatever units the native library
	/// uses.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate void ProgressNotifier(long handle, long done, long total, long state, nint user);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeFileUploadEnd(long handle);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate void TimerCallbackHandler(int handle, nint data, nint user);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeChannelWrite(int channel, nint data);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeReadChannelData(long session, int channel, nint buffer, nint length, int timeout);

	[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
	private delegate int NativeChannelTextCall(long session, int channel, string text, nint buffer, int length);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeConfigTransfer(int handle, uint command, uint channel, nint input, uint inputLength, nint output, nint returned, uint outputLength);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate void NativeCleanup();

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate void NativeSetOption(int option, int value);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeInitialize(uint flags, nint user);

	/// <summary>
	/// The name string is converted to a null-terminated ANSI string for the call. [Out] on the
	/// buffer means the bytes written natively are copied back into the array, and the count comes
	/// back through returned. length should equal buffer.Length so native code stays inside the
	/// array.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
	private delegate int NativeGetConfig(long session, string name, int channel, [Out] byte[] buffer, int length, ref int returned, int timeout);

	[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
	private delegate int NativeEncode(string text, byte[] output, nint input, int length, nint user);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int DeviceIoctl(int handle, uint code, int channel, nint buffer, int length, ref uint returned);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int PtzControlV2(long session, int channel, int command, int first, int second, int third, int stop);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int PtzPresetControl(int handle, int channel, uint command, uint preset);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeSendReceive(int handle, uint command, nint input, uint inputLength, nint output, uint outputLength);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeSetTime(long session, ref TimeFields time);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeStopPreview(int handle);

	/// <summary>
	/// Takes start and end times by reference and a callback that native code invokes later. The
	/// NativeRequestCallback instance passed here must be kept alive by the caller for as long as
	/// playback can still raise callbacks.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
	private delegate long NativeStartPlayback(long session, int channel, int stream, ref TimeFields start, ref TimeFields end, string path, NativeRequestCallback callback, nint user, nint window, nint reserved, int flags, nint context);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeIntCall(int handle);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeSeekRange(int handle, int command, uint value, ref TimeFields start, ref TimeFields end);

	[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
	private delegate long NativeLogin(string address, ushort port, string user, string password, int mode, nint info, nint reserved, ref int error);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeHandleCall(long handle);

	/// <summary>
	/// The callback argument becomes a function pointer held by native code. The same lifetime rule
	/// applies as for other callbacks: keep the NativeDeviceFound delegate referenced until
	/// discovery is stopped.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
	private delegate long NativeStartDiscovery(NativeDeviceFound callback, nint user, string filter);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate void NativeDeviceFound(nint device, nint user);

	[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
	private delegate int NativeWriteText(nint handle, nint buffer, int length, string text);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeStopTalk(int handle);

	[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
	private delegate int NativeSendText(long session, string text);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate void NativeMessageCallback(int handle, uint type, nint data, uint length, nint user);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeSetChannelData(long session, int channel, nint buffer, int length, nint user);

	[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
	private delegate int NativeDownloadByTime(long session, int channel, int stream, ref TimeFields time, string path, nint user, int flags);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int TimeRangeQuery(int handle, uint channel, byte[] start, byte[] end);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeInit();

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeBind(nint handle, nint user);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeSetTimeouts(uint connectTimeout, uint retryCount);

	[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
	private delegate int NativeGetConfigEx(long session, string name, int channel, [Out] byte[] buffer, int length, ref int returned, int timeout, nint user);

	[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
	private delegate int NativeSetConfig(long session, string name, int channel, byte[] buffer, int length, ref int error, ref int restart, int timeout);

	[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
	private delegate int NativeDecode(string text, nint output, int length, byte[] buffer, int bufferLength);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeSetCommand(int handle, uint command, int channel, nint buffer, int length);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativePtzMove(int handle, int channel, uint command, uint speed, uint stop);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int PtzPresetControlByHandle(int handle, uint command, uint preset);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int DeviceTimeGetter(long session, ref TimeFields time, int timeout);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeReboot(long session);

	/// <summary>
	/// RequestKind is marshaled as its underlying integer type. Its declared base type must
	/// therefore match the width native code pushes for that argument.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate void NativeRequestCallback(long handle, int type, int channel, int length, RequestKind kind, nint user);

	[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
	private delegate int NativeOpenRecord(int handle, string path, ref NativeRecordHeader header);

	[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
	private delegate int NativeFindFiles(long session, int channel, int type, ref TimeFields start, ref TimeFields end, string filter, nint buffer, int length, ref int count, int offset, int timeout);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeChannelInfo(int channel, nint info);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeConnect(ref ConnectionConfig config, nint user);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate long NativeCreateSession(nint config, nint user);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate void NativeSessionCallback(long session, nint data, nint user);

	[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
	private delegate int NativeScan(nint handle, NativeDeviceFound callback, nint user, string address, int timeout);

	[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
	private delegate int NativeReadAdapter(nint handle, int index, ref int length, string name, nint buffer);

	[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
	private delegate int NativeSetString(int handle, uint key, string value);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate void NativeNotifyCallback(long session, int type, nint data, int length, int status, nint user);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate void NativeCompletionCallback(int handle, uint type, nint data, uint length, nint user);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate void NativeIdleCallback(long session, uint type, uint value, nint user);

	/// <summary>
	/// All field sizes are multiples of 4, so no padding is inserted. The native size is 4 + 256 +
	/// 4 + 64 + 4 + 4 + 4096 + 32 = 4464 bytes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct CredentialBlock {
		public int Version;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256, ArraySubType = UnmanagedType.U1)]
		public byte[] Key;
		public int Flags;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64, ArraySubType = UnmanagedType.U1)]
		public byte[] Salt;
		public int Limit;
		public int Timeout;
		/// <summary>
		/// Key, Salt, Payload and Checksum must each hold at least their SizeConst element count
		/// before marshaling. Arrays of exactly 256, 64, 4096 and 32 bytes keep the layout
		/// predictable.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4096, ArraySubType = UnmanagedType.U1)]
		public byte[] Payload;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32, ArraySubType = UnmanagedType.U1)]
		public byte[] Checksum;
	}

	/// <summary>
	/// This is a large by-value block. Columns alone is 256 ints (1024 bytes), Slots is 128 ints
	/// (512 bytes), and Payload adds 26624 bytes. Passing it by ref copies the whole block in both
	/// directions, so the cost grows with these sizes.
	/// </summary>
	private struct DeviceSnapshot {
		public uint Size;
		public int ItemCount;
		public TimeFields Primary;
		public TimeFields Secondary;
		public uint Capacity;
		public byte Enabled;
		public byte Visible;
		public byte Locked;
		public byte Hidden;
		public uint Revision;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
		public byte[] Description;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
		public int[] Columns;
		public int Rows;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
		public int[] Slots;
		public int SlotCount;
		public uint Stamp;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
		public byte[] Signature;
		public int Offset;
		public int Width;
		public int Height;
		/// <summary>
		/// Every array field here, including Description, Columns, Slots, Signature and Payload,
		/// must be allocated to at least its SizeConst length before the struct is marshaled.
		/// Leaving one unset or short prevents the call from being made.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 26624)]
		public byte[] Payload;
	}

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate long NativeOpenStream(long session, int channel, nint window, nint user, int flags);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeCloseStream(long handle);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeReadStream(int handle, nint buffer, nint length);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeGetStreamStats(int handle, int channel, ref uint first, ref uint second, ref uint third, ref uint fourth);

	[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
	private delegate int NativeGetParameter(long session, string name, int channel, [Out] byte[] buffer, int length, ref int returned, int timeout);

	/// <summary>
	/// Size (4 bytes) is followed by Handle, which lands at offset 8 on a 64-bit process and at
	/// offset 4 on a 32-bit process. The four single-byte fields pack together before Code, so Code
	/// starts on a 4-byte boundary without extra padding.
	/// </summary>
	private struct RequestBlock {
		internal uint Size;
		internal nint Handle;
		internal uint Flags;
		internal nint Context;
		internal uint Reserved;
		internal uint Status;
		internal byte Kind;
		internal byte Priority;
		internal byte Severity;
		internal byte Category;
		internal uint Code;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
		internal byte[] Data;
	}

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate void RangeProvider(long handle, nint data, int length, nint user);

	private struct ControlRequest {
		public uint Size;
		public int Code;
		public int Result;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct RequestOptions {
		public uint Flags;
	}

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeCloseRequest(long handle);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeCountRequest(long session, ref CountRequest request, ref RequestOptions options, int timeout);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeSearchRange(int handle, int channel, uint type, uint flags, ref TimeFields start, ref TimeFields end, int timeout);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeStopSearch(int handle);

	/// <summary>
	/// DateParts values are embedded inline. The native size of this struct therefore depends on
	/// DateParts, so that type's layout must stay in step with the native definition.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct RecordQuery {
		internal int Index;
		internal DateParts Source;
		internal DateParts Target;
		internal int Offset;
		internal int Length;
		internal byte Kind;
		/// <summary>
		/// The three bytes after Kind are explicit padding that puts Id5 on a 4-byte boundary, the
		/// same place natural alignment would put it. Removing Padding keeps the offsets unchanged
		/// only while Kind stays a single byte.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.U1)]
		internal byte[] Padding;
		internal uint Id5;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 40, ArraySubType = UnmanagedType.U1)]
		internal byte[] Attributes;
	}

	[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
	private delegate int NativeUpgradeStart(uint handle, uint type, string path, nint user, uint flags);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeFormatDisk(int disk);

	/// <summary>
	/// Returns a long handle for the upload and reports progress through the ProgressNotifier. That
	/// delegate must remain referenced until native code stops calling it.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
	private delegate long NativeFileUploadStart(long session, int type, string path, ProgressNotifier progress, nint user);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeDeviceRequest(long session, ref NativeRequestParams input, ref NativeRequestParams output, int timeout);

	/// <summary>
	/// TimerCallbackHandler is handed to native code as a function pointer. The data array is
	/// passed as a pointer to its first byte without a separate length, so native code decides how
	/// much of it to read.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeCallbackRegister(int handle, byte[] data, TimerCallbackHandler callback, nint user);

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate int NativeChannelNotify(int channel, nint data);
}

/// <summary>
/// Models a device entry through a state code, a port number and two strings. Model and Serial
/// should be non-null, because Running reads their Length whenever State is 2.
/// </summary>
internal readonly record struct DeviceState(int State, int PoePort, string Model, string Serial) {
	/// <summary>
	/// When State is 2, Running returns Serial if it is non-empty, else Model if that is non-empty,
	/// else null; any other State returns null. For example, (2, 0, "X", "") yields "X", (2, 0,
	/// "X", "Y") yields "Y", and (1, 0, "X", "Y") yields null.
	/// </summary>
	public string Running => State == 2 ? (Serial.Length > 0 ? Serial : (Model.Length > 0 ? Model : null)) : null;
}
