/*
 * Pairs a slot number with a password as an immutable record.
 */
namespace Devices;

public sealed record LoginCredential(int Slot, string Password)
{
    /// <summary>
    /// The text shows the resource message and Slot but not Password.
    /// </summary>
    public override string ToString() => $"{Resources.Messages.BO()}{Slot}";
}
