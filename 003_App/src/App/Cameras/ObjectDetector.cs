using System.Diagnostics;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Annotation;
using Localization;

namespace App.Cameras;

/// <summary>모델별로 캐시되는 공유 ONNX 추론 진입점.</summary>
internal sealed partial class ObjectDetector : IDisposable
{
    public const int InputSize = 640;
    public const int CocoClassCount = 80;
    private readonly OnnxModel onnxModel;
    private readonly CaltaRio.App.AiModel aiModel;
    private double lastMilliseconds;
    /// <summary>
    /// Allows one holder at a time; initial and maximum count are both 1.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim gate = new System.Threading.SemaphoreSlim(1, 1);

    /// <summary>모델별 ONNX 파일 경로.</summary>
    public static string GetModelPath(CaltaRio.App.AiModel model) { return System.IO.Path.Combine(AppContext.BaseDirectory, StringTable.kW(), model == CaltaRio.App.AiModel.DfineS ? StringTable.kX() : StringTable.kw()); }
    public static string GetLabelsPath(CaltaRio.App.AiModel model) { return model == CaltaRio.App.AiModel.DfineS ? StringTable.kY() : StringTable.kx(); }
    /// <summary>
    /// May be null when the default model's file is absent.
    /// </summary>
    public static ObjectDetector Shared { get { return GetOrLoad(AiModelHelper.Default[0]); } }

    public static ObjectDetector GetOrLoad(CaltaRio.App.AiModel model)
    {
        lock (detectorsLock)
        {
            // A missing model file caches null, so later calls return null without rechecking the
            // disk until the process restarts.
            if (!detectors.TryGetValue(model, out ObjectDetector detector)) { detectors[model] = detector = System.IO.File.Exists(GetModelPath(model)) ? new ObjectDetector(model) : null; }
            return detector;
        }
    }

    /// <summary>캐시된(=로드된) 탐지기.</summary>
    public static IReadOnlyList<ObjectDetector> LoadedDetectors { get { lock (detectorsLock) { return detectors.Values.Where(detector => detector != null).Select(detector => detector).ToList(); } } }
    public static int CpuThreads { get { return OnnxModel.CpuThreads; } }
    public CaltaRio.App.AiModel Model { get { return aiModel; } }
    public RunStatistics Stats { get { return onnxModel.Stats; } }
    /// <summary>세션 초기화 소요 시간(ms).</summary>
    public double LoadMilliseconds { get { return onnxModel.LoadMilliseconds; } }
    public string Device { get { return onnxModel.Device; } }
    public bool OnGpu { get { return onnxModel.OnGpu; } }
    public double LastMilliseconds { get { return lastMilliseconds; } private set { lastMilliseconds = value; } }

    private ObjectDetector(CaltaRio.App.AiModel model)
    {
        aiModel = model;
        // DfineS passes 1 and the other models pass 255, matching the 0~1 versus 0~255 pixel
        // ranges that Preprocess writes.
        onnxModel = new OnnxModel(GetModelPath(model), GetLabelsPath(model), new int[]{1, 3, 640, 640}, model == CaltaRio.App.AiModel.DfineS ? 1f : 255f, model, 0);
    }

    /// <summary>모델 입·출력 시그니처.</summary>
    public string GetIoNames()
    {
        return string.Join(StringTable.ky(), onnxModel.Session.InputMetadata.Select(entry => $"{StringTable.apl()}{entry.Key}{StringTable.apM()}{string.Join(StringTable.dZ(), entry.Value.Dimensions)}{StringTable.jp()}").Concat(onnxModel.Session.OutputMetadata.Select(entry => $"{StringTable.apm()}{entry.Key}{StringTable.apM()}{string.Join(StringTable.dZ(), entry.Value.Dimensions)}{StringTable.jp()}")));
    }

    /// <summary>한 컷(바이트) 판정.</summary>
    public Task<DetectionResult> DetectAsync(byte[] imageBytes, double threshold, System.Threading.CancellationToken token) { return DetectAsync(ImageOps.DecodeImage(imageBytes), threshold, token); }

    /// <summary>
    /// 전처리 — 640×640 CHW float 텐서로 만든다.
    /// DfineS는 늘여 맞춘 RGB 0~1, 그 외는 종횡비를 보존(레터박스, 114 채움)한 BGR 0~255.
    /// </summary>
    private (DenseTensor<float> Tensor, double Scale, double Milliseconds) Preprocess(BitmapSource bitmap)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        bool isDfine = Model == CaltaRio.App.AiModel.DfineS;
        // Letterbox uses the smaller ratio so the whole frame fits; a 1280×720 frame gives scale
        // 0.5 and a 640×360 image.
        double scaleX = 640d / bitmap.PixelWidth, scaleY = 640d / bitmap.PixelHeight, scale = Math.Min(scaleX, scaleY);
        FormatConvertedBitmap converted = new FormatConvertedBitmap(new TransformedBitmap(bitmap, isDfine ? new ScaleTransform(scaleX, scaleY) : new ScaleTransform(scale, scale)), PixelFormats.Bgr24, null, 0.0d);
        // Clamps to 640 in case rounding in the transform yields a side of 641.
        int width = Math.Min(640, converted.PixelWidth), height = Math.Min(640, converted.PixelHeight);
        int stride = converted.PixelWidth * 3;
        byte[] pixels = new byte[stride * converted.PixelHeight];
        converted.CopyPixels(pixels, stride, 0);
        DenseTensor<float> tensor = new DenseTensor<float>(new int[]{1, 3, 640, 640});
        Span<float> data = tensor.Buffer.Span;
        // Pads the area the scaled image leaves uncovered; DfineS fills the whole 640×640, so its
        // fill only matters if rounding leaves a row short.
        data.Fill(isDfine ? 0f : 114f);
        for (int row = 0; row < height; row++)
            for (int col = 0; col < width; col++)
            {
                // Plane offsets are multiples of 640×640 = 409600, one per channel in CHW order.
                int src = row * stride + col * 3, dst = row * 640 + col;
                // Bgr24 stores blue first, so src+2 is red; DfineS gets RGB, the others keep BGR.
                if (isDfine) { data[dst] = pixels[src + 2] / 255f; data[409600 + dst] = pixels[src + 1] / 255f; data[819200 + dst] = pixels[src] / 255f; }
                else { data[dst] = pixels[src]; data[409600 + dst] = pixels[src + 1]; data[819200 + dst] = pixels[src + 2]; }
            }
        // Scale is the letterbox ratio, used to map boxes back to frame pixels; it does not
        // describe DfineS's per-axis stretch.
        return (tensor, scale, stopwatch.Elapsed.TotalMilliseconds);
    }
    /// <summary>
    /// After this the shared instance is unusable, yet it stays in the static cache.
    /// </summary>
    public void Dispose() { onnxModel.Dispose(); gate.Dispose(); }
    // 모델별 탐지기 캐시.
    private static readonly System.Collections.Generic.Dictionary<CaltaRio.App.AiModel, ObjectDetector> detectors = new System.Collections.Generic.Dictionary<CaltaRio.App.AiModel, ObjectDetector>(); private static readonly object detectorsLock = new object();
}
