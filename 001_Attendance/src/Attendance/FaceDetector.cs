/*
 * Decodes per-stride detector outputs into faces in original-image pixels and thins them with
 * greedy non-maximum suppression. For each stride Detect asks the infer delegate for four tensors,
 * naming each by a resource string plus the stride, decodes every cell whose score passes the
 * threshold, then keeps faces in descending score order, dropping any that overlap an already kept
 * face beyond nmsThreshold according to Iou.
 */
namespace Attendance;

/// <summary>
/// YuNet-style anchor-free face detector post-processing (strides 8/16/32). Pure decoding — inference
/// itself is an injected <c>input → tensors</c> delegate, so this is model-agnostic and testable.
/// Per feature-map cell, bbox center = cell + offset*stride,
/// size = exp(offset)*stride; score = sqrt(clsConf * objConf); landmarks = cell + xy*stride.
/// </summary>
public static class FaceDetector
{
    public const int InputSize = 640;
    public static readonly int[] FeatureStrides = [8, 16, 32];

    /// <summary>
    /// scale is the resize factor from the source image to the 640 input; every output coordinate
    /// is divided by it, so with scale 0.5 a centre at 320 becomes 640.
    /// </summary>
    public static IReadOnlyList<FaceBox> Detect(Func<string, float[]> infer, double scale, double scoreThreshold = 0.6, double nmsThreshold = 0.3)
    {
        var candidates = new List<FaceBox>();
        foreach (int stride in FeatureStrides)
        {
            float[] cls = infer($"{Resources.Messages.kW()}{stride}");
            float[] obj = infer($"{Resources.Messages.kw()}{stride}");
            float[] bbox = infer($"{Resources.Messages.kX()}{stride}");
            float[] kps = infer($"{Resources.Messages.kx()}{stride}");
            // Grid side per stride: 80, 40 and 20, giving 6400, 1600 and 400 cells.
            int cols = InputSize / stride;
            int cells = cols * cols;
            // Stops early if the class tensor is shorter than the grid.
            for (int i = 0; i < cells && i < cls.Length; i++)
            {
                // Clamped to [0, 1] before the geometric mean; cls 0.9 and obj 0.4 give sqrt(0.36)
                // = 0.6, just meeting the default threshold.
                double score = Math.Sqrt(Math.Clamp(cls[i], 0f, 1f) * Math.Clamp(obj[i], 0f, 1f));
                if (score < scoreThreshold) continue;
                int row = i / cols, col = i % cols;
                double cx = (col + bbox[i * 4]) * stride;
                double cy = (row + bbox[i * 4 + 1]) * stride;
                double w = Math.Exp(bbox[i * 4 + 2]) * stride;
                double h = Math.Exp(bbox[i * 4 + 3]) * stride;
                var points = new double[10];
                for (int p = 0; p < 5; p++)
                {
                    points[p * 2] = (kps[i * 10 + p * 2] + col) * stride / scale;
                    points[p * 2 + 1] = (kps[i * 10 + p * 2 + 1] + row) * stride / scale;
                }
                candidates.Add(new FaceBox((cx - w / 2) / scale, (cy - h / 2) / scale, w / scale, h / scale, score, points));
            }
        }

        var kept = new List<FaceBox>();
        // Highest score wins each overlap, and the returned list stays in descending score order.
        foreach (var face in candidates.OrderByDescending(f => f.Score))
            if (kept.All(k => Iou(k, face) <= nmsThreshold))
                kept.Add(face);
        return kept;
    }

private static double Iou(FaceBox a, FaceBox b)
    {
        double ix = Math.Min(a.Left + a.Width, b.Left + b.Width) - Math.Max(a.Left, b.Left);
        double iy = Math.Min(a.Top + a.Height, b.Top + b.Height) - Math.Max(a.Top, b.Top);
        // Boxes that only touch or do not meet return 0 and never suppress each other.
        if (ix <= 0 || iy <= 0) return 0;
        double inter = ix * iy;
        return inter / (a.Width * a.Height + b.Width * b.Height - inter);
    }
}
