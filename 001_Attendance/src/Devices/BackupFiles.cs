/*
 * Moves the settings data directory in and out of portable backups. CreateSnapshot reads each
 * listed settings file or folder into a base64 map, Serialize encrypts that snapshot with a
 * password, and Deserialize reverses it so Restore can write the map back under the data
 * directory. PayloadFiles-managed files are decoded on export and re-encoded on restore, while
 * other files travel as raw bytes. BackupToFolder separately copies the same entries, a few extra
 * files and optional AI files into a timestamped folder inside the data directory.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using App.Patterns;
using Core;
using Attendance;
using CamDiscovery;
using CaltaRio.Core;

namespace Devices;

/// <summary>
/// The last four members are redeclared as settable properties initialized from the constructor
/// parameters, so they can be assigned on a with-expression clone; CreateSnapshot leaves them null.
/// </summary>
public sealed record BackupSnapshot(
    DateTime SavedAt,
    string Version,
    IReadOnlyList<CameraConfig> Cameras,
    IReadOnlyDictionary<string, string> Files,
    IReadOnlyList<CameraCredential>? Credentials = null,
    string? AiRules = null,
    IReadOnlyList<FaceProfile>? AiFaces = null,
    string? AiAttendance = null
)
{
    // Filled in on a clone before the snapshot is serialized.
    public IReadOnlyList<CameraCredential>? Credentials { get; set; } = Credentials;
    public string? AiRules { get; set; } = AiRules;
    public IReadOnlyList<FaceProfile>? AiFaces { get; set; } = AiFaces;
    public string? AiAttendance { get; set; } = AiAttendance;
}

public static class BackupFiles
{
    public const string BackupExtension = ".cammesh-backup";
    private const string BackupMagic = "CamMesh.SettingsBackup";
    public const string PreRestoreLabel = "Trước khôi phục";
    // Settings files and folders, relative to the data dir.
    public static readonly IReadOnlyList<string> BackupFileNames = new ReadOnlyArray<string>(new[] { Resources.Messages.aMF(), Resources.Messages.aMf(), Resources.Messages.abs(), Resources.Messages.aFx(), Resources.Messages.aMG(), Resources.Messages.FY(), Resources.Messages.abr(), Resources.Messages.ahR(), Resources.Messages.ahr(), Resources.Messages.ahS(), Resources.Messages.aMg() });

    public static BackupSnapshot CreateSnapshot(string dataDir, IReadOnlyList<CameraConfig> cameras, string version, DateTime savedAt)
    {
        // Keys compare case-insensitively, so two paths differing only in case become one entry,
        // the later one winning.
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        #pragma warning disable MA0004
        foreach (var relative in BackupFileNames)
        #pragma warning restore MA0004
        {
            var path = Path.Combine(dataDir, relative);
            // A missing path is skipped, and a managed file whose ReadPayloadFile result is null
            // is left out of the snapshot.
            if (File.Exists(path))
            {
                // Managed files are stored encoded on disk; export them decoded so the
                // backup can be carried to another machine. The rest are copied as-is.
                if (!PayloadFiles.ManagedFileNames.Contains(relative))
                    files[relative] = Convert.ToBase64String(File.ReadAllBytes(path));
                else if (PayloadFiles.ReadPayloadFile(path) is { } text)
                    files[relative] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));
            }
            else if (Directory.Exists(path))
            {
                // Folder contents are copied raw, without the managed-file check, and keyed by
                // their path relative to the data dir, for example f/b.png for file b.png in
                // listed folder f, which Restore accepts.
                foreach (var file in Directory.EnumerateFiles(path, Resources.Messages.PH() /* * */, SearchOption.AllDirectories))
                {
                    var relPath = Path.GetRelativePath(dataDir, file);
                    files[relPath] = Convert.ToBase64String(File.ReadAllBytes(file));
                }
            }
        }
        return new BackupSnapshot(savedAt, version, cameras, files);
    }

    /// <summary>
    /// Deserialize must pass the same resource tag and password to EncryptedJson to read the bytes
    /// back.
    /// </summary>
    public static byte[] Serialize(BackupSnapshot snapshot, string password)
    { return EncryptedJson.EncryptToJson(snapshot, password, Resources.Messages.aMB() /* CamMesh.SettingsBackup */); }

    public static BackupSnapshot Deserialize(byte[] data, string password) =>
        EncryptedJson.DecryptFromJson<BackupSnapshot>(data, password, Resources.Messages.aMB(), Resources.Messages.aMb(), Resources.Messages.aMC());

    /// <summary>Copy the current data dir into a timestamped folder under it.
    /// Returns the snapshot dir.
    /// <paramref name="aiData"/> is the AI module's own data folder — pass null when
    /// there is none.</summary>
    public static string BackupToFolder(string dataDir, string? aiData, DateTime now)
    {
        // The folder name has second resolution, so two backups in the same second share a folder
        // and later copies overwrite earlier ones.
        var target = new BackupTarget { destinationRoot = Path.Combine(dataDir, Resources.Messages.aMc() /* _backups */, now.ToString(Resources.Messages.afJ() /* yyyyMMdd-HHmmss */, CultureInfo.InvariantCulture)) };

        foreach (var relative in BackupFileNames
            .Concat(new ReadOnlyArray<string>(new[] { Resources.Messages.fT() /* data.json */, Resources.Messages.aMD() /* ai_faces.db */, Resources.Messages.fQ() /* events.db */ })))
            CopyEntry(Path.Combine(dataDir, relative), relative, ref target);
        if (aiData is not null)
            foreach (var fileName in new[] { Resources.Messages.mN() /* ai_rules.json */, Resources.Messages.jG() /* ai_faces.json */, Resources.Messages.Kq() /* ai_attendance.json */ })
                CopyEntry(Path.Combine(aiData, fileName), Path.Combine(Resources.Messages.aMd() /* _ai */, fileName), ref target);
        // Created here too, so the returned folder exists even when no source was found and
        // nothing was copied.
        Directory.CreateDirectory(target.destinationRoot);
        return target.destinationRoot;
    }

    /// <summary>
    /// Copies one file, or recursively copies each file of a folder under the same relative path; a
    /// source that is neither is ignored.
    /// </summary>
    private static void CopyEntry(string source, string relative, ref BackupTarget target)
    {
        if (File.Exists(source))
        {
            var dest = Path.Combine(target.destinationRoot, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(source, dest, true);
        }
        else if (Directory.Exists(source))
            foreach (var file in Directory.EnumerateFiles(source, Resources.Messages.PH() /* * */, SearchOption.AllDirectories))
                CopyEntry(file, Path.Combine(relative, Path.GetRelativePath(source, file)), ref target);
    }

    public static void Restore(string dataDir, BackupSnapshot snapshot)
    {
        // The trailing separator keeps siblings out: with data dir C:\data the root is C:\data\,
        // so C:\data2\x fails the prefix test.
        var root = Path.GetFullPath(dataDir) + Path.DirectorySeparatorChar;
        foreach (var (relative, base64) in snapshot.Files)
        {
            var target = Path.GetFullPath(Path.Combine(dataDir, relative));
            var normalized = Path.GetRelativePath(root, target);
            // Each entry must resolve inside the data dir and equal or lie beneath a listed name:
            // for listed folder f, f\x passes but f2\x and ..\x throw, leaving entries already
            // written in place.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
                !BackupFileNames.Any(entry => normalized.Equals(entry, StringComparison.OrdinalIgnoreCase) || normalized.StartsWith(entry + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException(Resources.Messages.aME());
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Managed files are decoded and written back through PayloadFiles, reversing
            // CreateSnapshot; a null decode writes a resource default text.
            if (PayloadFiles.ManagedFileNames.Contains(normalized))
                PayloadFiles.WritePayloadFile(target, PayloadFiles.DecodePayload(Convert.FromBase64String(base64)) ?? Resources.Messages.aW() /* {} */);
            else
            {
                // Write to a temp file, then move it over the target.
                var temp = target + Resources.Messages.aMe(); /* .tmp */
                // A failed write leaves only the temp file and the existing target untouched; the
                // move then overwrites the target.
                File.WriteAllBytes(temp, Convert.FromBase64String(base64));
                File.Move(temp, target, true);
            }
        }
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct BackupTarget
    {
        public string destinationRoot;
    }
}
