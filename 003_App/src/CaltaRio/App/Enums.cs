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
    }

    public enum MachineProfile
    {
        Strong,
        Balanced,
        Light,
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
    /// yet.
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
    }

    /// <summary>
    /// Controls how saved devices are connected at startup: every device together, four at a time,
    /// or none at all.
    /// </summary>
    public enum StartupConnect
    {
        AllAtOnce,
        FourAtATime,
        None,
    }

    internal enum StatusTone
    {
        Neutral,
        Success,
        Failure,
        Unsupported,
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
    }

    public enum VideoDecode
    {
        Auto,
        CpuOnly,
    }
}
