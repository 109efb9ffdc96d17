/*
 * Records describing display modes and per-output configuration: DisplayMode reads a mode from
 * text such as "1920x1080@60" or from a JSON node, and renders it back as text. ConfigEntry and
 * ModeGroup each pair a current mode with a list of available modes and a nullable enabled flag,
 * while ModeMap holds modes by string key and enabled flags by integer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Display;

public sealed record DisplayMode(int Width, int Height, int RefreshRate)
{
    /// <summary>
    /// A refresh rate of 0 means none was given, so the "@" suffix is dropped, as in 1920×1080.
    /// </summary>
    public string Text                       => RefreshRate > 0 ? $"{Width}×{Height}@{RefreshRate}" : $"{Width}×{Height}";
    public override string ToString()        => Text;

    public static DisplayMode? Parse(string s)
    {
        var m = Regex.Match(s, @"(\d+)\s*[x×X]\s*(\d+)(?:\s*@\s*(\d+))?", RegexOptions.IgnoreCase);
        // When the optional refresh group is absent its value is empty, which ParseInt turns into
        // 0.
        return m.Success ? new DisplayMode(ParseInt(m.Groups[1].Value), ParseInt(m.Groups[2].Value), ParseInt(m.Groups[3].Value)) : null;
    }

    /// <summary>
    /// Pick the entry from a comma-separated <c>like</c> hint that parses to
    /// this mode. When nothing matches, the mode is rendered as
    /// width x height @ refresh rate instead.
    /// </summary>
    public string? FindMatchingToken(string? like = null)
    {
        // Record equality compares all three fields, so "1920x1080" (rate 0) does not match a 60
        // Hz mode.
        var hit = like?.Split(',').FirstOrDefault(s => Parse(s) == this);
        return hit?.Trim() ?? $"{Width}x{Height}@{RefreshRate}";
    }

    public static DisplayMode? ParseJson(JsonNode? n)
    {
        // Accepts either a node holding a "mode" child or the mode object itself.
        n = n?["mode"] ?? n;
        if (Int(n, "width") <= 0 || Int(n, "height") <= 0) return null;
        return new DisplayMode(Int(n, "width"), Int(n, "height"), Int(n, "hz"));
    }

    private static int ParseInt(string s) => s.Length == 0 ? 0 : int.Parse(s, CultureInfo.InvariantCulture);

    private static int Int(JsonNode? n, string key)
        => int.TryParse(n?[key]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
}

public sealed record ConfigEntry(
    string  Key,
    string  Name,
    DisplayMode? Mode,
    IReadOnlyList<DisplayMode> Modes,
    bool?   Enabled,
    IReadOnlyList<string> Mirrors)
{
    public string EnableLabel     { get; init; } = "Enabled";
}

public sealed record ModeMap(IReadOnlyDictionary<string, DisplayMode> Modes, IReadOnlyDictionary<int, bool> Enabled);

public sealed record ModeGroup(
    string  Name,
    IReadOnlyList<string> Keys,
    DisplayMode? Mode,
    IReadOnlyList<DisplayMode> Modes,
    bool?   Enabled)
{
    public string EnableLabel     { get; init; } = "Enabled";
}
