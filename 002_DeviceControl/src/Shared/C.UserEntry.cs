namespace C;

/// <summary>A device user as the user list shows it, with the name of its group.</summary>
public sealed record UserEntry(string Id, string Name, string Group);
