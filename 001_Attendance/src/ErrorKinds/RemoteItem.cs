namespace ErrorKinds;

/// <summary>A file or folder held by a cloud store: its id there and its name.</summary>
public sealed record RemoteItem(string Id, string Name);
