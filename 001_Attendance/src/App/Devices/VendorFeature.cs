/*
 * Immutable record of a feature Id, two vendor-specific strings and three flags with defaults.
 */
namespace App.Devices;

public sealed record VendorFeature(
    string Id,
    string Hik,
    string Dahua,
    bool PerChannel = false,
    bool Writable = true,
    bool PerInterface = false);
