namespace App.Devices;

/// <summary>One editable value of a device settings document.</summary>
public sealed record ConfigField(string Key, string Label, string Value, string Kind, string[]? Choices = null, bool Writable = true, string? Group = null)
{
    /// <summary>The field's key: its path in the document.</summary>
    public string Path => Key;
}
