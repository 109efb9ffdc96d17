/*
 * Immutable record of six strings describing one device, with value-based equality.
 */
namespace Display;

public sealed record DeviceInfo(string Address, string Maker, string Model, string Mac, string SeenBy, string InCamMesh);
