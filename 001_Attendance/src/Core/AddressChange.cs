namespace Core;

/// <summary>
/// Requested change of a device from <see cref="Address"/> to <see cref="NewAddress"/>;
/// the slot is shown in <see cref="ToString"/> only when it is positive.
/// </summary>
public sealed record class AddressChange(
  int Slot
, string Address
, string NewAddress
, string Mask
, string? Password = ""
, string? Mac = ""
, string? Gateway = ""
)
{
  public override string ToString() => (0 < Slot ? $"[{Slot}] " : "") + Address + " → " + NewAddress;
}
