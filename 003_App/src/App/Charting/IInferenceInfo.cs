namespace App.Charting
{
    using CaltaRio.App;

    /// <summary>Describes a loaded detection model and its running statistics.</summary>
    internal interface IInferenceInfo
    {
        string Name { get; }

        string Device { get; }

        /// <summary>
        /// Reports where inference actually runs, which may differ from what was requested.
        /// </summary>
        bool OnGpu { get; }

        double LoadMilliseconds { get; }

        global::App.Cameras.RunStatistics Stats { get; }

        /// <summary>
        /// Null when the loaded model matches no AiModel value.
        /// </summary>
        AiModel? Model { get; }
    }
}
