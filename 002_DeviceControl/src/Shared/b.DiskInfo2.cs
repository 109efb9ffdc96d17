namespace b;

/// <summary>One disk of a recorder's storage report: its id and the fields the device gave for it.</summary>
public sealed record DiskInfo2(string Id, IReadOnlyDictionary<string, string> Fields);
