using System;

namespace DeviceDiscovery;

/// <summary>A roster or settings value that fails validation; field names the value.</summary>
public sealed class RosterException(string field, string message) : Exception(message)
{
    public string Field { get; } = field;
}
