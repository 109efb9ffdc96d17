/*
 * Builds and reads recording file names and picks free paths for them. `SanitizeFileName` turns
 * free text into a name part, and `BuildRecordingFileName` joins such parts with timestamps.
 * `GetUniquePath` or `ReserveUniquePath` then numbers the name until it clashes with no existing
 * file, and for the latter with no path already handed out. `ParseRecordingName` reads the
 * timestamp, session Guid, key-frame count and trigger back from a name. It returns null when the
 * stamp is missing or not a valid time.
 */
namespace CamDiscovery;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Filename sanitization, parsing, and naming helpers.
/// </summary>
public static partial class FileNaming
{
    /// <summary>
    /// Caps only the stem in `BuildRecordingFileName`, so the finished name can exceed it by the
    /// extension's length.
    /// </summary>
    public const int MaxFileNameLength = 150;

    public static readonly string[] ReservedNames =
    {
        Resources.Messages.ReservedName1(), Resources.Messages.ReservedName2(), Resources.Messages.ReservedName3(),
        Resources.Messages.ReservedName4(), Resources.Messages.ReservedName5(), Resources.Messages.ReservedName6()
    };

    public static readonly string[] ExtraReservedNames =
    {
        Resources.Messages.ExtraReservedName1(), Resources.Messages.ExtraReservedName2(), Resources.Messages.ExtraReservedName3(), Resources.Messages.ExtraReservedName4()
    };

    /// <summary>Site, camera (left out when it repeats the site) and start stamp, with the end stamp
    /// appended when given; capped at <see cref="MaxFileNameLength"/> before the extension.</summary>
    public static string BuildRecordingFileName(string site, string camera, DateTime start, string extension, DateTime? end = null)
    {
        // The site goes through `SanitizeFileName` without a null guard, so a null site throws in
        // the Select call, while a null camera is replaced first.
        var parts = new List<string> { SanitizeFileName(site) };
        var cam = SanitizeFileName(camera ?? Resources.Messages.Empty());
        // The comparison ignores case, so site "Gate" with camera "gate" yields a single part.
        if (cam.Length > 0 && !string.Equals(cam, parts[0], StringComparison.OrdinalIgnoreCase))
            parts.Add(cam);

        var stamp = start.ToString(Resources.Messages.FileTimestampFormat(), CultureInfo.InvariantCulture);
        var endStamp = end is { } e
            ? Resources.Messages.EndTimeSeparator() + e.ToString(Resources.Messages.EndTimeFormat(), CultureInfo.InvariantCulture)
            : Resources.Messages.Empty();
        parts.Add(stamp + endStamp);

        // Parts that sanitize to nothing are skipped, so no doubled separator appears between the
        // remaining ones.
        var name = string.Join(Resources.Messages.PartSeparator(), parts.Where(p => p.Length > 0));
        // A 160-character name is cut to 150, then trailing spaces, hyphens and dots are trimmed,
        // so the stem can end shorter than 150.
        if (name.Length > MaxFileNameLength)
            name = name.Substring(0, MaxFileNameLength).TrimEnd(' ', '-', '.');
        // An extension given as ".mp4" is kept as is, while "mp4" gets the dot prepended.
        return name + (extension.StartsWith('.') ? extension : Resources.Messages.ExtensionDot() + extension);
    }

    public static string BuildSlotName(int slot, string name)
    {
        name = (name ?? Resources.Messages.Empty()).Trim();
        var prefix = $"{Resources.Messages.SlotPrefix()}{slot}";
        if (name.Length == 0) return prefix;
        // The case-insensitive check keeps the prefix from being doubled when the name already
        // starts with it.
        return name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? name : prefix + Resources.Messages.Space() + name;
    }

    /// <summary>The path in <paramref name="folder"/>, numbered from 2 when the file already exists.</summary>
    public static string GetUniquePath(string folder, string fileName)
    {
        var path = Path.Combine(folder, fileName);
        if (!File.Exists(path)) return path;

        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        // The loop has no upper bound and checks the disk once per number until a free name is
        // found.
        for (int n = 2; ; n++)
        {
            path = Path.Combine(folder, $"{stem}{Resources.Messages.OpenParen()}{n}{Resources.Messages.CloseParen()}{ext}");
            if (!File.Exists(path)) return path;
        }
    }

    /// <summary>Like <see cref="GetUniquePath"/>, but also skips paths already in <paramref name="reserved"/>
    /// and adds the chosen one to it.</summary>
    public static string ReserveUniquePath(string folder, string fileName, ISet<string> reserved)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        for (int n = 1; ; n++)
        {
            var candidate = Path.Combine(folder,
                n == 1 ? fileName : $"{stem}{Resources.Messages.OpenParen()}{n}{Resources.Messages.CloseParen()}{ext}");
            // `File.Exists` runs first, so a path taken on disk is never added to the set.
            // `reserved.Add` returns false for a path already handed out, which moves on to the
            // next number, and true records the new path for later calls sharing the set.
            if (!File.Exists(candidate) && reserved.Add(candidate)) return candidate;
        }
    }

    public static string SanitizeFileName(string name)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        // Invalid and control characters become spaces rather than being dropped, so words on
        // either side stay apart.
        var clean = new string(name.Select(c => invalid.Contains(c) || char.IsControl(c) ? ' ' : c).ToArray())
            .Replace(Resources.Messages.SeparatorToReplace(), Resources.Messages.PartSeparator())
            .Replace('·', '-');
        // Runs of two or more whitespace characters become one space, then both ends are trimmed
        // and trailing dots removed.
        return MultipleSpaces().Replace(clean, Resources.Messages.Space()).Trim().TrimEnd('.');
    }

    /// <summary>
    /// Parse a recording filename: <c>yyyyMMdd-HHmmss_AI_&lt;trigger&gt;_&lt;guid&gt;_k&lt;keyframes&gt;</c>.
    /// </summary>
    public static (DateTime Timestamp, Guid Session, int KeyFrames, string? Trigger)? ParseRecordingName(string fileName)
    {
        // The pattern is anchored only at the start, so anything after the key-frame digits, such
        // as an extension, is ignored.
        var m = RecordingStampRegex().Match(fileName);
        if (!m.Success ||
            !DateTime.TryParseExact(m.Groups[1].Value, Resources.Messages.RecordingTimestampFormat(),
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var ts))
            return null;
        // Group 4 holds one to three digits, so `int.Parse` stays within 999 and cannot overflow.
        // When the AI part is absent, group 2 is unmatched and its Value is an empty string rather
        // than null.
        return (ts,
                Guid.ParseExact(m.Groups[3].Value, Resources.Messages.GuidNFormat()),
                int.Parse(m.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture),
                m.Groups[2].Value);
    }

    /// <summary>
    /// Group 1 is the stamp, and up to three digits after it are matched but not kept. Group 2 is
    /// the optional lowercase trigger, group 3 the 32-hex-digit session and group 4 the key-frame
    /// count.
    /// </summary>
    [GeneratedRegex(@"^(\d{8}-\d{6})\d{0,3}_(?:AI_([a-z-]+)_)?([0-9a-fA-F]{32})_k(\d{1,3})")]
    private static partial Regex RecordingStampRegex();

    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex MultipleSpaces();
}
