namespace CaltaRio.Sdk;

/// <summary>A device search for one protocol. Only serialised; the JSON names are the property names.</summary>
internal sealed record ProtocolWrapper<TProtocol>(TProtocol Protocol);
