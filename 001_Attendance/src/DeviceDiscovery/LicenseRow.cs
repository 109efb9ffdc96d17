namespace DeviceDiscovery;

/// <summary>One label/value line of the licence card; Warning marks it for attention.</summary>
public sealed record LicenseRow(string Label, string Value, bool Warning);
