namespace App.Devices;

/// <summary>Source markers of a settings document.</summary>
public static class SourceIds
{
    /// <summary>The trimmed marker, or null when there is none (the document is then editable).</summary>
    public static string? Normalize(string? value, string resource) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
