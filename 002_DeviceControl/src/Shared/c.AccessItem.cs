namespace c;

/// <summary>An entry of an access list by id, with the name shown for it.</summary>
public sealed record AccessItem(string Id, string Name);
