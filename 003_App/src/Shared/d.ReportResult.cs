namespace d;

/// <summary>A device's recording mode settings as the worker read them (the JSON of IPlaybackSource.GetStatus).</summary>
internal sealed record ReportResult(string Json);
