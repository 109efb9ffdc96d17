namespace Display;

/// <summary>A disk slot of a recorder.</summary>
public sealed record DiskRecord(int Slot, string Name, long CapacityMb, string Status, string Kind, string Group, string Model, string Serial,
    string Firmware, long? FreeMb);
