namespace Attendance;

/// <summary>
/// One enrolled person. Several stored <c>Faces</c> raise accuracy
/// where one photo is not enough.
/// </summary>
public sealed record FaceProfile(
    string Id,
    string Name,
    string Code,
    string Group,
    DateTime ConsentAt,
    DateTime Added,
    List<float[]> Faces)
{
    /// <summary>The gallery is capped so one person cannot hog it.</summary>
    public const int MaxFaces = 20;
}
