namespace CaltaRio.App
{
    /// <summary>
    /// Selects which detection model is loaded; the chosen value is what IInferenceInfo.Model
    /// reports back.
    /// </summary>
    internal enum AiModel
    {
        YoloxS,
        DfineS,
        DfineM,
    }

    /// <summary>
    /// Connection health of one device, kept separate from per-tile playback state so a device can
    /// be Online while a tile is still Connecting.
    /// </summary>
    internal enum DeviceHealthState
    {
        Unknown,
        Connecting,
        Online,
        Offline,
        AuthFailed,
        Restarting,
    }

    public enum DiscoveryScanMode
    {
        Onvif,
        Deep,
        Vendor,
    }

    public enum InterfaceLook
    {
        ThreeD,
        TwoD,
        Mixed,
        HighContrast,
        ColorBlind,
        Monochrome,
        Fluent,
        Compact,
        Glass,
        Metal,
        Neumorphism,
    }

    /// <summary>
    /// Automatic is the settings dialog's name for Strong, the profile unknown levels fall back to.
    /// </summary>
    public enum MachineProfile
    {
        Strong,
        Balanced,
        Light,
        Automatic = Strong,
    }

    public enum MotionStyle
    {
        Fade,
        SlideUp,
        Zoom,
        None,
    }

    /// <summary>
    /// Adds None and Unchecked to the health values, so a list row can show that no check has run
    /// yet. Enabled, Disabled and NotAdded are a channel row's names for Online, Offline and None.
    /// </summary>
    public enum RowState
    {
        None,
        Connecting,
        Online,
        Offline,
        AuthFailed,
        Restarting,
        Unchecked,
        Enabled = Online,
        Disabled = Offline,
        NotAdded = None,
    }

    /// <summary>
    /// Controls how saved devices are connected at startup: every device together, four at a time,
    /// or none at all. Connected is the settings dialog's name for AllAtOnce.
    /// </summary>
    public enum StartupConnect
    {
        AllAtOnce,
        FourAtATime,
        None,
        Connected = AllAtOnce,
    }

    /// <summary>
    /// Four tones, each with its colour; the other names stand for them: Ok = Success,
    /// Error = Failure, Info = Information = Neutral, Warning = Unsupported.
    /// </summary>
    internal enum StatusTone
    {
        Neutral,
        Success,
        Failure,
        Unsupported,
        Ok = Success,
        Error = Failure,
        Info = Neutral,
        Information = Neutral,
        Warning = Unsupported,
    }

    /// <summary>
    /// Waiting, Reconnecting, Failed, Stopped and Ended stay distinct so a tile can tell retrying
    /// apart from giving up or finishing.
    /// </summary>
    internal enum TileState
    {
        Empty,
        Connecting,
        Playing,
        Waiting,
        Reconnecting,
        Failed,
        Stopped,
        Ended,
        Buffering,
        Disconnected,
        Idle,
    }

    public enum VideoDecode
    {
        Auto,
        CpuOnly,
    }
}
