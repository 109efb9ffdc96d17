/*
 * Loads an ONNX model into an inference session. It prefers a DirectML GPU session, but only when
 * that session's outputs on a generated test tensor agree with a CPU session; otherwise it uses
 * the CPU. The constructor picks the session, keeps the first input name and the load time, then
 * adds the instance to ModelRegistry. Run feeds a float tensor to that input. If the GPU session
 * throws an ONNX Runtime error, the instance switches to a fresh CPU session for good and retries
 * once.
 */
using System.Diagnostics;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using App.Cameras;
using App.Charting;
using App.Licensing;
using App.Recovery;
using Localization;

namespace Annotation;

internal sealed class OnnxModel : IInferenceInfo, IDisposable
{
    private readonly string name;
    public string Name => name;

    private string device = StringTable.aqc();

    public string Device
    {
        get { return device; }
        private set { device = value; }
    }
    private bool onGpu;
    public bool OnGpu
    {
        get { return onGpu; }
        private set { onGpu = value; }
    }
    private readonly double loadMilliseconds;

    public double LoadMilliseconds => loadMilliseconds;

    private readonly RunStatistics stats = new();
    public RunStatistics Stats => stats;

    private readonly Nullable<CaltaRio.App.AiModel> model;
    public Nullable<CaltaRio.App.AiModel> Model
    {
        get { return model; }
        init { model = value; }
    }

    /// <summary>
    /// Defaults to CpuThreads; the constructor can only lower it.
    /// </summary>
    private readonly int cpuThreadCount = CpuThreads;

    private readonly string input;

    public string Input => input;

    private InferenceSession session;
    public InferenceSession Session => session;

    /// <summary>
    /// A quarter of the logical processors, clamped to 1..4: 16 give 4, 2 give 0 which clamps to 1,
    /// and 32 give 8 which clamps to 4.
    /// </summary>
    public static int CpuThreads =>
        Math.Clamp(Environment.ProcessorCount / 4, 1, 4);

    private readonly string path;

    public OnnxModel(string path, string name, int[] sample, float scale, Nullable<CaltaRio.App.AiModel> model = null, int cpuThreads = 0)
    {
        // A positive request is capped at CpuThreads, so asking for 8 on a 16-processor machine
        // still yields 4; zero or less keeps the default.
        if (cpuThreads > 0)
            cpuThreadCount = Math.Min(cpuThreads, CpuThreads);
        this.path = path;
        this.name = name;
        Model = model;
        var stopwatch = Stopwatch.StartNew();
        // The GPU attempt is skipped when the named environment variable equals the table value,
        // and a null GPU result falls through to the CPU session. The stopwatch also covers the
        // GPU verification run.
        session = (Environment.GetEnvironmentVariable(StringTable.aqJ()) == StringTable.StringAt358() ? null : TryCreateGpuSession(sample, scale))
            ?? CreateCpuSession();
        // Every Run call binds its tensor to this first input name.
        input = session.InputMetadata.Keys.First();
        loadMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
        // Registration happens only after a session exists, so a constructor that throws leaves
        // nothing registered.
        ModelRegistry.Register(this);
    }

    /// <summary>
    /// Tries to load the model on a DirectML adapter and verifies its
    /// output against the CPU session.  Returns null — leaving the CPU session
    /// in use — when DirectML is unavailable or its numerics disagree.
    /// </summary>
    private InferenceSession TryCreateGpuSession(int[] sample, float scale)
    {
        DeviceDiscovery.GpuInfo adapter = TextFormatter.SelectInferenceCard(HardwareProbe.Probe());
        if (adapter == null)
            return null;

        // Declared outside the try so the catch can dispose a session built before the failure.
        InferenceSession gpuSession = null;
        SessionOptions options;
        try
        {
            options = new SessionOptions
            {
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                EnableMemoryPattern = false,
                ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
                IntraOpNumThreads = 1,
                InterOpNumThreads = 1
            };
            options.AddSessionConfigEntry(StringTable.aqj(), StringTable.dT());
            options.AddSessionConfigEntry(StringTable.aqK(), StringTable.dT());
            options.AppendExecutionProvider_DML(adapter.Adapter);

            gpuSession = new InferenceSession(path, options);
            // This CPU session is only the reference for comparison and is disposed on every exit
            // from this method.
            using var cpuSession = CreateCpuSession();

            if (!OutputsMatch(gpuSession, cpuSession, sample, scale, Name))
            {
                CaltaRio.App.App.Audit.Record(StringTable.aqk(), StringTable.aqL(), null, Name, null, null);
                Device = StringTable.aql();
                gpuSession.Dispose();
                return null;
            }

            OnGpu = true;
            Device = StringTable.aqM() + adapter.Name;
            CaltaRio.App.App.Audit.Record(StringTable.aqk(), StringTable.StringAt357(), null, Name, null, null);
            return gpuSession;
        }
        catch (Exception ex)
        when
        (
            ex is OnnxRuntimeException or DllNotFoundException or EntryPointNotFoundException
            or BadImageFormatException or InvalidOperationException
        )
        {
            // Only the listed load and provider failures are absorbed here; other exception types
            // propagate out of the constructor.
            gpuSession?.Dispose();
            CaltaRio.App.App.Audit.Record(StringTable.aqk(), StringTable.aqm(), null, ex.GetType().Name, null, null);
            Device = StringTable.aqN();
            return null;
        }
    }

    /// <summary>
    /// Runs both sessions on the same synthetic tensor and compares every output.
    /// </summary>
    private static bool OutputsMatch(InferenceSession gpuSession, InferenceSession cpuSession, int[] shape, float scale, string modelName)
    {
        bool matches = true;
        string inputName = gpuSession.InputMetadata.Keys.First();
        // The tensor takes the caller's sample shape, which has to fit the model's input.
        var tensor = new DenseTensor<float>(shape);

        // Correlated rather than white noise.
        var data = tensor.Buffer.Span;
        // Each value is scale times a number in [0, 1]; index 0 gives 0.5 * scale.
        for (int i = 0; i < data.Length; i++)
            data[i] = scale * (0.5f + 0.5f * MathF.Sin(i * 0.0007f) * MathF.Cos(i * 0.00013f));

        using var gpuResults = gpuSession.Run(new[] { NamedOnnxValue.CreateFromTensor(inputName, tensor) });
        using var cpuResults = cpuSession.Run(new[] { NamedOnnxValue.CreateFromTensor(inputName, tensor) });

        foreach (var expected in cpuResults)
        {
            var actual = ((DenseTensor<float>)gpuResults.First(result => result.Name == expected.Name).AsTensor<float>()).Buffer.Span;
            var reference = ((DenseTensor<float>)expected.AsTensor<float>()).Buffer.Span;

            // A length difference fails at once, without checking the remaining outputs.
            if (actual.Length != reference.Length)
                return false;

            int mismatches = 0, nanCount = 0;
            for (int i = 0; i < actual.Length; i++)
            {
                // NaNs are skipped in the difference test, but a single one fails the output
                // below.
                if (float.IsNaN(actual[i]))
                {
                    nanCount++;
                    continue;
                }
                float diff = MathF.Abs(actual[i] - reference[i]);
                // The tolerance grows with magnitude: a reference of 10 allows a difference of
                // 0.02 + 0.2 = 0.22.
                if (diff > 0.02f + 0.02f * MathF.Abs(reference[i]))
                    mismatches++;
            }

            // Up to 0.5% outliers are allowed, by integer division. 1000 elements allow 5
            // mismatches; fewer than 200 elements allow none.
            if (nanCount > 0 || mismatches > actual.Length / 200)
                matches = false;
        }
        return matches;
    }

    private InferenceSession CreateCpuSession()
    {
        // Used for the initial CPU session, the GPU reference and the fallback in Run.
        var options = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            IntraOpNumThreads = cpuThreadCount,
            InterOpNumThreads = 1
        };
        options.AddSessionConfigEntry(StringTable.aqj(), StringTable.dT());
        options.AddSessionConfigEntry(StringTable.aqK(), StringTable.dT());
        return new InferenceSession(path, options);
    }

    public IDisposableReadOnlyCollection<DisposableNamedOnnxValue> Run(DenseTensor<float> tensor)
    {
        try
        {
            return session.Run(new NamedOnnxValue[] { NamedOnnxValue.CreateFromTensor(Input, tensor) });
        }
        catch (OnnxRuntimeException)
        when (OnGpu)
        {
            // Only while on the GPU: the session is replaced by a CPU one and the run is retried
            // once. A second failure, or any failure already on the CPU, propagates.
            CaltaRio.App.App.Audit.Record(StringTable.aqk(), StringTable.aqn(), null, Name, null, null);
            session.Dispose();
            session = CreateCpuSession();
            OnGpu = false;
            Device = StringTable.aqc();
            return session.Run(new NamedOnnxValue[] { NamedOnnxValue.CreateFromTensor(Input, tensor) });
        }
    }

    /// <summary>
    /// Disposes whichever session is current, including one swapped in by Run.
    /// </summary>
    public void Dispose() => session.Dispose();
}
