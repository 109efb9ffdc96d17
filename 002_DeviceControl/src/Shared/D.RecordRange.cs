namespace D;

/// <summary>Moves the device of slot From to slot To, signing in with Password.</summary>
public sealed record RecordRange(int From, int To, string Password);
