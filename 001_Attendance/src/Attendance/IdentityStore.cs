using CamDiscovery;
namespace Attendance;

/// <summary>
/// Local face profile database, persisted as ai-faces.json in the given folder.
/// </summary>
public sealed class FaceProfileStore
{
    public const string FileName = "ai-faces.json";
    private readonly ProtectedJsonFile<List<FaceProfile>> file;

    public FaceProfileStore(string folder) =>
        file = new ProtectedJsonFile<List<FaceProfile>>(
            Path.Combine(folder, FileName), "Ai", "faces");

    /// <summary>
    /// A null result from the file is returned as an empty list, so callers never get null.
    /// </summary>
    public IReadOnlyList<FaceProfile> Load() => file.Load() ?? [];

    /// <summary>
    /// The sequence is turned into a list once, so a lazy query is evaluated before the file sees
    /// it.
    /// </summary>
    public void Save(IEnumerable<FaceProfile> identities)
        => file.Save(identities.ToList());
}
