namespace CaltaRio.Core;

/// <summary>How much work the machine can take.</summary>
public enum MachineLevel
{
    Light,
    Balanced,
    Strong
}
