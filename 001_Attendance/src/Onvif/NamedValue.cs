namespace Onvif;

/// <summary>One named value a device reports, such as a line of its device information.</summary>
public sealed record NamedValue(string Name, string Value);
