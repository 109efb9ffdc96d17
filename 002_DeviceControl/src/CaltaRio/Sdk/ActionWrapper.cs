namespace CaltaRio.Sdk;

/// <summary>A device action without arguments (reboot). Only serialised; the JSON names are the property names.</summary>
internal sealed record ActionWrapper<TAction>(TAction Action);
