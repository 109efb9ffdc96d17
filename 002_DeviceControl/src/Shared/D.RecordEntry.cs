namespace D;

/// <summary>The remote device configured on a recorder slot.</summary>
public sealed record RecordEntry(int Slot, string Name, string Address, string Password, bool IsEnabled);
