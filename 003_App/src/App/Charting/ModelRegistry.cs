/*
 * Keeps a process-wide list of inference models; adding and reading both lock it, and readers get
 * a copy.
 */
namespace App.Charting;

internal static class ModelRegistry
{
    private static readonly List<IInferenceInfo> models = new();
    public static void Register(IInferenceInfo model)
    {
        lock (models)
            models.Add(model);
    }
    public static IReadOnlyList<IInferenceInfo> All
    {
        get { lock (models) return models.ToList(); }
    }
}
