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
/// Frame classifier network: a 192×256 crop of the frame region, ImageNet-normalized,
/// in; the model's raw output out.
/// </summary>
internal sealed class FrameClassifier
{
    private static FrameClassifier? _shared;
    public static string ModelPath => Path.Combine(AppContext.BaseDirectory, AccelBinaries.Root, AiModels.ClassifierOnnx);

    /// <summary>True when the classifier model ships with the app.</summary>
    public static bool Installed => File.Exists(ModelPath);

    public static FrameClassifier? Shared
    {
        get
        {
            // Built once under the lock; stays null and is checked again on each access while the
            // model file is absent.
            lock (Lock) return _shared ??= Installed ? new FrameClassifier() : null;
        }
    }

    private readonly OnnxModel _model;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private const int MW = 192, MH = 256;

    private FrameClassifier()
    {
        _model = new OnnxModel(ModelPath, AiModels.ClassifierName, [1, 3, MH, MW], 2f, null, 0);
    }

    private static readonly object Lock = new();

    /// <summary>Run the classifier on a region of a frame; returns the model's raw output.</summary>
    public async Task<float[]> ClassifyAsync(BitmapSource original, Int32Rect? region, CancellationToken cancellationToken)
    {
        // One inference at a time per classifier; waiting callers can cancel here before taking
        // the gate.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // A token that is already cancelled stops the work from starting; once the work is
            // running, cancellation does not interrupt it.
            return await Task.Run(() =>
            {
            var sw = Stopwatch.StartNew();

            // Crop the region and resize to 192×256.
            var pixels = ImageOps.CropToBgrBytes(original, ImageOps.FitRegion(original, region, 0.05), MW, MH);

            // ImageNet mean/std normalization; BGR source bytes to RGB planes.
            var tensor = new DenseTensor<float>([1, 3, MH, MW]);
            var mean = new[] { 0.485f, 0.456f, 0.406f };
            var std = new[] { 0.229f, 0.224f, 0.225f };
            var dst = tensor.Buffer.Span;
            for (int i = 0; i < MW * MH; i++)
                for (int c = 0; c < 3; c++)
                    dst[(c * MH * MW) + i] = ((pixels[i * 3 + (2 - c)] / 255f) - mean[c]) / std[c];

            double prepMs = sw.Elapsed.TotalMilliseconds;
            sw.Restart();

            // Run model.
            using var result = _model.Run(tensor);
            var outputArray = ((DenseTensor<float>)result.First().AsTensor<float>()).Buffer.ToArray();

            // Preparation time and model time are timed separately; the stopwatch restarts between
            // the two.
            _model.Stats.Record(prepMs, sw.Elapsed.TotalMilliseconds, 0, 0);

            return outputArray;
            }, cancellationToken);
        }
        finally
        {
            // Release sits in finally so a failed or cancelled run still frees the gate for the
            // next caller.
            _gate.Release();
        }
    }
}
