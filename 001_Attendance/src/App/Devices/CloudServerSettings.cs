/*
 * Requested cloud settings; a null optional field leaves that value unchanged.
 */
namespace App.Devices;

public sealed record class CloudServerSettings(bool Enabled, string? Server = null, bool? StreamEncryption = null, string? Code = null);
