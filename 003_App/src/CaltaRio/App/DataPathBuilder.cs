using System;
using System.Globalization;
using System.IO;

namespace CaltaRio.App;

/// <summary>Copies the data folder aside before a backup replaces it.</summary>
internal static class DataPathBuilder
{
    /// <summary>
    /// Copies the files of <paramref name="root"/> (and of <paramref name="dataFolder"/>, when
    /// given, into a subfolder) to a new folder named by <paramref name="now"/> under root's
    /// backups folder; returns that folder.
    /// </summary>
    internal static string Build(string root, string? dataFolder, DateTime now)
    {
        string target = Path.Combine(root, "backups", "before-restore-" + now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        CopyFiles(root, target);
        if (dataFolder != null)
            CopyFiles(dataFolder, Path.Combine(target, Path.GetFileName(dataFolder.TrimEnd(Path.DirectorySeparatorChar))));
        return target;
    }

    private static void CopyFiles(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.EnumerateFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
    }
}
