using System.IO;
using Localization;

namespace Support;

/// <summary>
/// The sign-in launch line in the current user's Run key: the running executable, quoted,
/// plus a data-root override when the data root in use is not the per-user default one.
/// </summary>
internal static class StartupRegistration
{
    /// <summary>
    /// The key the value lives under.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// The value name.
    /// </summary>
    private const string ValueName = "CamMesh";

    /// <summary>
    /// The command line Windows runs at sign-in.
    /// </summary>
    public static string BuildIdentity()
    {
        // The executable path is quoted, so a path with a space is not split.
        string command = "\u0022" + Environment.ProcessPath + "\u0022";

        // The override is added only when the data root differs from the per-user default,
        // compared case-insensitively on full paths.
        if (!string.Equals(Path.GetFullPath(CaltaRio.App.App.DataRoot), Path.GetFullPath(DefaultDataRoot), StringComparison.OrdinalIgnoreCase))
        {
            // The override path is appended as given, not the full path, and quoted so a root
            // containing spaces stays one argument.
            command += " \u002d\u002ddata-root \u0022" + CaltaRio.App.App.DataRoot + "\u0022";
        }

        return command;
    }

    /// <summary>
    /// Whether a non-empty launch line is currently registered.
    /// </summary>
    public static bool IsStartupEnabled()
    {
        using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // A missing key or a non-string value both read as not registered, as does an empty
        // string.
        string? value = key?.GetValue(ValueName) as string;
        return value is { Length: > 0 };
    }

    /// <summary>
    /// Creates the line or removes it, and records the change in the audit log. Does
    /// nothing during a verification run.
    /// </summary>
    public static void SetStartup(bool enabled)
    {
        // A verification run leaves the registry and the audit log untouched.
        if (CaltaRio.App.App.VerificationRun)
        {
            return;
        }

        using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKeyPath, true)!;
        if (enabled)
        {
            // Enabling rewrites the line each time, so it follows the current executable path and
            // data root.
            key.SetValue(ValueName, BuildIdentity());
        }
        else if (key.GetValue(ValueName) is not null)
        {
            // Disabling when no value exists skips the delete, yet the change is still audited
            // below.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }

        CaltaRio.App.App.Audit.Record(StringTable.aGp(), enabled ? StringTable.aGQ() : StringTable.Qx());
    }

    /// <summary>
    /// The per-user default data root under LocalAppData.
    /// </summary>
    internal static readonly string DefaultDataRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        ValueName,
        StringTable.dk());
}
