/*
 * Runs ONNX models on still frames: ObjectDetector turns one bitmap into object detections, and
 * ObjectDetector2 turns one into a face box and a feature vector. Instances are made lazily and
 * cached in statics: one ObjectDetector per model and one shared ObjectDetector2. Each instance
 * lets only one run proceed at a time through its own semaphore. A call copies pixels into a
 * 1×3×N×N float tensor, runs the session on a worker thread, decodes the outputs with shared
 * decoders, and records prep, inference, decode and wait times in that model's statistics.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Annotation;
using Attendance;
using Localization;

namespace App.Cameras;

/// <summary>모델별로 캐시되는 공유 ONNX 추론 진입점.</summary>
internal sealed partial class ObjectDetector : IDisposable
{
    /// <summary>
    /// Preprocess hardcodes this size. Its plane offsets 409600 and 819200 are 640×640 and
    /// 2×640×640.
    /// </summary>
    public const int InputSize = 640;
    /// <summary>
    /// Passed only on the non-DfineS path as the class count of each grid row.
    /// </summary>
    public const int CocoClassCount = 80;
    private readonly OnnxModel onnxModel;
    private readonly CaltaRio.App.AiModel aiModel;
    private double lastMilliseconds;
    /// <summary>
    /// Single slot, so runs on one detector are serialized while different models can run in
    /// parallel.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim gate = new System.Threading.SemaphoreSlim(1, 1);

    /// <summary>모델별 ONNX 파일 경로.</summary>
    public static string GetModelPath(CaltaRio.App.AiModel model) { return System.IO.Path.Combine(AppContext.BaseDirectory, StringTable.kW(), model == CaltaRio.App.AiModel.DfineS ? StringTable.kX() : StringTable.kw()); }
    /// <summary>
    /// Picks one of two label sources by model; the same test is used for the model path.
    /// </summary>
    public static string GetLabelsPath(CaltaRio.App.AiModel model) { return model == CaltaRio.App.AiModel.DfineS ? StringTable.kY() : StringTable.kx(); }
    /// <summary>
    /// Loads the first default model. This can be null when that model's file is absent.
    /// </summary>
    public static ObjectDetector Shared { get { return GetOrLoad(AiModelHelper.Default[0]); } }

    public static ObjectDetector GetOrLoad(CaltaRio.App.AiModel model)
    {
        lock (detectorsLock)
        {
            // A missing file is stored as null, so later calls for that model return null without
            // checking the disk again.
            if (!detectors.TryGetValue(model, out ObjectDetector detector)) { detectors[model] = detector = System.IO.File.Exists(GetModelPath(model)) ? new ObjectDetector(model) : null; }
            return detector;
        }
    }

    /// <summary>캐시된(=로드된) 탐지기.</summary>
    public static IReadOnlyList<ObjectDetector> LoadedDetectors { get { lock (detectorsLock) { return detectors.Values.Where(detector => detector != null).Select(detector => detector).ToList(); } } }
    /// <summary>
    /// Forwarded from OnnxModel, so the value is shared by all models.
    /// </summary>
    public static int CpuThreads { get { return OnnxModel.CpuThreads; } }
    public CaltaRio.App.AiModel Model { get { return aiModel; } }
    public RunStatistics Stats { get { return onnxModel.Stats; } }
    /// <summary>세션 초기화 소요 시간(ms).</summary>
    public double LoadMilliseconds { get { return onnxModel.LoadMilliseconds; } }
    public string Device { get { return onnxModel.Device; } }
    public bool OnGpu { get { return onnxModel.OnGpu; } }
    /// <summary>
    /// Covers prep, inference and decode, and excludes the wait for the gate.
    /// </summary>
    public double LastMilliseconds { get { return lastMilliseconds; } private set { lastMilliseconds = value; } }

    private ObjectDetector(CaltaRio.App.AiModel model)
    {
        aiModel = model;
        // The fourth argument is 1f for DfineS and 255f otherwise. Preprocess correspondingly
        // fills DfineS tensors with 0..1 values and the others with 0..255.
        onnxModel = new OnnxModel(GetModelPath(model), GetLabelsPath(model), new int[]{1, 3, 640, 640}, model == CaltaRio.App.AiModel.DfineS ? 1f : 255f, model, 0);
    }

    /// <summary>모델 입·출력 시그니처.</summary>
    public string GetIoNames()
    {
        // Lists the inputs first, then the outputs, each with its name and dimensions, joined with
        // separators from the string table.
        return string.Join(StringTable.ky(), onnxModel.Session.InputMetadata.Select(entry => $"{StringTable.apl()}{entry.Key}{StringTable.apM()}{string.Join(StringTable.dZ(), entry.Value.Dimensions)}{StringTable.jp()}").Concat(onnxModel.Session.OutputMetadata.Select(entry => $"{StringTable.apm()}{entry.Key}{StringTable.apM()}{string.Join(StringTable.dZ(), entry.Value.Dimensions)}{StringTable.jp()}")));
    }

    /// <summary>한 컷(바이트) 판정.</summary>
    public Task<DetectionResult> DetectAsync(byte[] imageBytes, double threshold, System.Threading.CancellationToken token) { return DetectAsync(ImageOps.DecodeImage(imageBytes), threshold, token); }

    /// <summary>
    /// 한 컷(비트맵) 판정: 전처리, 추론, 디코딩. 한 번에 하나의 추론만 돈다; WaitMs는 그 차례를 기다린 시간.
    /// </summary>
    public async Task<DetectionResult> DetectAsync(BitmapSource bitmap, double threshold, System.Threading.CancellationToken token)
    {
        // Started before the gate so that waitMs measures only the queueing time.
        Stopwatch waited = Stopwatch.StartNew();
        // If cancelled here, this throws before the try, so Release is not called for a slot that
        // was never taken.
        await gate.WaitAsync(token);
        try
        {
            double waitMs = waited.Elapsed.TotalMilliseconds;
            // The CPU-heavy work runs on the thread pool. The gate stays held until this task
            // ends, because the finally runs only after the await.
            return await Task.Run(() =>
            {
                var (tensor, scale, prepMs) = Preprocess(bitmap);
                Stopwatch stopwatch = Stopwatch.StartNew();
                // The outputs must outlive Decode, which reads their buffers as spans; they are
                // disposed when the lambda returns.
                using var outputs = onnxModel.Run(tensor);
                double inferMs = stopwatch.Elapsed.TotalMilliseconds;
                stopwatch.Restart();
                // The scale and original size let the grid decoder map letterboxed boxes back to
                // source pixels.
                IReadOnlyList<Detection> detections = Decode(outputs, scale, bitmap.PixelWidth, bitmap.PixelHeight, threshold);
                double decodeMs = stopwatch.Elapsed.TotalMilliseconds;
                onnxModel.Stats.Record(prepMs, inferMs, decodeMs, waitMs);
                LastMilliseconds = prepMs + inferMs + decodeMs;
                return new DetectionResult { Detections = detections, Ms = LastMilliseconds, InferMs = inferMs, WaitMs = waitMs };
            }, token);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// DfineS는 클래스 로짓과 중심 박스(늘인 입력의 0~1) 두 출력을, 그 외는 격자 행(5+클래스)
    /// 하나를 낸다; 디코딩과 NMS는 001의 DetectionDecoder / Detector가 한다.
    /// </summary>
    private IReadOnlyList<Detection> Decode(IDisposableReadOnlyCollection<DisposableNamedOnnxValue> outputs, double scale, int width, int height, double threshold)
    {
        // Non-DfineS models use only the first output, read as one flat buffer.
        if (Model != CaltaRio.App.AiModel.DfineS)
            return Detector.Decode(((DenseTensor<float>)outputs.First().AsTensor<float>()).Buffer.Span, InputSize, CocoClassCount, scale, width, height, threshold);
        DenseTensor<float>[] tensors = outputs.Select(output => (DenseTensor<float>)output.AsTensor<float>()).ToArray();
        // The box tensor is found by its last dimension being 4, and the score tensor is the other
        // one. The box count is the element count divided by 4, and the class count is the last
        // score dimension.
        DenseTensor<float> boxes = tensors.First(tensor => tensor.Dimensions[^1] == 4);
        DenseTensor<float> scores = tensors.First(tensor => !ReferenceEquals(tensor, boxes));
        // No scale is passed, since DfineS boxes refer to the whole stretched input.
        return DetectionDecoder.DecodeDetections(scores.Buffer.Span, boxes.Buffer.Span, (int)(boxes.Length / 4), scores.Dimensions[^1], threshold);
    }

    /// <summary>
    /// 전처리 — 640×640 CHW float 텐서로 만든다.
    /// DfineS는 늘여 맞춘 RGB 0~1, 그 외는 종횡비를 보존(레터박스, 114 채움)한 BGR 0~255.
    /// </summary>
    private (DenseTensor<float> Tensor, double Scale, double Milliseconds) Preprocess(BitmapSource bitmap)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        bool isDfine = Model == CaltaRio.App.AiModel.DfineS;
        // Example: 1920×1080 gives scaleX 0.333 and scaleY 0.593. DfineS stretches the frame to
        // 640×640; the other models use min 0.333 and get 640×360.
        double scaleX = 640d / bitmap.PixelWidth, scaleY = 640d / bitmap.PixelHeight, scale = Math.Min(scaleX, scaleY);
        FormatConvertedBitmap converted = new FormatConvertedBitmap(new TransformedBitmap(bitmap, isDfine ? new ScaleTransform(scaleX, scaleY) : new ScaleTransform(scale, scale)), PixelFormats.Bgr24, null, 0.0d);
        // Clamped so the loops never write past 640. Any smaller area leaves the fill value in
        // place, as padding at the right or bottom.
        int width = Math.Min(640, converted.PixelWidth), height = Math.Min(640, converted.PixelHeight);
        // The stride uses the real converted width, not the clamped one, so row offsets match the
        // copied buffer.
        int stride = converted.PixelWidth * 3;
        byte[] pixels = new byte[stride * converted.PixelHeight];
        converted.CopyPixels(pixels, stride, 0);
        DenseTensor<float> tensor = new DenseTensor<float>(new int[]{1, 3, 640, 640});
        Span<float> data = tensor.Buffer.Span;
        // 114 is the padding shown by the letterboxed models. DfineS pads with 0, though its
        // stretched image normally covers the whole tensor.
        data.Fill(isDfine ? 0f : 114f);
        for (int row = 0; row < height; row++)
            for (int col = 0; col < width; col++)
            {
                int src = row * stride + col * 3, dst = row * 640 + col;
                // Bgr24 stores B, G, R. DfineS fills plane 0 from byte 2 (R) and normalizes to
                // 0..1; the other branch keeps B, G, R order with raw 0..255 values.
                if (isDfine) { data[dst] = pixels[src + 2] / 255f; data[409600 + dst] = pixels[src + 1] / 255f; data[819200 + dst] = pixels[src] / 255f; }
                else { data[dst] = pixels[src]; data[409600 + dst] = pixels[src + 1]; data[819200 + dst] = pixels[src + 2]; }
            }
        // The uniform scale is returned for both branches, but the DfineS decode path ignores it.
        return (tensor, scale, stopwatch.Elapsed.TotalMilliseconds);
    }
    /// <summary>
    /// Disposes this instance's resources but leaves the entry in the static cache.
    /// </summary>
    public void Dispose() { onnxModel.Dispose(); gate.Dispose(); }
    // 모델별 탐지기 캐시.
    private static readonly System.Collections.Generic.Dictionary<CaltaRio.App.AiModel, ObjectDetector> detectors = new System.Collections.Generic.Dictionary<CaltaRio.App.AiModel, ObjectDetector>(); private static readonly object detectorsLock = new object();
}

/// <summary>
/// 얼굴 분석: 얼굴 탐지 모델(YuNet형, 640 입력)로 가장 뚜렷한 정면 얼굴을 찾고, 001의 FaceAligner로
/// 112×112로 맞춘 뒤 임베딩 모델로 특징 벡터를 만든다. 디코딩은 001의 FaceDetector.
/// </summary>
internal sealed class ObjectDetector2
{
    /// <summary>탐지·임베딩 결과: 얼굴(원본 픽셀 좌표)과 특징 벡터.</summary>
    public sealed record DetectionResult(FaceBox Face, float[] Embedding);

    /// <summary>
    /// Both model files are resolved under the accelerator binaries root next to the executable.
    /// </summary>
    public static string DetectorPath => System.IO.Path.Combine(AppContext.BaseDirectory, App.Charting.AccelBinaries.Root, "face-detector.onnx");
    public static string EmbedderPath => System.IO.Path.Combine(AppContext.BaseDirectory, App.Charting.AccelBinaries.Root, "face-embedder.onnx");

    /// <summary>두 모델 파일이 모두 있을 때.</summary>
    public static bool Installed => System.IO.File.Exists(DetectorPath) && System.IO.File.Exists(EmbedderPath);

    /// <summary>
    /// Stays null while the files are missing, because ??= assigns null and the next read tries
    /// again.
    /// </summary>
    private static ObjectDetector2 shared;
    private static readonly object sharedLock = new object();

    /// <summary>모델 파일이 없으면 null이며 다음 접근 때 다시 확인한다.</summary>
    public static ObjectDetector2 Shared { get { lock (sharedLock) { return shared ??= Installed ? new ObjectDetector2() : null; } } }

    private readonly OnnxModel detector;
    private readonly OnnxModel embedder;
    private readonly System.Threading.SemaphoreSlim gate = new System.Threading.SemaphoreSlim(1, 1);

    private ObjectDetector2()
    {
        // The file name without extension goes in the labels argument. Both models take the 255f
        // value and fixed square inputs.
        detector = new OnnxModel(DetectorPath, System.IO.Path.GetFileNameWithoutExtension(DetectorPath), new int[]{1, 3, FaceDetector.InputSize, FaceDetector.InputSize}, 255f, null, 0);
        embedder = new OnnxModel(EmbedderPath, System.IO.Path.GetFileNameWithoutExtension(EmbedderPath), new int[]{1, 3, FaceAligner.AlignedSize, FaceAligner.AlignedSize}, 255f, null, 0);
    }

    /// <summary>
    /// 점수가 가장 높은 정면 얼굴(폭이 맞춘 크기의 절반 이상)의 특징 벡터; 그런 얼굴이 없으면 null.
    /// </summary>
    public async Task<DetectionResult> AnalyzeAsync(BitmapSource image, System.Threading.CancellationToken token)
    {
        // Unlike ObjectDetector, the wait time is not measured and is recorded as 0.
        await gate.WaitAsync(token);
        try
        {
            return await Task.Run(() =>
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                int width = image.PixelWidth, height = image.PixelHeight;
                // A full-resolution Bgr24 copy. Target and region sizes are equal, so no scaling
                // happens; alignment samples from this copy later.
                byte[] bgr = ImageOps.CropToBgrBytes(image, new System.Windows.Int32Rect(0, 0, width, height), width, height);
                // 종횡비를 지키는 좌상단 레터박스; FaceDetector는 좌표를 scale로 나눠 원본으로 되돌린다.
                double scale = Math.Min((double)FaceDetector.InputSize / width, (double)FaceDetector.InputSize / height);
                // Example: 1280×720 gives scale 0.5 and 640×360. Max(1) keeps tiny images from
                // producing a zero size.
                int scaledWidth = Math.Max(1, (int)(width * scale)), scaledHeight = Math.Max(1, (int)(height * scale));
                byte[] scaled = ImageOps.CropToBgrBytes(image, new System.Windows.Int32Rect(0, 0, width, height), scaledWidth, scaledHeight);
                const int plane = FaceDetector.InputSize * FaceDetector.InputSize;
                DenseTensor<float> input = new DenseTensor<float>(new int[]{1, 3, FaceDetector.InputSize, FaceDetector.InputSize});
                Span<float> data = input.Buffer.Span;
                // Copies bytes in stored B, G, R order without normalization. The area outside the
                // scaled image stays zero from the new tensor.
                for (int row = 0; row < scaledHeight; row++)
                    for (int col = 0; col < scaledWidth; col++)
                        for (int c = 0; c < 3; c++)
                            data[c * plane + row * FaceDetector.InputSize + col] = scaled[(row * scaledWidth + col) * 3 + c];
                double prepMs = stopwatch.Elapsed.TotalMilliseconds;
                stopwatch.Restart();
                IReadOnlyList<FaceBox> faces;
                using (var outputs = detector.Run(input))
                {
                    // Outputs are copied to arrays by name before the using block disposes them.
                    // FaceDetector then looks outputs up by name, and a missing name throws.
                    Dictionary<string, float[]> byName = outputs.ToDictionary(output => output.Name, output => output.AsTensor<float>().ToArray());
                    faces = FaceDetector.Detect(name => byName[name], scale);
                }
                // The inference time recorded here also includes FaceDetector's decoding.
                detector.Stats.Record(prepMs, stopwatch.Elapsed.TotalMilliseconds, 0, 0);
                // Keeps only faces that pass the frontal check with half the aligned size as the
                // minimum, then takes the highest score. On a tie, the face listed first wins.
                FaceBox face = faces.Where(candidate => FaceValidator.IsFrontal(candidate, FaceAligner.AlignedSize / 2)).OrderByDescending(candidate => candidate.Score).FirstOrDefault();
                if (face == null)
                    return null;
                stopwatch.Restart();
                // The landmarks are in original pixel coordinates, so the warp uses the
                // full-resolution copy, not the scaled one.
                byte[] aligned = FaceAligner.WarpImage(bgr, width, height, FaceAligner.EstimateAffine(face.Points));
                DenseTensor<float> crop = new DenseTensor<float>(FaceAligner.ToPlanarRgbFloat(aligned), new int[]{1, 3, FaceAligner.AlignedSize, FaceAligner.AlignedSize});
                prepMs = stopwatch.Elapsed.TotalMilliseconds;
                stopwatch.Restart();
                using var embedded = embedder.Run(crop);
                // Only the first output is read; its values become the embedding.
                float[] embedding = embedded.First().AsTensor<float>().ToArray();
                embedder.Stats.Record(prepMs, stopwatch.Elapsed.TotalMilliseconds, 0, 0);
                return new DetectionResult(face, embedding);
            }, token);
        }
        finally
        {
            gate.Release();
        }
    }
}
