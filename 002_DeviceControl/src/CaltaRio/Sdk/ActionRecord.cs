namespace CaltaRio.Sdk;

/// <summary>A storage action on one partition of one disk. Only serialised; the JSON names are the property names.</summary>
internal sealed record ActionRecord<TAction, TPart, TDisk, TType>(TAction Action, TPart PartNumber, TDisk DiskNumber, TType Type);
