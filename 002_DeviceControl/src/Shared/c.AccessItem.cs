namespace c;

/// <summary>A device user or group by id, with its name.</summary>
public sealed record AccessItem(string Id, string Name);
