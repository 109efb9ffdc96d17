namespace D;

/// <summary>One entry of a device log.</summary>
public sealed record EventRecord(DateTime Time, string Type, string Text);
