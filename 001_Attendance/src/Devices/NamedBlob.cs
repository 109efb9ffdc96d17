/*
 * Record with an optional name, type and byte payload; all may be null.
 */
namespace Devices;

using System;

public sealed record NamedBlob(string? Name, string? Type, byte[]? Data);
