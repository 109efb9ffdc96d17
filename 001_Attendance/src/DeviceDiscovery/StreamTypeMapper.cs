/*
 * Translates request-kind strings between several vocabularies, all held as resource strings, and
 * builds and merges per-channel access grants. NormalizeKind, ResolveKind, NormalizeKindIgnoreCase
 * and MapAlternateKind are separate lookup chains: each checks its input against a fixed sequence
 * of resource values and returns on the first match. They differ in what an unmatched kind yields.
 * NormalizeKind returns the input unchanged, the two resolvers return null, and MapAlternateKind
 * returns a fixed default. BuildAccessEntry uses NormalizeKind to build an entry's text.
 * MergeGrants then copies granted flags from an override list onto an existing grant list.
 */
using System.Collections.Generic;
using System.Linq;
using App.Patterns;

namespace DeviceDiscovery;

/// <summary>Kinds of scope being requested.</summary>
public static class StreamTypeMapper
{
    public const string ChannelName = "channel";
    public const string PreviewName = "preview";
    public const string PlaybackName = "playback";
    public const string RecordName = "record";
    public const string BackupName = "backup";
    public const string PtzName = "ptz";
    public const string TalkName = "talk";

    /// <summary>Map a kind to its normalized term; unknown kinds pass through.</summary>
    public static string NormalizeKind(string k)
    {
        // Each comparison is ordinal and case-sensitive, and the first matching branch wins.
        if (k == Resources.Messages.aAq())
        {
            return Resources.Messages.aAS();
        }
        if (k == Resources.Messages.DX())
        {
            return Resources.Messages.aAs();
        }
        if (k == Resources.Messages.VL())
        {
            return Resources.Messages.bg();
        }
        if (k == Resources.Messages.aAR())
        {
            return Resources.Messages.aAT();
        }
        if (k == Resources.Messages.DV())
        {
            return Resources.Messages.be();
        }
        if (k == Resources.Messages.aAr())
        {
            return Resources.Messages.aAt();
        }
        // An unknown kind passes through unchanged rather than becoming null, so callers cannot
        // tell a mapped kind from an unmapped one.
        return k;
    }

    /// <summary>Resolve a kind to its canonical term, or null when unknown.</summary>
    public static string? ResolveKind(string k)
    {
        // Some branches return the matched value itself while others translate it. Anything
        // unmatched yields null, which callers must handle.
        if (k == Resources.Messages.aAq())
        {
            return Resources.Messages.aAq();
        }
        if (k == Resources.Messages.aAU())
        {
            return Resources.Messages.DX();
        }
        if (k == Resources.Messages.VL())
        {
            return Resources.Messages.VL();
        }
        if (k == Resources.Messages.aAR())
        {
            return Resources.Messages.aAR();
        }
        if (k == Resources.Messages.aAu())
        {
            return Resources.Messages.DV();
        }
        return null;
    }

    /// <summary>Resolve a kind case-insensitively, or null when unknown.</summary>
    public static string? NormalizeKindIgnoreCase(string k)
    {
        // Only the input is lowercased, using invariant culture so the result does not depend on
        // the current culture. The resource values are compared exactly as stored.
        var lower = k.ToLowerInvariant();
        if (lower == Resources.Messages.aAV())
        {
            return Resources.Messages.aAq();
        }
        if (lower == Resources.Messages.aAv())
        {
            return Resources.Messages.DX();
        }
        if (lower == Resources.Messages.DV())
        {
            return Resources.Messages.DV();
        }
        if (lower == Resources.Messages.aAr())
        {
            return Resources.Messages.aAr();
        }
        return null;
    }

    /// <summary>Map a canonical kind to its alternate term.</summary>
    public static string MapAlternateKind(string k)
    {
        // There is no pass-through here; every unmatched kind falls to the default below.
        if (k == Resources.Messages.aAq())
        {
            return Resources.Messages.aAW();
        }
        if (k == Resources.Messages.DX())
        {
            return Resources.Messages.aAw();
        }
        if (k == Resources.Messages.DV())
        {
            return Resources.Messages.be();
        }
        // This default is also returned for kinds that the other lookups recognise.
        return Resources.Messages.aAX();
    }

    /// <summary>Build one access entry for a kind on a channel.</summary>
    public static AccessGrant BuildAccessEntry(string scope, string kind, int channel, bool granted) =>
        new AccessGrant(
            scope,
            Resources.Messages.zR(),
            $"{NormalizeKind(kind)}{Resources.Messages.JO()}{channel}",
            granted,
            channel,
            kind);

    /// <summary>Apply matching overrides to the granted flag of each grant.</summary>
    public static IReadOnlyList<AccessGrant> MergeGrants(
        IReadOnlyList<AccessGrant> grants,
        IReadOnlyList<AccessGrant> overrides) =>
        grants.Select(grant =>
        {
            // Only grants in this one resource scope can be overridden; any other grant is
            // returned untouched.
            if (grant.Scope == Resources.Messages.zR())
            {
                // A linear search per grant, so the first override with the same scope, channel
                // and kind wins and any later duplicates are ignored.
                var match = overrides.FirstOrDefault(candidate =>
                    candidate.Scope == Resources.Messages.zR() &&
                    candidate.Channel == grant.Channel &&
                    candidate.Kind == grant.Kind);
                if (match is not null)
                {
                    // A grant on channel 3 with Granted false, matched by a channel 3 override
                    // with Granted true, comes back as a copy with Granted true. The input list is
                    // not modified.
                    return grant with { Granted = match.Granted };
                }
            }
            return grant;
        }).ToArray();

    /// <summary>
    /// The same six values, in the same order, that NormalizeKind tests.
    /// </summary>
    public static readonly IReadOnlyList<string> AllKinds =
        new ReadOnlyArray<string>(new[]
        {
            Resources.Messages.aAq(),
            Resources.Messages.DX(),
            Resources.Messages.VL(),
            Resources.Messages.aAR(),
            Resources.Messages.DV(),
            Resources.Messages.aAr()
        });
}
