/*
 * Replaces two particular model identifiers with other names and passes every other identifier
 * through unchanged.
 */
namespace Attendance;

public static class ModelNormalizer
{
    public static string ResolveModelName(string id) => id switch
    {
        _ when id == Resources.Messages.mt() => Resources.Messages.gZ(),
        _ when id == Resources.Messages.mU() => Resources.Messages.gz(),
        null => Resources.Messages.aW(),
        _ => id,
    };

    /// <summary>
    /// A copy is made only when Model matches one of those two identifiers; otherwise the same
    /// instance is returned.
    /// </summary>
    public static Detection2 NormalizeModel(Detection2 x) => x.Model == Resources.Messages.mt() || x.Model == Resources.Messages.mU()
        ? x with { Model = ResolveModelName(x.Model) }
        : x;
}
