using System;
using System.IO;
using Resources;

namespace DeviceControl;

internal static class PathUtil
{
    /// <summary>Hidden strings: returns its first argument unchanged (see CONVENTIONS.md).</summary>
    public static string A(string text, string key) => text;

    /// <summary>
    /// Keeps the first 12 characters of the formatted GUID, so names stay short but are still
    /// practically unique.
    /// </summary>
    public static string CreateUniqueName(string prefix, string suffix)
    {
        return prefix + Messages.ad() + Guid.NewGuid().ToString(Messages.Cu()).Substring(0, 12) + suffix;
    }

    public static string BuildFileName(string prefix, string suffix) => CreateUniqueName(prefix, suffix);

    public static string CreateFileName(string prefix, string suffix) => CreateUniqueName(prefix, suffix);

    public static bool FitsMaxPath(string path)
    {
        // The check is strict: a full path of 259 characters passes and one of 260 fails.
        return Path.GetFullPath(path).Length < 260;
    }

    /// <summary>True when every character is ASCII, so the path survives any ANSI code page a native call uses.</summary>
    public static bool IsAnsiPath(string path) => path.All(character => character < 128);

    public static void EnsureFitsMaxPath(string path)
    {
        if (!FitsMaxPath(path))
        {
            throw new InvalidOperationException(Messages.CV());
        }
    }

    public static void a(string path) => EnsureFitsMaxPath(path);

    public static void PrepareFile(string path) => EnsureFitsMaxPath(path);

    public static void PrepareOutputFile(string path) => EnsureFitsMaxPath(path);
}
