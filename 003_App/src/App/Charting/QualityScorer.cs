using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.ML.OnnxRuntime.Tensors;
using Annotation;
using App.Cameras;

namespace App.Charting;

/// <summary>
/// Frame scoring network: one 384×384, 6-channel input built from a region of the frame,
/// answering a single raw score.
/// </summary>
internal sealed class QualityScorer
{
    private static QualityScorer? _shared;
    public static string ModelPath => Path.Combine(AppContext.BaseDirectory, AccelBinaries.Root, AiModels.VisibilityOnnx);
    public static bool Installed => File.Exists(ModelPath);
    public static QualityScorer? Shared
    {
        get
        {
            // Created once under the lock; null while the model file is absent.
            lock (Lock) return _shared ??= Installed ? new QualityScorer() : null;
        }
    }

    // One shared session: ORT will not overlap Run calls on one session, so calls wait their turn.
    private readonly OnnxModel _model;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private QualityScorer()
    {
        _model = new OnnxModel(ModelPath, AiModels.VisibilityName, [1, 6, CS, CS], 2f, null, 2);
    }

    public bool OnGpu => _model.OnGpu;

    private static readonly object Lock = new();

    private const int CS = 384;

    /// <param name="original">The source frame.</param>
    /// <param name="region">The region of the frame to score.</param>
    /// <returns>The model's raw score.</returns>
    public async Task<double> ScoreAsync(BitmapSource original, Int32Rect? region, CancellationToken cancellationToken)
    {
        // Callers queue here; cancelling while waiting throws before the gate is taken, so finally
        // never releases a gate it doesn't hold.
        await _gate.WaitAsync(cancellationToken);
        try
        {
return await Task.Run(() =>
            {
            var sw = Stopwatch.StartNew();

            // Fit the region into the square input without distortion, centred.
            var crop = ImageOps.FitRegion(original, region, 0d);
            // The longer side is scaled to 384. Example: a 768×384 crop gives scale 0.5, so dw =
            // 384 and dh = 192.
            double scale = CS / (double)Math.Max(crop.Width, crop.Height);
            // The clamp keeps each side between 1 and 384 after rounding, so the image always fits
            // inside the tensor.
            int dw = Math.Clamp((int)Math.Round(crop.Width * scale), 1, CS);
            int dh = Math.Clamp((int)Math.Round(crop.Height * scale), 1, CS);
            var pixels = ImageOps.CropToBgrBytes(original, crop, dw, dh);

            // Every plane starts at the normalized value of black; the image goes into planes 3–5.
            var tensor = new DenseTensor<float>([1, 6, CS, CS]);
            float[] mean = [0.485f, 0.456f, 0.406f], std = [0.229f, 0.224f, 0.225f];
            var dst = tensor.Buffer.Span;
            for (int p = 0; p < 6; p++)
                dst.Slice(p * CS * CS, CS * CS).Fill(-mean[p % 3] / std[p % 3]);
            // Centring offsets; with dh = 192 the image sits in rows 96 to 287.
            int ox = (CS - dw) / 2, oy = (CS - dh) / 2;
            for (int r = 0; r < dh; r++)
                for (int col = 0; col < dw; col++)
                    for (int c = 0; c < 3; c++)
                        dst[(3 + c) * CS * CS + (oy + r) * CS + ox + col] = ((pixels[(r * dw + col) * 3 + (2 - c)] / 255f) - mean[c]) / std[c];

            double prepMs = sw.Elapsed.TotalMilliseconds;
            sw.Restart();
            using var results = _model.Run(tensor);
            // Only the first output element is returned, as a double.
            double score = ((DenseTensor<float>)results.First().AsTensor<float>()).Buffer.Span[0];
            _model.Stats.Record(prepMs, sw.Elapsed.TotalMilliseconds, 0, 0);
            return score;
            }, cancellationToken);
        }
        finally
        {
            // Released in finally so exceptions inside the run do not leave later callers blocked.
            _gate.Release();
        }
    }
}
