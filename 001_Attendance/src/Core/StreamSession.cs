/*
 * Bundles stream URI, profile token, optional control, notice and tunnel port.
 */
namespace Core;

public sealed record StreamSession(
    System.Uri Stream,
    string ProfileToken,
    ICameraControl? Control,
    string? Notice,
    int TunnelPort = 0)
{
}
