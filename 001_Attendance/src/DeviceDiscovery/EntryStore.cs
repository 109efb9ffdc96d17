namespace DeviceDiscovery;

using System.Text.Json;
using CamDiscovery;

/// <summary>
/// The persisted set of registered cameras (<c>cameras.json</c>) and the
/// atomic write that keeps interrupted updates from leaving a corrupt file.
/// </summary>
public sealed class EntryStore(string root)
{
    /// <summary>
    /// Indented output makes each camera entry start on its own line in the file.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>
    /// Resolved once at construction, so a relative root is fixed against the working directory at
    /// that moment, not at each call.
    /// </summary>
    private readonly string filePath = Path.Combine(Path.GetFullPath(root), "cameras.json");

    /// <summary>The stored cameras — an empty list when the file is absent.</summary>
    /// <exception cref="IOException">The file cannot be read.</exception>
    /// <exception cref="InvalidDataException">Malformed JSON or non-unique ids.</exception>
    public IReadOnlyList<CameraLayout> Load()
    {
        if (!File.Exists(this.filePath))
        {
            return [];
        }

        // A file holding the JSON literal null deserializes to null and is rejected rather than
        // read as an empty list.
        var cameras = JsonSerializer.Deserialize<List<CameraLayout>>(File.ReadAllText(this.filePath))
            ?? throw new InvalidDataException("the registry file holds no JSON array");

        foreach (var camera in cameras)
        {
            camera.Validate();
        }

        // Three cameras with ids a, b, a give 2 distinct ids against 3 entries, so the load fails.
        return cameras.Count != cameras.Select(camera => camera.Id).Distinct().Count()
            ? throw new InvalidDataException("the registry holds duplicate camera ids")
            : (IReadOnlyList<CameraLayout>)cameras;
    }

    /// <summary>
    /// Writes the camera set atomically (temp file, flush, atomic move) so an
    /// interrupted save never leaves a partially written file — deleting a
    /// camera writes the whole remaining set, and a truncated result would
    /// lose the registry.
    /// </summary>
    /// <exception cref="ArgumentException">A camera fails in-memory validation.</exception>
    /// <exception cref="InvalidDataException">Two cameras share an id.</exception>
    /// <exception cref="IOException">The target cannot be written or moved.</exception>
    public void Save(IEnumerable<CameraLayout> cameras)
    {
        var cameraArray = cameras.ToArray();
        foreach (var camera in cameraArray)
        {
            camera.Validate();
        }

        if (cameraArray.Select(camera => camera.Id).Distinct().Count() != cameraArray.Length)
        {
            throw new InvalidDataException("a list passed to save holds duplicate camera ids");
        }

        // Creates the root on first save. A full path with a file name always has a directory
        // part, which the null-forgiving operator relies on.
        _ = Directory.CreateDirectory(Path.GetDirectoryName(this.filePath)!);

        // The GUID suffix with CreateNew keeps concurrent saves on separate temp files. A name
        // clash throws instead of overwriting.
        var temporaryFile = this.filePath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(
                temporaryFile,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                options: FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, cameraArray, WriteOptions);
                // The data must be on disk before the rename, or a crash after the move could
                // expose an empty file.
                stream.Flush(flushToDisk: true);
            }

            if (File.Exists(this.filePath))
            {
                // The previous file survives as the .bak copy.
                File.Replace(temporaryFile, this.filePath, this.filePath + ".bak");
            }
            else
            {
                File.Move(temporaryFile, this.filePath);
            }
        }
        finally
        {
            // The temp file still exists only when serializing, flushing or the move failed.
            // Deleting it stops stray temp files from piling up.
            if (File.Exists(temporaryFile))
            {
                File.Delete(temporaryFile);
            }
        }
    }
}
