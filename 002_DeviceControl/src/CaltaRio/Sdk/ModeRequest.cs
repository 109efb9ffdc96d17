namespace CaltaRio.Sdk;

/// <summary>ApplySettings: the mode wanted per slot key; Enabled lists channels, which this back end cannot switch.</summary>
internal sealed class ModeRequest
{
    public Dictionary<string, string> Modes { get; set; } = new();

    public List<string> Enabled { get; set; } = new();
}
