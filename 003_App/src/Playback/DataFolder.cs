using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Recovery;
using Localization;
using RecordingItem = App.Charting.RecordingBrowserPanel.RecordingItem;

namespace Playback;

/// <summary>
/// The folder recordings, clips and snapshots are saved to: the recordings folder under the data
/// root until the user picks another one, which is kept in a file in the data root.
/// </summary>
internal sealed class DataFolder
{
    private const string ChoiceFile = "recordings-folder.txt";

    private readonly string dataRoot;

    public DataFolder(string dataRoot)
    {
        this.dataRoot = dataRoot;
        string choice = Path.Combine(dataRoot, ChoiceFile);
        string chosen = File.Exists(choice) ? File.ReadAllText(choice).Trim() : string.Empty;
        Folder = chosen.Length > 0 ? chosen : Path.Combine(dataRoot, StringTable.RecordingsFolderName());
    }

    public string Folder { get; private set; }

    /// <summary>Makes <paramref name="folder"/> the folder from now on.</summary>
    public void SetFolder(string folder)
    {
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(dataRoot);
        File.WriteAllText(Path.Combine(dataRoot, ChoiceFile), folder);
        Folder = folder;
    }

    /// <summary>
    /// The videos and pictures under the folder, newest first; files still being written (in
    /// <paramref name="activeFiles"/>) are left out.
    /// </summary>
    public IEnumerable<RecordingItem> ListRecordings(HashSet<string> activeFiles)
    {
        if (!Directory.Exists(Folder))
            return Array.Empty<RecordingItem>();
        return new DirectoryInfo(Folder).EnumerateFiles("*", SearchOption.AllDirectories)
            .Where(file => ClipNaming.VideoExtensions.Concat(ClipNaming.ImageExtensions).Contains(file.Extension.ToLowerInvariant()))
            .Where(file => !activeFiles.Contains(file.FullName))
            .Select(file => new RecordingItem(file.FullName, file.CreationTime))
            .OrderByDescending(item => item.When);
    }

    /// <summary>
    /// Moves a file written elsewhere into the folder, named <paramref name="name"/> (its own name
    /// when null) on a free path; a file already there keeps its place. Returns where it is now.
    /// </summary>
    public string MoveIntoFolder(string file, string? name)
    {
        string fileName = name ?? Path.GetFileName(file);
        if (string.Equals(Path.GetDirectoryName(Path.GetFullPath(file)), Path.GetFullPath(Folder).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetFileName(file), fileName, StringComparison.OrdinalIgnoreCase))
            return file;
        Directory.CreateDirectory(Folder);
        string target = ClipNaming.GetUniquePath(Folder, fileName);
        File.Move(file, target);
        return target;
    }

    /// <summary>Moves a file the SDK worker wrote into the folder under <paramref name="name"/>.</summary>
    public string Import(string file, string name) => MoveIntoFolder(file, name);
}
