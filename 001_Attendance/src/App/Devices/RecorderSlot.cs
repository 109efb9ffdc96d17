namespace App.Devices;

/// <summary>A channel slot of one recorder.</summary>
public sealed record RecorderSlot(Guid Recorder, int Slot);

/// <summary>Moves a camera from one slot to another; a null target adds it to a slot not yet running.</summary>
public sealed record SlotTransition(RecorderSlot From, RecorderSlot? To);

/// <summary>Moves the device of one channel slot to another.</summary>
public sealed record SlotMapping(int From, int To);
