/*
 * Remembers, per camera and cleaned-up label, when that label was last marked present, and keeps
 * this in a JSON file under the given root. UpdateTimestamp is the only entry point and runs under
 * a lock. It loads the file lazily into a cache, applies the change, prunes old entries and writes
 * the whole map back. Read and write failures are swallowed, so the in-memory cache stays
 * authoritative for the life of the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Attendance;

public sealed class CooldownStore
{
    private readonly string filePath;
    private readonly object gate;
    private Dictionary<string, DateTime> cache;

    public CooldownStore(string root)
    {
        filePath = Path.Combine(root, Resources.Messages.NE());
        gate = new object();
    }

    private Dictionary<string, DateTime> Load()
    {
        // Once loaded, the file is never reread, so outside edits to it are not seen.
        if (cache != null)
        {
            return cache;
        }

        try
        {
            cache = !File.Exists(filePath)
                ? []
                : JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(filePath)) ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A missing, unreadable or malformed file counts as empty, and the next save
            // overwrites it.
            cache = [];
        }

        return cache;
    }

    /// <summary>
    /// Labels are cleaned first, so "ab-1" and "AB 1" share one entry for a camera.
    /// </summary>
    private static string BuildKey(Guid camera, string label)
        => camera.ToString(Resources.Messages.df()) + Resources.Messages.dI() + LabelFormatter.ToUpperAlphanumeric(label);

    public DateTime? UpdateTimestamp(Guid camera, string label, bool present, DateTime now)
    {
        // A label with no letters or digits returns null without loading or saving anything.
        if (LabelFormatter.ToUpperAlphanumeric(label).Length == 0)
        {
            return null;
        }

        lock (gate)
        {
            var entries = Load();
            var key = BuildKey(camera, label);
            DateTime? previous = null;

            // Present stores now. Absent removes the entry and returns its time, e.g. stored 10:00
            // and absent at 10:05 returns 10:00.
            if (present)
            {
                entries[key] = now;
            }
            else if (entries.Remove(key, out var removed))
            {
                previous = removed;
            }

            // Entries older than 30 days before now are dropped. ToArray avoids changing the
            // dictionary while enumerating it.
            foreach (var staleKey in entries.Where(e => now - e.Value > TimeSpan.FromDays(30)).Select(e => e.Key).ToArray())
            {
                entries.Remove(staleKey);
            }

            try
            {
                // Writing to a temp file and then moving it over the target keeps a half-written
                // file from replacing a good one.
                var tempPath = filePath + Resources.Messages.dd();
                File.WriteAllText(tempPath, JsonSerializer.Serialize(entries));
                File.Move(tempPath, filePath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }

            return previous;
        }
    }
}
