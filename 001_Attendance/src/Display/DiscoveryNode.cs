using System.Text.Json.Nodes;

namespace Display;

/// <summary>A node of a device's discovery tree: its address, name and model, and its child entries.</summary>
public sealed record DiscoveryNode(string? Address, string? Name, string? Model, JsonArray Children, int Index)
{
    public static DiscoveryNode Create(string? address, string? name, string? model, JsonArray children, int index) =>
        new(address, name, model, children, index);
}
