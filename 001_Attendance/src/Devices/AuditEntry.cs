namespace Devices;

/// <summary>One entry of a device's own log.</summary>
public sealed record AuditEntry(DateTime Time, string Type, string User, string Message);
