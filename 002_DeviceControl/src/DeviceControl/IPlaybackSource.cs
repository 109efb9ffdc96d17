/*
 * Declares a large session contract by signature: login and channel listing, preview and frame
 * reads, playback control and seeking, recording export, pan-tilt-zoom and presets, configuration,
 * and user management. Members through SetUserRights have no body, so every implementation must
 * supply them. Later members carry default bodies: some do nothing, some return false or a fixed
 * resource string, and some throw InvalidOperationException, so an implementation overrides only
 * what it supports. StartRecording, GetLabels and ApplyConfig each come in two overloads with
 * different parameters.
 */
using System;
using System.Collections.Generic;
using CaltaRio.Core;
using Resources;

namespace DeviceControl;

public interface IPlaybackSource : IDisposable
{
    void Login(ConnectionSettings settings);

    /// <summary>
    /// Returns an IPlaybackSource, so the call can be chained. The callback receives a native
    /// pointer and an int.
    /// </summary>
    IPlaybackSource WithDataCallback(Action<nint, int> callback);

    int Channels { get; }

    int StartChannel { get; }

    int TypeCode { get; }

    DeviceInfo Device { get; }

    string Container { get; }

    long NativeCallbacks { get; }

    long LiveDecodedFrames { get; }

    int LastDataType { get; }

    bool PlaybackActive { get; }

    IReadOnlyList<global::D.ChannelInfo> GetChannels();

    void SetChannelName(int channel, string name);

    string GetChannelsJson2();

    /// <summary>
    /// The window handle defaults to 0 when the caller supplies none.
    /// </summary>
    void StartPreview(int channel, bool subStream, nint window = 0);

    void Close();

    void Pause();

    void ExportClip(string path);

    byte[] ReadFrame(int channel, bool subStream = false);

    byte[] ReadFrameWithin(int channel, bool subStream, TimeSpan timeout);

    void SetSound(bool enabled);

    void StartRecording(string path);

    void StopRecording();

    void StartContinuousMove(int channel, float pan, float tilt, float zoom);

    void StopMove();

    PtzSupport GetPtzSupport(int channel);

    IReadOnlyList<CamDiscovery.NamedToken> GetPresets(int channel);

    void SavePreset(int channel, int preset);

    void SetPresetEnabled(int channel, int preset, bool enabled);

    IReadOnlyList<long> GetAvailableDays(int channel, DateTimeOffset from, DateTimeOffset to);

    IReadOnlyList<long> GetRecordingSegments(int channel, DateTimeOffset from, DateTimeOffset to);

    IReadOnlyList<long> GetRecordedUnixRanges();

    string GetLineupJson(bool refresh);

    bool TakePendingFlag();

    string GetStatus();

    void ApplySettings(string json);

    string GetChannelsJson();

    void ApplyEnabledChannels(string json);

    string GetDeviceInfoJson();

    void ApplyConfig(string json);

    IReadOnlyList<long> GetRecordRangeUnix(int channel, DateTimeOffset day);

    void WriteUnsupported(string path);

    byte[] ExportVideo(int channel, DateTimeOffset time, bool subStream);

    string GetDeviceStatusJson();

    string RunProbeScan(string path, Action<int> reportProgress);

    void StartRecording(int channel, DateTimeOffset from, DateTimeOffset to, nint window);

    void SetPaused(bool paused);

    void FastForward();

    void DecreaseSpeed();

    void RestoreSpeed();

    void SeekToFraction(double fraction);

    void SeekToTime(DateTimeOffset time);

    void SaveClip(string path);

    void Stop();

    (long, double, bool, double, long, long) GetPlaybackStatus();

    void ExportRecording(int channel, DateTimeOffset from, DateTimeOffset to, string path, Action<int> reportProgress = null);

    (IReadOnlyList<ChannelInfo2>, string) GetCapabilities(bool refresh = true);

    void SetDeviceTime(DateTimeOffset time);

    string GetChannelValue(string key, int channel = 1, bool refresh = false);

    IReadOnlyDictionary<string, string> GetLabels(IReadOnlyList<LabelRequest> requests);

    void SetDeviceConfig(string key, int channel, string value);

    string GetSamplesJson(DateTimeOffset from, DateTimeOffset to, int limit = 200);

    void Reboot();

    void SetStreaming(bool enabled);

    void StartUnsupported(string path, Action<int> reportProgress);

    void RunFirmwareUpdate(string path, Action<int> reportProgress);

    string GetDeviceInfoJson2();

    string GetUsersJson();

    string GetChannelListJson();

    string ApplyConfig(global::D.ScheduleMode mode);

    void SetPassword(global::D.PasswordRequest request);

    void StartPlayback(int channel);

    string GetLabels(IReadOnlyList<global::D.RecordRange> ranges);

    string GetStatusJson();

    void ApplyOverride(bool enabled);

    void SaveChannelMapping(global::c.DeviceSetting setting);

    void SetTunerCount(string value);

    string RegisterDevice(string name, string address, string secret);

    string ListUsers();

    string GetUserDetails(global::C.SensorState request);

    void AddUser(global::C.SensorState request);

    void RemoveUser(global::C.SensorState request);

    void ChangePassword(global::C.SensorState request);

    void UpdateUser(global::C.SensorState request);

    void SetUserRights(global::C.SensorState request);

    /// <summary>
    /// Does nothing by default, so callers can invoke it on any implementation without first
    /// checking for support.
    /// </summary>
    void SetTimeout(TimeSpan timeout)
    {
    }

    void SetStreamGate(int channel, bool open)
    {
    }

    void SetDecoderNames(string names)
    {
    }

    /// <summary>
    /// Returns the same resource string on every read unless overridden.
    /// </summary>
    string MainDecoder => Messages.Cq();

    /// <summary>
    /// Throws by default; an implementation must override it to support an audio channel.
    /// </summary>
    void SetAudioChannel(int channel)
    {
        throw new InvalidOperationException(Messages.CR());
    }

    void ReleaseTalk()
    {
    }

    /// <summary>
    /// Turning the mode off returns false without throwing; by default only turning it on fails.
    /// </summary>
    bool SetTalkMode(bool enabled)
    {
        if (!enabled)
        {
            return false;
        }
        throw new InvalidOperationException(Messages.CR());
    }

    void SetOverlay(bool visible)
    {
    }

    /// <summary>
    /// By default returns false and changes nothing.
    /// </summary>
    bool SetLevels(double brightness, double contrast, double saturation)
    {
        return false;
    }

    void ReapplyLevels()
    {
    }

    void CancelDownload()
    {
    }

    /// <summary>
    /// Both this and ConfigureChannel throw the same resource-message error by default.
    /// </summary>
    string GetChannelReportJson()
    {
        throw new InvalidOperationException(Messages.Cr());
    }

    void ConfigureChannel(AddressConfig config)
    {
        throw new InvalidOperationException(Messages.Cr());
    }

    string GetDescription()
    {
        return Messages.CS();
    }

    /// <summary>
    /// By default returns false without contacting anything.
    /// </summary>
    bool TryPing()
    {
        return false;
    }
}
