namespace CaltaRio.Sdk;

/// <summary>A page of the device log (SendCmd log query). Only serialised; the JSON names are the property names.</summary>
internal sealed record LogRange<TBegin, TEnd, TPosition, TType>(TBegin BeginTime, TEnd EndTime, TPosition Position, TType Type);
