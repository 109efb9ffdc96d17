using System.Collections.Generic;
using CamDiscovery;
using Devices;

namespace D;

/// <summary>
/// One reply of the SDK worker (status, progress or result of a request).
/// Record equality compares the list members by reference, so two reports holding separate lists
/// with equal items are not equal. Only Id and Ok are required; everything else has a default.
/// </summary>
public sealed record PlaybackStatus(string Id, bool Ok, string Code = "", int Channels = 0, int StartChannel = 1, string Container = "ts", long Bytes = 0, long Packets = 0, int TypeCode = 0, long NativeCallbacks = 0, int LastDataType = -1, CamDiscovery.DeviceInfo? Device = null, bool PlaybackActive = false, long PlaybackTimeUnix = 0, double PlaybackPosition = 0, bool PlaybackPaused = false, double PlaybackSpeed = 1, long DecodedFrames = 0, long DecoderTimeMs = 0, IReadOnlyList<NodeStatus>? ChannelInfo = null, IReadOnlyList<long>? RecordingDays = null, IReadOnlyList<NamedToken>? Presets = null, IReadOnlyList<ItemDescriptor>? Capabilities = null, string? DeviceTime = null, string? OutputName = null, long LiveDecodedFrames = 0, string? Configuration = null, int ProgressPercent = 0, CaltaRio.Core.PtzSupport PtzSupport = CaltaRio.Core.PtzSupport.Unknown, IReadOnlyList<long>? RecordingSegments = null, IReadOnlyList<long>? RecordingRange = null, bool Answered = false);
