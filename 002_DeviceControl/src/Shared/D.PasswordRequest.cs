namespace D;

/// <summary>A new password for the remote device on a recorder slot.</summary>
public sealed record PasswordRequest(int Slot, string Password);
