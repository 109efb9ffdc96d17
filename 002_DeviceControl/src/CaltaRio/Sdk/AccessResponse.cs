namespace CaltaRio.Sdk;

/// <summary>GetStatusJson: the override state as the device reports it.</summary>
internal sealed record AccessResponse(bool Enabled, bool Configurable, IReadOnlyList<c.AccessItem> Items, bool Pending);
