using System;
using System.Collections.Generic;
using System.Linq;
using Attendance;

namespace App.Charting;

/// <summary>
/// Follows the objects one model finds from frame to frame on 001's <see cref="Track"/>: a
/// detection joins the track of its class whose predicted box overlaps it most, otherwise it
/// starts a new track; a track not seen for <see cref="Track.PresenceWindow"/> ends.
/// </summary>
internal sealed class UsageTracker
{
    private const double MinOverlap = 0.3;

    private readonly List<Track> tracks = new List<Track>();
    private int nextId;

    public IReadOnlyList<Track> Tracks => tracks;

    /// <summary>Adds one frame's detections; returns the tracks seen in it.</summary>
    public IReadOnlyList<Track> Update(IReadOnlyList<Detection> detections, DateTime now)
    {
        var seen = new List<Track>();
        foreach (Detection detection in detections.OrderByDescending(d => d.Score))
        {
            Track? best = tracks
                .Where(t => !seen.Contains(t) && t.ClassId == detection.ClassId)
                .Select(t => (Track: t, Overlap: t.PredictBox(now).IntersectionOverUnion(detection.Box)))
                .Where(p => p.Overlap >= MinOverlap)
                .OrderByDescending(p => p.Overlap)
                .Select(p => p.Track)
                .FirstOrDefault();
            if (best == null)
            {
                best = new Track(++nextId, detection, now);
                tracks.Add(best);
            }
            else
            {
                best.Update(detection, now);
            }
            seen.Add(best);
        }
        tracks.RemoveAll(t => now - t.LastSeen > Track.PresenceWindow);
        return seen;
    }
}
