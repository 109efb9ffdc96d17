/*
 * Defines the contract for a live camera control and a static check that a profile token belongs
 * to a session. Most members are asynchronous calls keyed by a profile token. Three have default
 * bodies: saving and deleting presets always throw InvalidOperationException, and PTZ support is
 * derived from the Session property. When Session is null, GetPtzSupportAsync reports Unknown and
 * ValidateProfile throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Core;

/// <summary>One live camera control: the session, the stream address, the PTZ calls and the
/// event stream.</summary>
public interface ICameraControl : System.IDisposable
{
    global::CamDiscovery.DeviceProfileSet? Session { get; }

    Task<global::CamDiscovery.DeviceProfileSet> OpenSessionAsync(CancellationToken ct);

    Task<Uri> GetStreamUriAsync(string profileToken, CancellationToken ct);

    Task ContinuousMoveAsync(string profileToken, float pan, float tilt, float zoom, CancellationToken ct);

    Task StopAsync(string profileToken, CancellationToken ct);

    Task<IReadOnlyList<global::CamDiscovery.NamedToken>> ListPresetsAsync(string profileToken, CancellationToken ct);

    Task RecallPresetAsync(string profileToken, string presetToken, CancellationToken ct);

    System.Collections.Generic.IAsyncEnumerable<global::CamDiscovery.EventMessage> WatchEventsAsync(CancellationToken ct);

    /// <summary>
    /// Implementers that do not override this reject every save call with
    /// InvalidOperationException.
    /// </summary>
    System.Threading.Tasks.Task SavePresetAsync(string profileToken, string presetToken, CancellationToken ct) => throw new System.InvalidOperationException(Resources.Messages.fw());

    System.Threading.Tasks.Task DeletePresetAsync(string profileToken, string presetToken, CancellationToken ct) => throw new System.InvalidOperationException(Resources.Messages.fX());

    System.Threading.Tasks.Task<global::CaltaRio.Core.PtzSupport> GetPtzSupportAsync(string profileToken, CancellationToken ct)
    {
        // A null session, or no profile with a matching token, leaves profile null, which maps to
        // Unknown.
        var profile = Session?.Profiles.FirstOrDefault(p => p.Token == profileToken);
        // Supported needs both the profile's HasPtz flag and a non-null PTZ capability on the
        // session. For example, HasPtz true with Capabilities.Ptz null gives Unsupported.
        return Task.FromResult(profile == null ? global::CaltaRio.Core.PtzSupport.Unknown : (profile.HasPtz && Session?.Capabilities.Ptz != null ? global::CaltaRio.Core.PtzSupport.Supported : global::CaltaRio.Core.PtzSupport.Unsupported));
    }
}

/// <summary>Checks that a profile token names a profile of the session and, when
/// <paramref name="requirePtzService"/> is set, that the profile supports PTZ.</summary>
public static class ProfileValidator
{
    /// <summary>
    /// requirePtzService defaults to false, so by default only the token's presence is checked.
    /// </summary>
    public static void ValidateProfile(global::CamDiscovery.DeviceProfileSet? session, string profileToken, bool requirePtzService = false)
    {
        var profile = session?.Profiles.FirstOrDefault(p => p.Token == profileToken);
        if (profile == null)
        {
            throw new System.InvalidOperationException(Resources.Messages.fx());
        }

        // This is the same two-part test as GetPtzSupportAsync, but it throws instead of returning
        // Unsupported.
        if (requirePtzService && (!profile.HasPtz || session?.Capabilities.Ptz == null))
        {
            throw new System.InvalidOperationException(Resources.Messages.fY());
        }
    }
}
