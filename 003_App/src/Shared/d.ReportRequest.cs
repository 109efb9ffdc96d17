namespace d;

/// <summary>Recording mode settings to write to a device (the JSON IPlaybackSource.ApplySettings takes).</summary>
internal sealed record ReportRequest(string Json);
