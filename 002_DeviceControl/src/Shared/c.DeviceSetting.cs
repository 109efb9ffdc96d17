namespace c;

/// <summary>A device setting by id, with the name shown for it.</summary>
public sealed record DeviceSetting(string Id, string Name);
