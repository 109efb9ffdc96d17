using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.ML.OnnxRuntime.Tensors;
using Annotation;
using App.Cameras;
using Attendance;
using CaltaRio.Core;
using Localization;

namespace App.Charting;

/// <summary>
/// Vehicle plate models: a finder that locates the plate in a frame and a reader that reads it.
/// </summary>
internal sealed partial class PlateReader
{
    /// <summary>One plate read: the parsed plate (null when none), its confidence and the raw text.</summary>
    public sealed partial record PlateResult(
        (string Letter, string Digits)? Plate,
        double Confidence,
        string Raw)
    {
        /// <summary>The plate's colours (001's PlateClassifier), judged against the vehicle around it.</summary>
        public PlateScheme Scheme { get; init; }
    }

    private OnnxModel? _plateFinder;

    /// <summary>Finder model input size.</summary>
    private const int FinderSize = 640;
    private static readonly int _finderLetterboxPad;

    /// <summary>Reader model input size.</summary>
    private const int ReaderW = 320, ReaderH = 48;

    private OnnxModel? _vnReader;

    /// <summary>Reader alphabet.</summary>
    private const string Charset = "0123456789ABCDEFGHJKLMNPRSTUVXYZ|";

    /// <summary>Size of the feature strip built by <see cref="ExtractFeatures"/>.</summary>
    private const int FeatureHeight = 32;
    private const int FeatureWidth = 192;

    private static PlateReader? _shared;
    private static readonly object Lock = new();
    public static string FinderPath => Path.Combine(AppContext.BaseDirectory, AccelBinaries.Root, AiModels.FinderOnnx);
    public static string ReaderPath => Path.Combine(AppContext.BaseDirectory, AccelBinaries.Root, AiModels.ReaderOnnx);

    /// <summary>True when both models ship with the app.</summary>
    public static bool Installed => File.Exists(FinderPath) && File.Exists(ReaderPath);

    /// <summary>Plate finder model; an environment variable may point to another file.</summary>
    public static string PlateFinderPath
    {
        get
        {
            string? overridePath = Environment.GetEnvironmentVariable(AiModels.PlateFinderVariable);
            if (string.IsNullOrEmpty(overridePath))
                return Path.Combine(AppContext.BaseDirectory, AccelBinaries.Root, AiModels.PlateFinderOnnx);
            return overridePath;
        }
    }

    public static bool PlateFinderInstalled => File.Exists(PlateFinderPath);

    private static string PlateFinderName =>
        Path.GetFileName(PlateFinderPath).Contains(AiModels.PlateFinderTag)
            ? AiModels.PlateFinderTaggedName
            : AiModels.PlateFinderDefaultName;

    private readonly OnnxModel _finder;
    private readonly OnnxModel _reader;
    // Serializes inference calls on the sessions.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string[] _readerVocab;

    /// <summary>Optional second reader model.</summary>
    public static string VnReaderPath =>
        Path.Combine(AppContext.BaseDirectory, AccelBinaries.Root, AiModels.VnReaderOnnx);
    public static bool VnReaderInstalled => File.Exists(VnReaderPath);

    static PlateReader()
    {
        // New packages advertise their size as "-640-"/"-608-"; plain-named
        // files are the original 608 export.
        var match = Regex.Match(Path.GetFileName(PlateFinderPath), @"-(\d{3})-");
        // Falls back to 608 when the file name carries no "-NNN-" size tag; only a three-digit tag
        // is recognised, so "-1024-" also gives 608.
        _finderLetterboxPad = match != null && match.Success ? int.Parse(match.Groups[1].Value) : 608;
    }

    public static PlateReader? Shared
    {
        get
        {
            // Created once under the lock and kept; when the models are missing this stays null
            // and the check reruns on the next access.
            lock (Lock) return _shared ??= Installed ? new PlateReader() : null;
        }
    }

    private PlateReader()
    {
        _finder = new OnnxModel(FinderPath, AiModels.FinderName, [1, 3, FinderSize, FinderSize], 2f, null, 0);
        _reader = new OnnxModel(ReaderPath, AiModels.ReaderName, [1, 3, ReaderH, ReaderW], 1f, null, 0);
        // Vocabulary comes from the model's "chars" metadata when present; empty lines are dropped
        // and one extra entry is appended at the end.
        _readerVocab = (_reader.Session.ModelMetadata.CustomMetadataMap.GetValueOrDefault("chars") ?? StringTable.StringAt2())
            .Split('\n').Where(s => s.Length > 0).Append(StringTable.StringAt132()).ToArray();
    }

    /// <summary>Lowest finder score that counts as a plate.</summary>
    private const double FinderThreshold = 0.5;

    /// <summary>
    /// Reads the plate of a vehicle (its box in frame pixels, its detection class): the finder
    /// looks for the plate in the box, the reader reads the crop (with the second reader too when
    /// installed; the likelier reading wins) and 001's PlateDecoder matches the reading to the
    /// plate layouts of the vehicle's kind. Null when the finder sees no plate.
    /// </summary>
    public async Task<PlateResult?> ReadAsync(BitmapSource frame, Int32Rect vehicle, int classId, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await Task.Run(() =>
            {
                var sw = Stopwatch.StartNew();
                // The plate finder model, when there is one, takes the place of the built-in
                // finder; its input size comes from its file name.
                _plateFinder ??= PlateFinderInstalled
                    ? new OnnxModel(PlateFinderPath, PlateFinderName, [1, 3, _finderLetterboxPad, _finderLetterboxPad], 2f, null, 0)
                    : null;
                OnnxModel finder = _plateFinder ?? _finder;
                int size = _plateFinder != null ? _finderLetterboxPad : FinderSize;

                // Letterbox: the vehicle's box scaled into the square input and centred, the rest
                // black; ImageNet mean/std normalization, BGR source bytes to RGB planes.
                double scale = size / (double)Math.Max(vehicle.Width, vehicle.Height);
                int dw = Math.Clamp((int)Math.Round(vehicle.Width * scale), 1, size);
                int dh = Math.Clamp((int)Math.Round(vehicle.Height * scale), 1, size);
                int padX = (size - dw) / 2, padY = (size - dh) / 2;
                var pixels = ImageOps.CropToBgrBytes(frame, vehicle, dw, dh);
                var input = new DenseTensor<float>([1, 3, size, size]);
                float[] mean = [0.485f, 0.456f, 0.406f], std = [0.229f, 0.224f, 0.225f];
                var dst = input.Buffer.Span;
                for (int c = 0; c < 3; c++)
                    dst.Slice(c * size * size, size * size).Fill(-mean[c] / std[c]);
                for (int r = 0; r < dh; r++)
                    for (int col = 0; col < dw; col++)
                        for (int c = 0; c < 3; c++)
                            dst[c * size * size + (padY + r) * size + padX + col] = ((pixels[(r * dw + col) * 3 + (2 - c)] / 255f) - mean[c]) / std[c];
                double prepMs = sw.Elapsed.TotalMilliseconds;
                sw.Restart();

                Detection? best;
                using (var outputs = finder.Run(input))
                {
                    var output = (DenseTensor<float>)outputs.First().AsTensor<float>();
                    double inferMs = sw.Elapsed.TotalMilliseconds;
                    sw.Restart();
                    // Grid rows as the object detector's (001's Detector); the boxes come back as
                    // parts of the square input.
                    best = Detector.Decode(output.Buffer.Span, size, output.Dimensions[^1] - 5, 1, size, size, FinderThreshold).MaxBy(d => d.Score);
                    finder.Stats.Record(prepMs, inferMs, sw.Elapsed.TotalMilliseconds, 0);
                }
                if (best == null)
                    return null;
                Int32Rect plate = ToFrameRect(frame, vehicle, scale, padX, padY,
                    ((float)(best.Box.X * size), (float)(best.Box.Y * size), (float)(best.Box.Right * size), (float)(best.Box.Bottom * size), (float)best.Score));

                PlateVehicle kind = PlateDecoder.ClassifyVehicle(classId);
                var reading = Read(_reader, () => ReaderInput(frame, plate), string.Concat(_readerVocab), kind);
                if (VnReaderInstalled)
                {
                    _vnReader ??= new OnnxModel(VnReaderPath, Path.GetFileNameWithoutExtension(VnReaderPath), [1, 1, FeatureHeight, FeatureWidth], 2f, null, 0);
                    var second = Read(_vnReader, () => new DenseTensor<float>(ExtractFeatures(frame, plate), [1, 1, FeatureHeight, FeatureWidth]), Charset, kind);
                    if (second.Probability > reading.Probability)
                        reading = second;
                }

                // A log probability of −∞ means no layout matched: no plate, no text.
                bool matched = !double.IsNegativeInfinity(reading.Probability);
                var scheme = PlateClassifier.Classify(ImageOps.CropToBgrBytes(frame, plate, plate.Width, plate.Height),
                    ImageOps.CropToBgrBytes(frame, vehicle, vehicle.Width, vehicle.Height));
                return new PlateResult(matched ? Split(reading.Text) : null, matched ? Math.Exp(reading.Probability) : 0, matched ? reading.Text : string.Empty) { Scheme = scheme };
            }, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs one reader on its input and decodes the steps × classes output (the last class the
    /// blank) with 001's PlateDecoder.
    /// </summary>
    private static (string Text, double Probability) Read(OnnxModel model, Func<DenseTensor<float>> prepare, string alphabet, PlateVehicle vehicle)
    {
        var sw = Stopwatch.StartNew();
        var input = prepare();
        double prepMs = sw.Elapsed.TotalMilliseconds;
        sw.Restart();
        using var outputs = model.Run(input);
        var output = (DenseTensor<float>)outputs.First().AsTensor<float>();
        double inferMs = sw.Elapsed.TotalMilliseconds;
        sw.Restart();
        var (text, probability, _) = PlateDecoder.DecodeBestPlate(output.Buffer.Span, output.Dimensions[^2], output.Dimensions[^1], alphabet, null, vehicle);
        model.Stats.Record(prepMs, inferMs, sw.Elapsed.TotalMilliseconds, 0);
        return (text, probability);
    }

    /// <summary>The reader's input: the plate scaled to 48 rows and at most 320 columns, RGB 0..1, zeros to the right.</summary>
    private static DenseTensor<float> ReaderInput(BitmapSource frame, Int32Rect plate)
    {
        int width = Math.Clamp((int)Math.Round(plate.Width * (double)ReaderH / Math.Max(plate.Height, 1)), 1, ReaderW);
        var pixels = ImageOps.CropToBgrBytes(frame, plate, width, ReaderH);
        var input = new DenseTensor<float>([1, 3, ReaderH, ReaderW]);
        var dst = input.Buffer.Span;
        for (int r = 0; r < ReaderH; r++)
            for (int col = 0; col < width; col++)
                for (int c = 0; c < 3; c++)
                    dst[c * ReaderH * ReaderW + r * ReaderW + col] = pixels[(r * width + col) * 3 + (2 - c)] / 255f;
        return input;
    }

    /// <summary>
    /// Splits a reading into its series and its number: at the row mark of a two-row plate (the
    /// alphabet's last character), else after the last letter.
    /// </summary>
    private static (string Letter, string Digits) Split(string text)
    {
        int mark = text.IndexOf(Charset[^1]);
        if (mark >= 0)
            return (text[..mark], text[(mark + 1)..]);
        int cut = Array.FindLastIndex(text.ToCharArray(), char.IsLetter) + 1;
        return (text[..cut], text[cut..]);
    }

    /// <summary>
    /// Maps a finder box from letterboxed model coordinates back onto the frame,
    /// widened by 8 % on each side and clamped to the frame.
    /// </summary>
    private static Int32Rect ToFrameRect(BitmapSource frame, Int32Rect region, double scale, int padX, int padY,
        (float X1, float Y1, float X2, float Y2, float Score) box)
    {
        // Undoes the letterbox: subtract the padding, then divide by the scale. Example: X1 = 100,
        // padX = 20, scale = 0.5, region.X = 10 gives left = 10 + 80 / 0.5 = 170.
        double left = region.X + (box.X1 - padX) / scale;
        double top = region.Y + (box.Y1 - padY) / scale;
        double right = region.X + (box.X2 - padX) / scale;
        double bottom = region.Y + (box.Y2 - padY) / scale;
        double marginX = (right - left) * 0.08;
        double marginY = (bottom - top) * 0.08;
        // Clamping the start to size − 2 and the end to at least start + 2 keeps the rectangle at
        // least 2 pixels wide and high, even for boxes outside the frame.
        int x0 = Math.Clamp((int)(left - marginX), 0, frame.PixelWidth - 2);
        int y0 = Math.Clamp((int)(top - marginY), 0, frame.PixelHeight - 2);
        // Ceiling on the far edges and truncation on the near edges round outward, so the margin
        // never shrinks the box.
        int x1 = Math.Clamp((int)Math.Ceiling(right + marginX), x0 + 2, frame.PixelWidth);
        int y1 = Math.Clamp((int)Math.Ceiling(bottom + marginY), y0 + 2, frame.PixelHeight);
        return new Int32Rect(x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>
    /// Builds a normalized 192×32 grayscale strip of the plate. Two-row plates (width/height
    /// below 2.4) get their top and bottom rows laid side by side.
    /// </summary>
    public static float[] ExtractFeatures(BitmapSource frame, Int32Rect plate)
    {
        int width;
        float[] strip;
        // Height is floored at 1 so a zero-height plate gives no division by zero.
        if ((double)plate.Width / Math.Max(plate.Height, 1) < 2.4)
        {
            // Top takes 55 % and bottom starts at 45 %, so the two rows overlap by about 10 % of
            // the plate height.
            int topHeight = Math.Max(1, (int)Math.Round(plate.Height * 0.55));
            int bottomOffset = (int)Math.Round(plate.Height * 0.45);
            var top = new Int32Rect(plate.X, plate.Y, plate.Width, topHeight);
            var bottom = new Int32Rect(plate.X, plate.Y + bottomOffset, plate.Width, Math.Max(1, plate.Height - bottomOffset));
            int topWidth = ComputeSequenceWidth(top.Width, top.Height);
            int bottomWidth = ComputeSequenceWidth(bottom.Width, bottom.Height);
            float[] topRow = ToGrayscale(top, topWidth, FeatureHeight);
            float[] bottomRow = ToGrayscale(bottom, bottomWidth, FeatureHeight);
            // The 4-pixel gap and any uncovered area take the top row's mean brightness.
            float fill = topRow.Average();
            width = topWidth + bottomWidth + 4;
            strip = new float[width * FeatureHeight];
            Array.Fill(strip, fill);
            for (int y = 0; y < FeatureHeight; y++)
            {
                Array.Copy(topRow, y * topWidth, strip, y * width, topWidth);
                Array.Copy(bottomRow, y * bottomWidth, strip, y * width + topWidth + 4, bottomWidth);
            }
            // A joined strip wider than 192 is squeezed by nearest-column sampling. Example: width
            // 240 maps output column x to source column x·240/192.
            if (width > FeatureWidth)
            {
                var squeezed = new float[FeatureWidth * FeatureHeight];
                for (int y = 0; y < FeatureHeight; y++)
                    for (int x = 0; x < FeatureWidth; x++)
                        squeezed[y * FeatureWidth + x] = strip[y * width + x * width / FeatureWidth];
                strip = squeezed;
                width = FeatureWidth;
            }
        }
        else
        {
            // Single-row plates wider than 192 after scaling are resampled to 192 columns, not
            // cropped.
            width = Math.Min(FeatureWidth, ComputeSequenceWidth(plate.Width, plate.Height));
            strip = ToGrayscale(plate, width, FeatureHeight);
        }

        var features = new float[FeatureWidth * FeatureHeight];
        // Columns past the strip width are filled with the strip's mean, so the padding sits near
        // zero after normalization.
        Array.Fill(features, strip.Average());
        for (int y = 0; y < FeatureHeight; y++)
            Array.Copy(strip, y * width, features, y * FeatureWidth, width);

        float mean = features.Average();
        float std = MathF.Sqrt(features.Select(v => (v - mean) * (v - mean)).Average());
        for (int i = 0; i < features.Length; i++)
            features[i] = (features[i] - mean) / (std + 0.001f);
        return features;

        float[] ToGrayscale(Int32Rect rect, int w, int h)
        {
            byte[] bgr = ImageOps.CropToBgrBytes(frame, rect, w, h);
            var gray = new float[w * h];
            for (int i = 0; i < gray.Length; i++)
                gray[i] = (bgr[i * 3 + 2] * 299 + bgr[i * 3 + 1] * 587 + bgr[i * 3] * 114) / 1000 / 255f;
            return gray;
        }
    }

    /// <summary>Width of a region scaled to a height of 32, at least 1.</summary>
    internal static int ComputeSequenceWidth(int width, int height) =>
        Math.Max(1, (int)Math.Round(width * 32d / Math.Max(height, 1)));
}
