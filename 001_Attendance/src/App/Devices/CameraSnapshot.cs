/*
 * Holds one camera's channel statuses with the UTC time they were stored.
 */
using Devices;

namespace App.Devices;

public sealed record CameraSnapshot(Guid CameraId, DateTimeOffset UpdatedAtUtc, IReadOnlyList<NodeStatus> Channels);
