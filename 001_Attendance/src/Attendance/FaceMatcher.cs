namespace Attendance;

/// <summary>
/// Rank-1 matching over known employee embeddings: cosine-sim the probe against every enrolled sample,
/// aggregate by person taking their BEST sample, and accept the top person only if their score reaches
/// <see cref="MinSimilarity"/> and sits clearly above the runner-up.
/// </summary>
public static class FaceMatcher
{
    public const double MinSimilarity = 0.4;

    public static (string Id, double Score)? Identify(IReadOnlyList<float> probe, IEnumerable<(string Id, IReadOnlyList<float> Emb)> known)
    {
        // Each person scores by their best sample. Only the winner and runner-up are kept.
        var ranked = known.GroupBy(k => k.Id)
            .Select(g => (Id: g.Key, Score: g.Max(k => CosineSimilarity(probe, k.Emb))))
            .OrderByDescending(s => s.Score)
            .Take(2)
            .ToList();
        if (ranked.Count == 0 || ranked[0].Score < MinSimilarity) return null;
        // A margin under 0.05 is ambiguous: 0.62 against 0.58 is rejected.
        if (ranked.Count > 1 && ranked[0].Score - ranked[1].Score < 0.05) return null;
        return ranked[0];
    }

public static double CosineSimilarity(IReadOnlyList<float> a, IReadOnlyList<float> b)
    {
        double dp = 0, na = 0, nb = 0;
        // Only the common length is compared. A zero vector yields 0 rather than dividing by zero.
        for (int i = 0; i < Math.Min(a.Count, b.Count); i++) { dp += a[i] * b[i]; na += a[i] * a[i]; nb += b[i] * b[i]; }
        return na == 0 || nb == 0 ? 0 : dp / Math.Sqrt(na * nb);
    }
}
