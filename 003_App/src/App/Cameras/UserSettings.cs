/*
 * Keeps one process-wide set of operator preferences in a static field, loads it from a JSON file
 * in the app's data folder and writes it back through a temporary file that is then moved into
 * place. Load takes one of three paths: it parses an existing file and runs a one-time look
 * migration, it builds hardware-tuned values when no file exists, or it falls back to built-in
 * values when reading or parsing fails. Save replaces the in-memory value first and raises Changed
 * only after the file move succeeds. Several read-only properties turn the stored machine profile
 * into limits such as ring timing, frame rate, open-stream cap and grid size, so those limits
 * change as soon as the current value does. Enum name registration runs from the static
 * constructor, before any member is used.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using D;
using CaltaRio.App;
using CaltaRio.Core;
using Localization;
using App.Licensing;

namespace App.Cameras;

/// <summary>
/// Read/write <c>preferences.json</c> in the CaltaRio data folder and expose the limits
/// that follow from the chosen machine profile.
/// </summary>
static class UserSettings
{
    internal const string SettingsFileName = "preferences.json";
    /// <summary>
    /// Name of the environment variable that ApplySmartOverlayEnv sets on a child process's start
    /// info.
    /// </summary>
    public const string SmartOverlayEnv = "CAMMESH_SMART_OVERLAY";
    // WriteIndented keeps preferences.json editable by hand.
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { global::Devices.EnumParser.Converter }
    };
    /// <summary>
    /// Guards RegisterEnumNames so the name lists are registered once per process; it is set only
    /// after all six registrations complete.
    /// </summary>
    static bool enumNamesRegistered;
    /// <summary>
    /// Holds these values until Load or Save replaces it; Load rebuilds the same positional set at
    /// each of its fallbacks.
    /// </summary>
    static SettingsValues current = new SettingsValues(StartupConnect: CaltaRio.App.StartupConnect.AllAtOnce, ShowSmartOverlay: true, Machine: CaltaRio.App.MachineProfile.Strong, Decode: CaltaRio.App.VideoDecode.CpuOnly, RestoreLive: false, StartWithWindows: false, StartFullScreen: false, AutoReconnect: true, ReconnectDelaySeconds: 0, AutoStream: true, AlwaysMuted: true, MotionEffects: false, MotionStyle: CaltaRio.App.MotionStyle.Fade, Look: CaltaRio.App.InterfaceLook.Compact, AiLooksPerSecond: 2, AiKeepDays: 0, AiPictureDays: 0, VideoDecoding: StringTable.StringAt359(), AiSound: true, AiModel: CaltaRio.App.AiModel.DfineS, AiModels: null, AiFolder: StringTable.StringAt2(), StartupGroup: null, TourSeconds: 20, AutoErrorReports: true, TrackLogDays: 7, SearchHighlight: true, LookMovedToC2: false);

    static UserSettings()
    {
        // The static constructor runs before the first use of any member of this class, so
        // ParseSettings and Save never run before the enum names are registered.
        RegisterEnumNames();
    }

    internal static void RegisterEnumNames()
    {
        // Makes repeat calls do nothing; because the flag is set last, a call that throws partway
        // will try every registration again next time.
        if (enumNamesRegistered) { return; }
        global::Devices.EnumParser.RegisterNames<CaltaRio.App.StartupConnect>(new[] { StringTable.StringAt390(), StringTable.StringAt391(), StringTable.StringAt392() });
        global::Devices.EnumParser.RegisterNames<CaltaRio.App.MachineProfile>(new[] { StringTable.StringAt390(), StringTable.StringAt391(), StringTable.StringAt392() });
        global::Devices.EnumParser.RegisterNames<CaltaRio.App.VideoDecode>(new[] { StringTable.StringAt390(), StringTable.StringAt391() });
        global::Devices.EnumParser.RegisterNames<CaltaRio.App.MotionStyle>(new[] { StringTable.StringAt390(), StringTable.StringAt391(), StringTable.StringAt392() });
        global::Devices.EnumParser.RegisterNames<CaltaRio.App.InterfaceLook>(new[] { StringTable.StringAt390(), StringTable.StringAt391(), StringTable.StringAt392(), StringTable.StringAt393(), StringTable.StringAt394(), StringTable.StringAt91() });
        global::Devices.EnumParser.RegisterNames<CaltaRio.App.AiModel>(new[] { StringTable.StringAt390(), StringTable.StringAt391() });
        enumNamesRegistered = true;
    }

    /// <summary>The operator's current preferences — read-only (callers use <c>with</c> plus <see cref="Save"/>).</summary>
    public static SettingsValues Current => current;

    /// <summary>Raised after any successful <see cref="Save"/> (including <see cref="Load"/> via that path).</summary>
    public static event Action? Changed;

    // Replaces the current preferences without touching the file.
    internal static void SetCurrent(SettingsValues settings) => current = settings;

    public static void Load(bool keepLook = false)
    {
        try
        {
            string path = Path.Combine(CaltaRio.App.App.DataRoot, SettingsFileName);
            if (File.Exists(path))
            {
                // A file that parses to null falls back to the built-in values; malformed JSON
                // throws JsonException and lands in the outer catch instead.
                SettingsValues? parsed = ParseSettings(File.ReadAllText(path));
                current = parsed ?? new SettingsValues(CaltaRio.App.StartupConnect.AllAtOnce, true, CaltaRio.App.MachineProfile.Strong, CaltaRio.App.VideoDecode.CpuOnly, false, false, false, true, 0, true, true, false, CaltaRio.App.MotionStyle.Fade, CaltaRio.App.InterfaceLook.Compact, 2, 0, 0, StringTable.StringAt359(), true, CaltaRio.App.AiModel.DfineS, (CaltaRio.App.AiModel[]?)null, StringTable.StringAt2(), default(Guid?), 20, true, 7, true, false);
                // One-time migration for files whose flag is still false. With keepLook false the
                // saved Look is reset to Compact and the flag is set; with keepLook true only the
                // flag changes. A file that already has the flag is used as parsed.
                if (parsed is not null && !parsed.LookMovedToC2)
                {
                    current = keepLook ? current with { LookMovedToC2 = true } : current with { Look = CaltaRio.App.InterfaceLook.Compact, LookMovedToC2 = true };
                    // If this write fails, the file keeps a false flag, so the migration (and any
                    // Look reset) runs again on the next Load; current already holds the migrated
                    // value either way, because Save assigns it before writing.
                    try { Save(current); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* if the folder isn't writable, skip the save — retry next launch */ }
                }
            }
            else
            {
                // No file yet, so the hardware is probed, classified to a level and mapped to a
                // profile; this path runs only when the preferences file is absent.
                global::CamDiscovery.HardwareSnapshot info = HardwareProbe.Probe();
                CaltaRio.App.MachineProfile machine = LevelToProfile(global::App.Recovery.TextFormatter.ClassifyMachine(info));
                // Starts from the built-in positional values and overrides the machine-tuned
                // fields. Example: a Balanced machine with 12 threads gets AllAtOnce, while a
                // Light machine, or any machine with 6 threads, gets FourAtATime.
                SettingsValues fresh = new SettingsValues(CaltaRio.App.StartupConnect.AllAtOnce, true, CaltaRio.App.MachineProfile.Strong, CaltaRio.App.VideoDecode.CpuOnly, false, false, false, true, 0, true, true, false, CaltaRio.App.MotionStyle.Fade, CaltaRio.App.InterfaceLook.Compact, 2, 0, 0, StringTable.StringAt359(), true, CaltaRio.App.AiModel.DfineS, (CaltaRio.App.AiModel[]?)null, StringTable.StringAt2(), default(Guid?), 20, true, 7, true, false)
                {
                    Machine = machine,
                    // A discrete GPU gets the heavier detection model.
                    AiModel = info.HasDiscrete ? CaltaRio.App.AiModel.DfineM : CaltaRio.App.AiModel.DfineS,
                    // New installs start on the compact control band; explicit saved preferences can still choose Classic.
                    Look = CaltaRio.App.InterfaceLook.Compact,
                    LookMovedToC2 = true,
                    // Machines with headroom open everything at once; the rest connect four at a time.
                    StartupConnect = machine is not CaltaRio.App.MachineProfile.Light && info.Threads >= 8
                                         ? CaltaRio.App.StartupConnect.AllAtOnce : CaltaRio.App.StartupConnect.FourAtATime,
                };
                current = fresh;
                // Writing the fresh values at once makes the next Load take the file path; if the
                // write fails, the probe runs again on the next launch.
                try { Save(current); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* see above */ }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Read, access or JSON failures fall back to the built-in values without saving, so a
            // broken file stays on disk and this path does not raise Changed.
            current = new SettingsValues(CaltaRio.App.StartupConnect.AllAtOnce, true, CaltaRio.App.MachineProfile.Strong, CaltaRio.App.VideoDecode.CpuOnly, false, false, false, true, 0, true, true, false, CaltaRio.App.MotionStyle.Fade, CaltaRio.App.InterfaceLook.Compact, 2, 0, 0, StringTable.StringAt359(), true, CaltaRio.App.AiModel.DfineS, (CaltaRio.App.AiModel[]?)null, StringTable.StringAt2(), default(Guid?), 20, true, 7, true, false);
        }
    }

    /// <summary>
    /// Replaces each ordinal occurrence of one string-table value with another in the raw JSON,
    /// then parses with the shared options; Load treats a null result as missing settings.
    /// </summary>
    internal static SettingsValues? ParseSettings(string text) =>
        global::Devices.EnumParser.Parse<SettingsValues>(text.Replace(StringTable.StringAt396(), StringTable.StringAt397(), StringComparison.Ordinal), JsonOptions, null);

    // Takes the first settings with the machine-tuned values (profile, startup connect,
    // decoding and AI models) of the second.
    internal static SettingsValues CopyHardwareSettings(SettingsValues settings, SettingsValues hardware)
    {
        // The with expression makes a shallow copy, so the result's AiModels refers to the same
        // array as hardware's.
        SettingsValues copy = settings with
        {
            Machine = hardware.Machine,
            StartupConnect = hardware.StartupConnect,
            VideoDecoding = hardware.VideoDecoding,
            AiModel = hardware.AiModel,
            AiModels = hardware.AiModels,
        };
        return copy;
    }

    /// <summary>
    /// Any profile other than Balanced or Light, including Strong and values outside the enum, maps
    /// to the third key.
    /// </summary>
    public static string ProfileToKey(MachineProfile profile) => profile switch
    {
        MachineProfile.Balanced => StringTable.StringAt399(),
        MachineProfile.Light => StringTable.StringAt398(),
        _ => StringTable.StringAt400(),
    };

    /// <summary>
    /// Levels other than Balanced and Light fall through to Strong, which matches the default arm
    /// used by the limit properties below.
    /// </summary>
    public static MachineProfile LevelToProfile(MachineLevel level) => level switch
    {
        MachineLevel.Balanced => MachineProfile.Balanced,
        MachineLevel.Light => MachineProfile.Light,
        _ => MachineProfile.Strong,
    };

    // Writes to a temporary file first, then moves it over preferences.json.
    public static void Save(SettingsValues settings)
    {
        // current changes before any file work, so if creating the folder, writing or moving
        // throws, the in-memory value is already the new one but Changed is not raised.
        current = settings;
        string path = Path.Combine(CaltaRio.App.App.DataRoot, SettingsFileName);
        Directory.CreateDirectory(CaltaRio.App.App.DataRoot);
        // Writing to a sibling path first means a failed write leaves the existing preferences
        // file untouched.
        string tempPath = path + StringTable.StringAt381();
        File.WriteAllText(tempPath, JsonSerializer.Serialize(settings, JsonOptions));
        File.Move(tempPath, path, overwrite: true);
        // Subscribers run synchronously on the saving thread, after the file is in place.
        Changed?.Invoke();
    }

    /// <summary>
    /// Four parallel connections when FourAtATime is chosen; null for AllAtOnce or any other value.
    /// </summary>
    public static int? StartupParallel => current.StartupConnect == CaltaRio.App.StartupConnect.FourAtATime ? 4 : null;

    /// <summary>
    /// Each limit reads current at call time, so a Save changes it immediately. For example, a
    /// Light machine gets a 6-second ring turn, 10 fps, 4 open streams and a 16-tile grid, and
    /// Strong gets 1 s, 20, 16 and 64.
    /// </summary>
    public static TimeSpan RingTurn => current.Machine switch
    {
        CaltaRio.App.MachineProfile.Balanced => TimeSpan.FromSeconds(2),
        CaltaRio.App.MachineProfile.Light => TimeSpan.FromSeconds(6),
        _ => TimeSpan.FromSeconds(1),
    };

    public static int RingFrameRate => current.Machine switch
    {
        CaltaRio.App.MachineProfile.Balanced => 15,
        CaltaRio.App.MachineProfile.Light => 10,
        _ => 20,
    };

    public static int OpenCap => current.Machine switch
    {
        CaltaRio.App.MachineProfile.Balanced => 8,
        CaltaRio.App.MachineProfile.Light => 4,
        _ => 16,
    };

    public static int MaxGrid => current.Machine switch
    {
        CaltaRio.App.MachineProfile.Balanced => 36,
        CaltaRio.App.MachineProfile.Light => 16,
        _ => 64,
    };

    public static void ApplySmartOverlayEnv(ProcessStartInfo startInfo)
    {
        // Only the child's environment block is changed, so this must run before the process
        // starts; it replaces any value the child would otherwise inherit from this process.
        startInfo.Environment[SmartOverlayEnv] =
            current.ShowSmartOverlay ? StringTable.StringAt403() : StringTable.StringAt402();
    }

    /// <summary>
    /// The app's persisted preferences (<c>preferences.json</c>).
    /// </summary>
    internal sealed record SettingsValues(
        StartupConnect StartupConnect = StartupConnect.AllAtOnce,
        bool ShowSmartOverlay = true,
        MachineProfile Machine = MachineProfile.Strong,
        VideoDecode Decode = VideoDecode.CpuOnly,
        bool RestoreLive = false,
        bool StartWithWindows = false,
        bool StartFullScreen = false,
        bool AutoReconnect = true,
        int ReconnectDelaySeconds = 0,
        bool AutoStream = true,
        bool AlwaysMuted = true,
        bool MotionEffects = false,
        MotionStyle MotionStyle = MotionStyle.Fade,
        InterfaceLook Look = InterfaceLook.Compact,
        int AiLooksPerSecond = 2,
        int AiKeepDays = 0,
        int AiPictureDays = 0,
        string VideoDecoding = "auto",
        bool AiSound = true,
        AiModel AiModel = AiModel.DfineS,
        AiModel[]? AiModels = null,
        string AiFolder = "",
        Guid? StartupGroup = null,
        int TourSeconds = 20,
        bool AutoErrorReports = true,
        int TrackLogDays = 7,
        bool SearchHighlight = true,
        bool LookMovedToC2 = false)
    {
        // The values a caller edits on a clone before saving it whole.
        public StartupConnect StartupConnect { get; set; } = StartupConnect;
        /// <summary>
        /// Only the members redeclared here get public setters. Decode, AiLooksPerSecond,
        /// AiKeepDays, AiPictureDays, AiSound, AiModel, AiModels, AiFolder and LookMovedToC2 stay
        /// init-only and change only through with.
        /// </summary>
        public bool ShowSmartOverlay { get; set; } = ShowSmartOverlay;
        public MachineProfile Machine { get; set; } = Machine;
        public bool RestoreLive { get; set; } = RestoreLive;
        public bool StartWithWindows { get; set; } = StartWithWindows;
        public bool StartFullScreen { get; set; } = StartFullScreen;
        public bool AutoReconnect { get; set; } = AutoReconnect;
        public int ReconnectDelaySeconds { get; set; } = ReconnectDelaySeconds;
        public bool AutoStream { get; set; } = AutoStream;
        public bool AlwaysMuted { get; set; } = AlwaysMuted;
        public bool MotionEffects { get; set; } = MotionEffects;
        public MotionStyle MotionStyle { get; set; } = MotionStyle;
        /// <summary>
        /// Load overwrites this with Compact during the one-time migration unless keepLook is
        /// passed.
        /// </summary>
        public InterfaceLook Look { get; set; } = Look;
        public string VideoDecoding { get; set; } = VideoDecoding;
        public Guid? StartupGroup { get; set; } = StartupGroup;
        public int TourSeconds { get; set; } = TourSeconds;
        public bool AutoErrorReports { get; set; } = AutoErrorReports;
        public int TrackLogDays { get; set; } = TrackLogDays;
        public bool SearchHighlight { get; set; } = SearchHighlight;
    }

    /// <summary>A copy to edit; the current settings stay as they are until it is saved.</summary>
    internal static SettingsValues Clone(this SettingsValues settings) => settings with { };
}
