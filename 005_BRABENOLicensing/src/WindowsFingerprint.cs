using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace BRABENO.Licensing;

/// <summary>Raw hardware parts of a Windows machine, named by keys that Syntax.IsFpKey accepts;
/// parts that can't be read are left out.</summary>
[SupportedOSPlatform("windows")]
internal static class WindowsFingerprint
{
    public static Dictionary<string, string> Collect()
    {
        var raw = new Dictionary<string, string>(StringComparer.Ordinal);
        Add(raw, "machine_guid", @"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
        Add(raw, "cpu", @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");
        Add(raw, "board", @"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct");
        Add(raw, "system", @"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName");
        var root = Path.GetPathRoot(Environment.SystemDirectory);
        if (root != null && GetVolumeInformation(root, null, 0, out var serial, out _, out _, null, 0))
            raw["volume"] = serial.ToString("X8");
        return raw;
    }

    private static void Add(Dictionary<string, string> raw, string name, string key, string value)
    {
        using var k = Registry.LocalMachine.OpenSubKey(key);
        if (k?.GetValue(value)?.ToString() is { Length: > 0 } text) raw[name] = text;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(string root, char[]? name, int nameSize, out uint serial,
        out uint maxComponent, out uint flags, char[]? fileSystem, int fileSystemSize);
}
