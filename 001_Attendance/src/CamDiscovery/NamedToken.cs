namespace CamDiscovery;

/// <summary>A token paired with the name shown to the operator.</summary>
public record NamedToken(string Token, string Name)
{
    /// <summary>The list line shows the operator's Name.</summary>
    public override string ToString() => Name;
}
