namespace CaltaRio.Sdk;

/// <summary>ApplyConfig(string): the platform application on or off.</summary>
internal sealed class ConfigRequest
{
    public bool Enabled { get; set; }
}
