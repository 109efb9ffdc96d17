/*
 * Gathers the fixed values, the shared and per-session state, and the native entry points that a
 * camera session uses to reach a device. NVSSDK.dll handles logon, configuration, live streams,
 * recordings, logs and talk. PlaySdkM4.dll plays local files, and kernel32/user32 supply DLL
 * search paths and a Win32 message window. Most NVSSDK calls are keyed by an int logon id. Stream,
 * capture and download calls use a uint connection id, which StartRecv and NetFileDownload write
 * back by reference. File-player calls take an int player id. Each extern binds only when first
 * called, so a missing DLL or export shows up at that call, not at load time.
 */
using CaltaRio.Core;
using DeviceControl;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace CaltaRio.Sdk;

/// <summary>
/// 通过 NVSSDK.dll 与 PlaySdkM4.dll 访问设备的会话
/// </summary>
public sealed partial class CameraSession2 : IPlaybackSource, IDisposable
{
    #region 常量

    /// <summary>
    /// Private const values are copied into every use at compile time, so editing one changes all
    /// uses in every part of this partial class on the next build.
    /// </summary>
    private const int BufferLength = 240;
    private const int ConnectTimeoutSeconds = 10;
    private const int ReconnectAttempts = 10;
    private const int MaxUserSlots = 10;
    private const int ChannelNameLength = 20;
    private const int HeartbeatSeconds = 5;
    private const string DefaultAdminUser = "Admin";

    /// <summary>
    /// These are byte-layout values. The size constants give record lengths, IntByteSize is the
    /// width of one 32-bit field, and the offsets step by that width: 36 + 4 = 40, 40 + 4 = 44, 44
    /// + 4 = 48. Moving one offset without the others breaks that spacing, and the last field ends
    /// at 48 + 4 = 52, inside the 116-byte DeviceInfoSize.
    /// </summary>
    private const int UserEntrySize = 12;
    private const int DeviceInfoSize = 116;
    private const int IntByteSize = 4;
    private const int SerialFieldOffset = 36;
    private const int NameFieldOffset = 40;
    private const int PortFieldOffset = 44;
    private const int FlagsFieldOffset = 48;
    private const int ProtocolVersion = 2;

    /// <summary>
    /// This holds the same text as the DllImport attributes below. Those attributes spell the
    /// literal out themselves, so changing this constant alone does not redirect any import.
    /// </summary>
    private const string NvsSdkLibrary = "NVSSDK.dll";
    private const int SuccessCode = 0;
    private const int CommandHeaderLength = 4;
    private const int ChannelCapacity = 5;
    /// <summary>
    /// This is int.MaxValue, 2,147,483,647, the largest value an int parameter can carry. Adding
    /// anything to it in checked code throws, and in unchecked code it wraps to a negative number.
    /// </summary>
    private const int InfiniteTimeout = int.MaxValue;
    private const int PacketHeaderSize = 8;
    private const int StatusPollCode = 9;
    private const int VideoCodecId = 18;
    private const int AudioCodecId = 19;
    private const int StreamQualityCode = 20;
    private const int OsdTextLimit = 29;
    private const int ChannelMaskValue = 181;
    private const int SecondaryStreamIndex = 2;
    private const int ThumbnailIndex = 8;
    private const int SnapshotCode = 9;
    private const int MotionGridSize = 222;
    private const int AlarmLinkMask = 129;
    private const int RecordPlanSlots = 186;
    private const int LegacyTimeoutMs = 291;
    /// <summary>
    /// These are compared as plain ints, so only the numeric value matters, not the constant's
    /// name.
    /// </summary>
    private const int PlayStoppedState = 0;
    private const int PlayPlayingState = 1;

    #endregion

    #region 请求码常量
    private const int PlayPausedState = 1;
    /// <summary>
    /// The speed values rise from 3 to 7 to 10, so a step count can be checked against
    /// PlaySpeedLimit with a plain comparison.
    /// </summary>
    private const int PlaySpeedNormal = 3;
    private const int PlaySpeedFast = 7;
    private const int PlaySpeedLimit = 10;
    private const int RecordIdleState = 1;
    private const int RecordActiveState = 4;
    private const int RecordPendingState = 10;
    private const int ChannelEnabledState = 1;
    private const int ChannelDisabledState = 2;
    private const int SensorFlipMode = 3;
    private const int SensorMirrorMode = 4;
    private const int DenoiseLevelOn = 5;
    private const int DenoiseLevelOff = 6;
    private const int MotionEnabledFlag = 7;
    private const int MotionDisabledFlag = 8;
    private const int LinkageLimit = 10;
    private const int LinkageExtended = 11;
    private const int ChannelTypeAnalog = 32;
    private const int ChannelTypeDigital = 34;
    private const int MaxVideoSizeIndex = 61;
    private const int VideoLostDelay = 25;
    private const int ExceptionTimeoutSeconds = 28;
    private const int CoverAreaLimit = 37;
    #endregion

    #region 静态状态
    /// <summary>
    /// Static fields belong to the class, not to a session. Every CameraSession2 instance in the
    /// process reads and overwrites the same counters, error code and handles.
    /// </summary>
    private static int sessionCounter;
    private static int channelCounter;
    private static int lastErrorCode;
    private static int retryCounter;
    private static int playerHandle;
    private static int recordHandle;
    /// <summary>
    /// A pointer-sized window handle, 4 bytes in a 32-bit process and 8 in a 64-bit one. Being
    /// static, it is a single handle for the whole process.
    /// </summary>
    private static nint nativeWindowHandle;
    #endregion

    private const uint ReleaseStampA = 2025u;
    private const uint ReleaseStampB = 91934u;
    private const uint ReleaseStampC = 91935u;
    /// <summary>
    /// A readonly field can be set only in a constructor or initializer, so the link to the parent
    /// session stays fixed for this instance's lifetime.
    /// </summary>
    private readonly CameraSession2 parent;
    private readonly string deviceAddress;
    private bool isLoggedOn;
    /// <summary>
    /// Null here means no id is held, which is different from an id of 0.
    /// </summary>
    private uint? pendingUserId;
    /// <summary>
    /// Tick counts are kept as long so they do not wrap the way a 32-bit counter would over long
    /// uptimes.
    /// </summary>
    private long loginStartTicks;
    /// <summary>
    /// This is a uint, the same type as the connection id used by StartRecv, StopRecv, StartPlay
    /// and the download calls. It is not the int player id used by the TC_ functions.
    /// </summary>
    private uint playbackHandle;
    private long lastActivityTicks;
    /// <summary>
    /// This is an int, matching the logonId parameter taken by most NVSSDK imports below.
    /// </summary>
    private int loginHandle;
    private int channelNumber;
    private MessageWindow status;
    private CameraSession2 childClient;
    private Task keepAliveTask;
    private int alarmCount;
    private bool isPlaying;
    private DateTime lastSeen;
    /// <summary>
    /// System.Threading.Timer runs its callback on thread-pool threads. Any field the callback
    /// touches can therefore be read or written at the same time as calls from other threads.
    /// </summary>
    private System.Threading.Timer heartbeatTimer;
    /// <summary>
    /// This repeats the DLL name used literally by the TC_ imports; changing it does not rebind
    /// them.
    /// </summary>
    private const string PlaySdkLibrary = "PlaySdkM4.dll";
    /// <summary>
    /// The intervals are in seconds. DisconnectSeconds of 120 equals eight 15-second keep-alive
    /// periods, or two 60-second polls.
    /// </summary>
    private const int KeepAliveSeconds = 15;
    private const int PollSeconds = 60;
    private const int DisconnectSeconds = 120;
    private const int NoneState = 0;
    private const int StartupFlagA = 8;
    private PlaybackSession playState;
    private const int FrameBufferLimit = 160;
    private const int ChannelMaskLegacy = 27;
    private const int LargeFrameLimit = 844;
    private const int StreamRetryLimit = 23;
    private const int BitrateLimit = 125;
    private const int DefaultChannelState = 0;
    private const int ActiveChannelState = 1;
    private int streamIndex;
    private int videoIndex;
    /// <summary>
    /// The paths have no leading slash, so they resolve relative to whatever base address they are
    /// joined with.
    /// </summary>
    private const string TimeSyncPath = "ISAPI/System/time";
    private const string PlatformInfoPath = "CGI/System/Platform";
    private const string RecordingFailurePath = "ISAPI/Event/triggers/recordingfailure";
    private const string OnvifProtocol = "onvif";
    private const string TiandyProtocol = "tiandy";
    private XmlApiClient configStore;
    /// <summary>
    /// This is an int, the same type GetDevType writes through its ref parameter.
    /// </summary>
    private int deviceType;

    /// <summary>
    /// The count is written straight into the caller's variable through the ref argument.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetUserNum")]
    private static extern int GetUserNum(int logonId, ref int userCount);

    /// <summary>
    /// The name and password arrays are output buffers with no length argument. The caller must
    /// allocate them large enough for whatever the native side writes. A single-element int passed
    /// by ref receives the authority value.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetUserInfo")]
    private static extern int GetUserInfo(int logonId, int index, byte[] userName, byte[] password, ref int authority);

    /// <summary>
    /// With CharSet.Ansi, strings are converted to the system ANSI code page before the call.
    /// Characters outside that code page do not round-trip.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_AddUser", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    private static extern int AddUser(int logonId, string userName, string password, int authority);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_DelUser", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    private static extern int DelUser(int logonId, string userName);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_ModifyPwd", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    private static extern int ModifyPwd(int logonId, string userName, string password);

    /// <summary>
    /// The query arrives as a prebuilt byte block, so its layout must already match what the native
    /// side expects.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_NetLogQuery")]
    private static extern int NetLogQuery(int logonId, byte[] query);

    /// <summary>
    /// The call fills two counts through separate ref arguments, a total and a current value.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_NetLogGetLogCount")]
    private static extern int NetLogGetLogCount(int logonId, ref int totalCount, ref int currentCount);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_NetLogGetLogfile")]
    private static extern int NetLogGetLogfile(int logonId, int index, byte[] logBuffer);

    /// <summary>
    /// Unlike GetLanParam or GetVideoPara, this call passes an explicit size alongside the buffer,
    /// so the native side is told how many bytes it may use.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_NetFileGetDiskInfoEx")]
    private static extern int NetFileGetDiskInfoEx(int logonId, byte[] diskInfo, int size);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_DiskFormat")]
    private static extern int DiskFormat(int logonId, int diskNo, int fsType);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_Reboot")]
    private static extern int Reboot(int logonId);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_DefaultParaEx")]
    private static extern int DefaultParaEx(int logonId, int mode);

    /// <summary>
    /// CharSet affects only the string argument. The byte[] authority buffer is passed as raw
    /// bytes, limited by the size argument.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetUserAuthority", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    private static extern int GetUserAuthority(int logonId, string userName, byte[] authority, int size);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_ModifyUserAuthority", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    private static extern int ModifyUserAuthority(int logonId, string userName, byte[] authority, int size);

    /// <summary>
    /// The command argument chooses which block is read or written. The getter and setter share the
    /// same parameter order.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetPlatformApp")]
    private static extern int GetPlatformApp(int logonId, int command, byte[] buffer, int size);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetPlatformApp")]
    private static extern int SetPlatformApp(int logonId, int command, byte[] buffer, int size);

    /// <summary>
    /// Each ushort[] is used as a one-element output slot holding a 16-bit unsigned port, so the
    /// values range from 0 to 65535.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetDeviceID")]
    private static extern int GetDeviceID(int logonId, byte[] deviceId, byte[] serverIp, ushort[] serverPort, byte[] extra, ushort[] extraPort);

    /// <summary>
    /// The Ex variants exchange a sized byte buffer. GetHDCamer and SetHDCamer further down
    /// exchange a single int value for the same channel and type pair.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetHDCamerEx")]
    private static extern int GetHDCamerEx(int logonId, int channel, int type, byte[] buffer, int size);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetHDCamerEx")]
    private static extern int SetHDCamerEx(int logonId, int channel, int type, byte[] buffer, int size);

    /// <summary>
    /// No size is passed, so the buffer must be at least as large as the native structure written
    /// into it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetLanParam")]
    private static extern int GetLanParam(int logonId, int lanNo, byte[] buffer);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetLanParam")]
    private static extern int SetLanParam(int logonId, int lanNo, byte[] buffer);

    /// <summary>
    /// Every output here is an array. The byte arrays take the text fields, and the one-element int
    /// arrays take the port and enable flag.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetDDNSPara")]
    private static extern int GetDDNSPara(int logonId, byte[] userName, byte[] password, byte[] nvsName, byte[] domain, int[] port, int[] enable);

    /// <summary>
    /// No CharSet is given, and DllImport defaults to Ansi in C#. These strings are therefore
    /// marshalled the same way as in the imports explicitly marked Ansi.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetDDNSPara")]
    private static extern int SetDDNSPara(int logonId, string userName, string password, string nvsName, string domain, int port, int enable);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetEmailAlarmEx")]
    private static extern int GetEmailAlarmEx(int logonId, byte[] buffer, int size);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetEmailAlarmEx")]
    private static extern int SetEmailAlarmEx(int logonId, byte[] buffer, int size);

    /// <summary>
    /// The getter returns interval, hour and minute through one-element arrays, while the setter
    /// takes the same three values as plain ints.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetDeviceTimerReboot")]
    private static extern int GetDeviceTimerReboot(int logonId, int[] interval, int[] hour, int[] minute);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetDeviceTimerReboot")]
    private static extern int SetDeviceTimerReboot(int logonId, int interval, int hour, int minute);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_NetFileGetChannelParam")]
    private static extern int NetFileGetChannelParam(int logonId, int channel, int type, byte[] buffer);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_NetFileSetChannelParam")]
    private static extern int NetFileSetChannelParam(int logonId, int channel, int type, byte[] buffer);

    /// <summary>
    /// The four one-element arrays work as output slots, in the same order the setter below takes
    /// its plain int arguments.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_NetFileGetRecordRule")]
    private static extern int NetFileGetRecordRule(int logonId, int[] recordFileLength, int[] preRecordTime, int[] delayTime, int[] coverMode);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_NetFileSetRecordRule")]
    private static extern int NetFileSetRecordRule(int logonId, int recordFileLength, int preRecordTime, int delayTime, int coverMode);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_NetFileGetRecordState")]
    private static extern int NetFileGetRecordState(int logonId, int channel, int[] state);

    /// <summary>
    /// The state value is passed through as given. The record-state constants above are the values
    /// the rest of the class has for it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_NetFileManualRecord")]
    private static extern int NetFileManualRecord(int logonId, int channel, int state);

    /// <summary>
    /// nint elements are pointer-sized, so the schedule array's byte layout differs between 32-bit
    /// and 64-bit processes.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_NetFileGetTaskSchedule")]
    private static extern int NetFileGetTaskSchedule(int logonId, int channel, int weekday, nint[] schedule);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_NetFileSetTaskSchedule")]
    private static extern int NetFileSetTaskSchedule(int logonId, int channel, int weekday, nint[] schedule);

    /// <summary>
    /// The argument order differs between getter and setter. GetOsdType takes osdType before the
    /// position slots, while SetOsdType takes positionX and positionY first and osdType after them.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetOsdType")]
    private static extern int GetOsdType(int logonId, int channel, int osdType, int[] positionX, int[] positionY, int[] enable);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetOsdType")]
    private static extern int SetOsdType(int logonId, int channel, int positionX, int positionY, int osdType, int enable);

    /// <summary>
    /// The cover-area getter and setter share one layout, a byte buffer plus its size.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetVideoCovArea")]
    private static extern int GetVideoCovArea(int logonId, int channel, byte[] buffer, int size);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetVideoCovArea")]
    private static extern int SetVideoCovArea(int logonId, int channel, byte[] buffer, int size);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetPrivacyProtect")]
    private static extern int GetPrivacyProtect(int logonId, int channel, int[] enable);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetPrivacyProtect")]
    private static extern int SetPrivacyProtect(int logonId, int channel, int enable);

    /// <summary>
    /// The video parameter buffer has no size argument, so its length must match the native
    /// structure.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetVideoPara")]
    private static extern int GetVideoPara(int logonId, int channel, byte[] buffer);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetVideoPara")]
    private static extern int SetVideoPara(int logonId, int channel, byte[] buffer);

    /// <summary>
    /// The three colour outputs are one-element arrays, and the setter takes the same three values
    /// in the same order.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetColorParam")]
    private static extern int GetColorParam(int logonId, int channel, int[] color, int[] colorToGray, int[] reserved);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetColorParam")]
    private static extern int SetColorParam(int logonId, int channel, int color, int colorToGray, int reserved);

    /// <summary>
    /// Flip, mirror and noise-reduction below all follow one pattern: the getter fills a
    /// one-element int array, and the setter takes one int.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetSensorFlip")]
    private static extern int GetSensorFlip(int logonId, int channel, int[] flip);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetSensorFlip")]
    private static extern int SetSensorFlip(int logonId, int channel, int flip);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetSensorMirror")]
    private static extern int GetSensorMirror(int logonId, int channel, int[] mirror);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetSensorMirror")]
    private static extern int SetSensorMirror(int logonId, int channel, int mirror);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetReducenoiseState")]
    private static extern int GetReducenoiseState(int logonId, int channel, int[] state);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetReducenoiseState")]
    private static extern int SetReducenoiseState(int logonId, int channel, int state);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetMotionDetection")]
    private static extern int GetMotionDetection(int logonId, int channel, int[] enable);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetMotionDetection")]
    private static extern int SetMotionDetection(int logonId, int channel, int enable);

    /// <summary>
    /// The EntryPoint text must match the exported name exactly, so it is kept as spelled in the
    /// DLL. Row and column pick the grid cell being read.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetMotionDetetionArea")]
    private static extern int GetMotionDetetionArea(int logonId, int channel, int row, int column, int[] area);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetMotionDetetionArea")]
    private static extern int SetMotionDetetionArea(int logonId, int channel, int row, int column, int area);

    /// <summary>
    /// This takes only the logon and channel, with no value to set.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetMotionAreaEnable")]
    private static extern int SetMotionAreaEnable(int logonId, int channel);

    /// <summary>
    /// The link-record getters and setters for motion, video loss and cover all share the same
    /// shape: channel in, one int out or in.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetMotionDecLinkRec")]
    private static extern int GetMotionDecLinkRec(int logonId, int channel, int[] linkRecord);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetMotionDecLinkRec")]
    private static extern int SetMotionDecLinkRec(int logonId, int channel, int linkRecord);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetAlarmVideoLost")]
    private static extern int GetAlarmVideoLost(int logonId, int channel, int[] enable);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetAlarmVideoLost")]
    private static extern int SetAlarmVideoLost(int logonId, int channel, int enable);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetVideoLostLinkRec")]
    private static extern int GetVideoLostLinkRec(int logonId, int channel, int[] linkRecord);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetVideoLostLinkRec")]
    private static extern int SetVideoLostLinkRec(int logonId, int channel, int linkRecord);

    /// <summary>
    /// Watch the argument order. Here streamNo comes last, but GetVideoSzList takes it third and
    /// GetEncodeMode takes it before the output slot.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetVideoSizeEx")]
    private static extern int GetVideoSizeEx(int logonId, int channel, int[] videoSize, int streamNo);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetVideoSize")]
    private static extern int SetVideoSize(int logonId, int channel, int videoSize, int streamNo);

    /// <summary>
    /// The size list is filled in place and sizeCount reports how many entries were written, so
    /// sizeList must be allocated large enough beforehand.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetVideoSzList")]
    private static extern int GetVideoSzList(int logonId, int channel, int streamNo, int[] sizeList, int[] sizeCount);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetFrameRate")]
    private static extern int GetFrameRate(int logonId, int channel, int[] frameRate, int streamNo);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetFrameRate")]
    private static extern int SetFrameRate(int logonId, int channel, int frameRate, int streamNo);

    /// <summary>
    /// Frame rate, byte rate and stream type each take streamNo last, after the value or output
    /// slot.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetMaxKByteRate")]
    private static extern int GetMaxKByteRate(int logonId, int channel, int[] byteRate, int streamNo);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetMaxKByteRate")]
    private static extern int SetMaxKByteRate(int logonId, int channel, int byteRate, int streamNo);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetEncodeMode")]
    private static extern int GetEncodeMode(int logonId, int channel, int streamNo, int[] mode);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetEncodeMode")]
    private static extern int SetEncodeMode(int logonId, int channel, int streamNo, int mode);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetStreamType")]
    private static extern int GetStreamType(int logonId, int channel, int[] streamType, int streamNo);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetStreamType")]
    private static extern int SetStreamType(int logonId, int channel, int streamType, int streamNo);

    /// <summary>
    /// The exception type selects the entry, and the handle comes back through a one-element array.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetExceptionHandleParam")]
    private static extern int GetExceptionHandleParam(int logonId, int exceptionType, int[] handle);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetExceptionHandleParam")]
    private static extern int SetExceptionHandleParam(int logonId, int exceptionType, int handle);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetAlmVideoCov")]
    private static extern int GetAlmVideoCov(int logonId, int channel, int[] enable);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetAlmVideoCov")]
    private static extern int SetAlmVideoCov(int logonId, int channel, int enable);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetVIDEOCOVER_LINKRECORD")]
    private static extern int GetVideoCoverLinkRecord(int logonId, int channel, int[] linkRecord);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetVIDEOCOVER_LINKRECORD")]
    private static extern int SetVideoCoverLinkRecord(int logonId, int channel, int linkRecord);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetHDCamer")]
    private static extern int GetHDCamer(int logonId, int channel, int type, int[] value);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetHDCamer")]
    private static extern int SetHDCamer(int logonId, int channel, int type, int value);

    /// <summary>
    /// Both map-store calls exchange an unsized buffer, so the caller must allocate it at the full
    /// native structure length.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_NetFileGetMapStoreDevice")]
    private static extern int NetFileGetMapStoreDevice(int logonId, byte[] buffer);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_NetFileMapStoreDevice")]
    private static extern int NetFileMapStoreDevice(int logonId, byte[] buffer);

    /// <summary>
    /// This changes the DLL search order for the whole process, not just for this class. It returns
    /// false on failure.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "SetDefaultDllDirectories")]
    private static extern bool SetDefaultDllDirectories(uint directoryFlags);

    /// <summary>
    /// This returns a cookie, or 0 on failure. The added directory is searched only for loads whose
    /// search flags include user directories.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "AddDllDirectory", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint AddDllDirectory(string newDirectory);

    /// <summary>
    /// The buffer length is counted in characters. The return value is the number of characters
    /// copied without the terminator, the required size including the terminator when the buffer is
    /// too small, or 0 on failure.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetShortPathNameW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint GetShortPathNameW(string longPath, System.Text.StringBuilder shortPath, int bufferLength);

    /// <summary>
    /// This takes no logon id, so its settings apply to the SDK as a whole rather than to one
    /// session.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_Startup_V4")]
    private static extern int StartupV4(int serverPort, int clientPort, int flags);

    /// <summary>
    /// The logon parameters arrive as one byte block whose length is passed in size. The int result
    /// is the value the other calls take as logonId.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_Logon_V4")]
    private static extern int LogonV4(int logonType, byte[] logonParam, int size);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_Cleanup")]
    private static extern int Cleanup();

    /// <summary>
    /// All five strings are converted to ANSI. The port is passed separately as an int.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_Logon", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    private static extern int Logon(string proxy, string address, string userName, string password, string productId, int port);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetLogonStatus")]
    private static extern int GetLogonStatus(int logonId);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_Logoff")]
    private static extern int Logoff(int logonId);

    /// <summary>
    /// The channel count is written through the ref argument into the caller's variable.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetChannelNum")]
    private static extern int GetChannelNum(int logonId, ref int channelCount);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetDevType")]
    private static extern int GetDevType(int logonId, ref int deviceTypeValue);

    /// <summary>
    /// bytesReturned is written back through ref so the caller can tell how much of the buffer was
    /// filled.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetDevConfig")]
    private static extern int GetDevConfig(int logonId, int command, int channel, byte[] buffer, int size, ref int bytesReturned);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetDevConfig")]
    private static extern int SetDevConfig(int logonId, int command, int channel, byte[] buffer, int size);

    /// <summary>
    /// The digital-channel calls take channel before command, the reverse of GetDevConfig and
    /// SetDevConfig.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetDigitalChannelConfig")]
    private static extern int GetDigitalChannelConfig(int logonId, int channel, int command, byte[] buffer, int size);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetDigitalChannelConfig")]
    private static extern int SetDigitalChannelConfig(int logonId, int channel, int command, byte[] buffer, int size);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetDigitalChannelNum")]
    private static extern int GetDigitalChannelNum(int logonId, ref int channelCount);

    /// <summary>
    /// CharSet does not touch the byte[] name buffer, which gets raw bytes. It affects only the
    /// string argument of the setter below.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetCustomChannelName", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    private static extern int GetCustomChannelName(int logonId, int channel, int channelType, byte[] name);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetCustomChannelName", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    private static extern int SetCustomChannelName(int logonId, int channel, int channelType, string name);

    /// <summary>
    /// Text comes back in the byte array, and the colour is written through the ref uint.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetOsdText")]
    private static extern int GetOsdText(int logonId, int channel, byte[] text, ref uint color);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetOsdText")]
    private static extern int SetOsdText(int logonId, int channel, byte[] text, uint color);

    /// <summary>
    /// Each date and time part is a separate int, so the caller splits the value into year, month,
    /// day, hour, minute and second.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetTime")]
    private static extern int SetTime(int logonId, int year, int month, int day, int hour, int minute, int second);

    /// <summary>
    /// There is no logon id, so the configuration is global to the loaded SDK.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetSDKInitConfig")]
    private static extern int SetSDKInitConfig(int configType, byte[] buffer, int size);

    /// <summary>
    /// The delegate is turned into a native function pointer that the garbage collector does not
    /// track. The delegate instance must stay referenced for as long as the SDK may call it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetNotifyFunction_V4")]
    private static extern int SetNotifyFunctionV4(DataCallback callback, nint alarmNotify, nint parameterChangeNotify, nint comRecvNotify, nint proxyNotify);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetAVMode")]
    private static extern int SetAVMode(int logonId, int channel, byte[] buffer, int size);

    /// <summary>
    /// The native side writes the new connection id back through the ref argument. StopRecv later
    /// takes that same id.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_StartRecv")]
    private static extern int StartRecv(ref uint connectionId, byte[] clientInfo, nint notify);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_StopRecv")]
    private static extern int StopRecv(uint connectionId);

    /// <summary>
    /// The rectangle arrives as a byte block, and the window handle says where frames are drawn.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_StartPlay")]
    private static extern int StartPlay(uint connectionId, nint windowHandle, byte[] rect, uint decodeFlag);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_StopPlay")]
    private static extern int StopPlay(uint connectionId);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetPlayingStatus")]
    private static extern int GetPlayingStatus(uint connectionId);

    /// <summary>
    /// The same rule as SetNotifyFunctionV4 applies: the FrameReadyCallback instance must stay
    /// referenced while frames can still arrive on this connection.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetRawFrameCallBack")]
    private static extern int SetRawFrameCallBack(uint connectionId, FrameReadyCallback callback, nint userData);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_StartCaptureFile", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    private static extern int StartCaptureFile(uint connectionId, string fileName, int recordFileType);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_StopCaptureFile")]
    private static extern int StopCaptureFile(uint connectionId);

    /// <summary>
    /// size goes in and comes back by ref. It is the buffer length on the way in and the picture
    /// length written on the way out.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_CapturePicData")]
    private static extern int CapturePicData(uint connectionId, int pictureType, byte[] buffer, ref int size);

    /// <summary>
    /// Output is a raw pointer, so the caller must supply memory that stays valid for the length of
    /// the call.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_PlayerControl")]
    private static extern int PlayerControl(uint connectionId, int command, byte[] input, int inputSize, nint output);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_NetFileQuery")]
    private static extern int NetFileQuery(int logonId, byte[] query);

    /// <summary>
    /// Query results are read by index after NetFileGetFileCount reports the total and current
    /// counts.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_NetFileGetFileCount")]
    private static extern int NetFileGetFileCount(int logonId, ref int totalCount, ref int currentCount);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_NetFileGetQueryfile")]
    private static extern int NetFileGetQueryfile(int logonId, int index, byte[] fileInfo);

    /// <summary>
    /// This starts a download and writes its connection id back through ref. NetFileGetDownloadPos
    /// and NetFileStopDownloadFile then take that id.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_NetFileDownload")]
    private static extern int NetFileDownload(ref uint connectionId, int logonId, int command, byte[] buffer, int size);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_NetFileGetDownloadPos")]
    private static extern int NetFileGetDownloadPos(uint connectionId, ref int position, ref int downloadSize);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_NetFileStopDownloadFile")]
    private static extern int NetFileStopDownloadFile(uint connectionId);

    /// <summary>
    /// It returns 0 when window creation fails.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint CreateWindowExW(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, nint parentHandle, nint menu, nint instance, nint param);

    /// <summary>
    /// It blocks until a message arrives for a window owned by the calling thread. It returns a
    /// positive value for a message, 0 for WM_QUIT and -1 on error.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetMessageW")]
    private static extern int GetMessageW(out WindowMessage message, nint windowHandle, uint filterMin, uint filterMax);

    /// <summary>
    /// The two message numbers are posted to the given window for parameter and alarm events on
    /// this connection.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SetMSGHandleEx")]
    private static extern int SetMsgHandleEx(uint connectionId, nint windowHandle, uint parameterMessage, uint alarmMessage);

    /// <summary>
    /// This is the SDK's own error getter. Inside this class the unqualified name refers to this
    /// import, not to the Win32 last error.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetLastError")]
    private static extern ulong GetLastError();

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_GetDevInfo")]
    private static extern int GetDevInfo(int logonId, byte[] deviceInfo);

    /// <summary>
    /// The action picks the operation, and the meaning of the three int parameters depends on it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_DeviceCtrlEx")]
    private static extern int DeviceCtrlEx(int logonId, int channel, int action, int param1, int param2, int param3);

    /// <summary>
    /// The file name is converted to ANSI, so path characters outside the code page do not reach
    /// the player intact. The int result is the player id used by the TC_ calls below.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("PlaySdkM4.dll", EntryPoint = "TC_CreatePlayerFromFile", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    private static extern int TcCreatePlayerFromFile(nint windowHandle, string fileName, int notifyMessage, int notifyParam, nint fileEndCallback, int decodeMode, nint userData);

    [System.Runtime.InteropServices.DllImport("PlaySdkM4.dll", EntryPoint = "TC_DeletePlayerEx")]
    private static extern int TcDeletePlayerEx(int playerId, int flags);

    /// <summary>
    /// Play, pause and speed changes take only the player id, except that FastForward and
    /// SlowForward also take a speed.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("PlaySdkM4.dll", EntryPoint = "TC_Play")]
    private static extern int Play(int playerId);

    [System.Runtime.InteropServices.DllImport("PlaySdkM4.dll", EntryPoint = "TC_Pause")]
    private static extern int Pause(int playerId);

    [System.Runtime.InteropServices.DllImport("PlaySdkM4.dll", EntryPoint = "TC_FastForward")]
    private static extern int FastForward(int playerId, int speed);

    [System.Runtime.InteropServices.DllImport("PlaySdkM4.dll", EntryPoint = "TC_SlowForward")]
    private static extern int SlowForward(int playerId, int speed);

    [System.Runtime.InteropServices.DllImport("PlaySdkM4.dll", EntryPoint = "TC_PlayAudio")]
    private static extern int PlayAudio(int playerId);

    [System.Runtime.InteropServices.DllImport("PlaySdkM4.dll", EntryPoint = "TC_StopAudio")]
    private static extern int StopAudio(int playerId);

    /// <summary>
    /// Play time and frame number come back as plain int return values rather than through output
    /// slots.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("PlaySdkM4.dll", EntryPoint = "TC_GetPlayTime")]
    private static extern int GetPlayTime(int playerId);

    [System.Runtime.InteropServices.DllImport("PlaySdkM4.dll", EntryPoint = "TC_GetPlayingFrameNum")]
    private static extern int GetPlayingFrameNum(int playerId);

    /// <summary>
    /// Two forms of the range exist. GetBeginEnd returns signed ints, while GetBeginEndTimeStamp
    /// returns unsigned ints through ref.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("PlaySdkM4.dll", EntryPoint = "TC_GetBeginEnd")]
    private static extern int GetBeginEnd(int playerId, ref int begin, ref int end);

    [System.Runtime.InteropServices.DllImport("PlaySdkM4.dll", EntryPoint = "TC_GetBeginEndTimeStamp")]
    private static extern int GetBeginEndTimeStamp(int playerId, ref uint begin, ref uint end);

    /// <summary>
    /// The C# name differs from the export so it stays distinct from the NetClient_PlayerControl
    /// import. EntryPoint still binds it to TC_PlayerControl.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("PlaySdkM4.dll", EntryPoint = "TC_PlayerControl")]
    private static extern int PlayerPlaybackControl(int playerId, int command, byte[] input, int inputSize, nint output);

    /// <summary>
    /// As with CapturePicData, size carries the buffer length in and the picture length out.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("PlaySdkM4.dll", EntryPoint = "TC_CapturePicData")]
    private static extern int CapturePlayerPic(int playerId, int pictureType, byte[] buffer, ref int size);

    /// <summary>
    /// The command and channel select the operation, and the buffer and size carry its payload.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_SendCommand")]
    private static extern int SendCommand(int logonId, int command, int channel, byte[] buffer, int size);

    /// <summary>
    /// Device talk is keyed only by the logon. The channel variants below also take a channel
    /// number, and each start has a matching end call.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_TalkStart")]
    private static extern int TalkStart(int logonId, int userData);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_TalkEnd")]
    private static extern int TalkEnd(int logonId);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_ChannelTalkStart")]
    private static extern int ChannelTalkStart(int logonId, int channel, int userData);

    [System.Runtime.InteropServices.DllImport("NVSSDK.dll", EntryPoint = "NetClient_ChannelTalkEnd")]
    private static extern int ChannelTalkEnd(int logonId, int channel);
}
