namespace CamDiscovery;

/// <summary>A media profile reported by a device.</summary>
/// <param name="Token">Profile token.</param>
/// <param name="Name">Profile name for the operator.</param>
/// <param name="Encoding">Encoding string, or null.</param>
/// <param name="Width">Resolution width, or 0.</param>
/// <param name="Height">Resolution height, or 0.</param>
/// <param name="HasPtz">The profile carries a PTZ configuration.</param>
/// <param name="Source">VideoSourceConfiguration token.</param>
/// <param name="Channel">VideoSource channel.</param>
public record MediaProfile(string Token, string Name, string? Encoding, int Width, int Height,
                bool HasPtz, string Source = "", int Channel = 0)
{
    /// <summary>Name and encoding, plus the resolution when it is known.</summary>
    public override string ToString() => Width <= 0 || Height <= 0
        ? Name + Resources.Messages.bI() + Encoding
        : $"{Name}{Resources.Messages.bI()}{Encoding}{Resources.Messages.bI()}{Width}{Resources.Messages.PW()}{Height}";
}
