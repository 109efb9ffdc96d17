namespace Devices;

/// <summary>The state of one recorder channel.</summary>
public sealed record NodeStatus(int Number, string Name, bool Online, bool Configured, bool StateKnown);
