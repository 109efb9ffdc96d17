using Messages = Resources.Messages;

namespace CamDiscovery;

/// <summary>The names of the program's own files in its data folder.</summary>
public static class ApplicationBranding
{
    public static string ConfigFileName => Messages.ConfigFileName();
    public static string UsersFileName => Messages.UsersFileName();
    public static string UsersAuditFileName => Messages.UsersAuditFileName();
    public static string UsersSessionsFileName => Messages.UsersSessionsFileName();
    public static string UsersSecretFileName => Messages.UsersSecretFileName();
    public static string LicenseFileName => BRABENO.Licensing.LicenseClient.LicenseFileName;
    public static string LicenseTelemetryFileName => Messages.LicenseTelemetryFileName();
    public static string ClientIdFileName => Messages.ClientIdFileName();
    public static string PortalConfigFileName => Messages.PortalConfigFileName();
    public static string PortalLockoutFileName => Messages.PortalLockoutFileName();
    public static string SyslogConfigFileName => Messages.SyslogConfigFileName();

    /// <summary>Appended to a file's name for the copy kept before it is replaced.</summary>
    public static string BackupExtension => Messages.AppBackupExtension();
}
