using App.Patterns;
using DeviceDiscovery;
using System.Collections.Immutable;
namespace Core;

/// <summary>Role vocabulary and the named permission sets a fresh install starts with. Names are internal, unlocalised keys because they are persisted in accounts.adminlock.</summary>
public static class Roles2 {
    /// <summary>
    /// These strings are stored in account records, so renaming one leaves stored roles unmatched.
    /// </summary>
    public const string Administrator = "administrator";
    public const string Operator = "operator";
    public const string Viewer = "viewer";

    /// <summary>The account-management permissions.</summary>
    public static IReadOnlyList<FeatureEntry> Own { get; } = new ReadOnlyArray<FeatureEntry>(new FeatureEntry[] {
          new("Admin.Accounts", "Admin.Accounts.L0", []),
          new("Admin.ChangePassword", "Admin.ChangePassword.L0", []),
          new("Admin.RotateAccountKeys", "Admin.RotateAccountKeys.L0", [])
    });

    /// <summary>Every permission: the feature catalog's entries followed by the account-management ones.</summary>
    public static IReadOnlyList<FeatureEntry> All { get; } = new ReadOnlyArray<FeatureEntry>([.. FeatureCatalog.All, .. Own]);

    public static IReadOnlyList<string> Roles { get; } = new ReadOnlyArray<string>(new[] { Administrator, Operator, Viewer });

    /// <summary>
    /// Viewer and any unknown role get the read-only label.
    /// </summary>
    public static string GetRoleLabel(string role) => role switch {
          Administrator => "Vertrauenswürdig, Zugriff auf alles einschließlich Konten",
          Operator => "Vertrauenswürdig, ändert Szenen, PTZ, Aufzeichnung und Create",
          _ => "Nur vornehmlich lesend"
    };

    /// <summary>
    /// Any role other than administrator or operator gets the viewer set. These keys are not
    /// checked here; GetPermissionSet drops any that are not in All.
    /// </summary>
    public static IReadOnlyList<string> GetRolePermissions(string role) => role == Administrator ? [.. All.Select(entry => entry.Key)] : role == Operator ? [
                    "Scenes.Full", "Archive", "Scenes.Partial", "Recording.Full", "Peek", "Ptz.Full", "Ptz.Partial",
                    FeatureCatalog.Create.Key, "Settings", FeatureCatalog.WebView2TrustTls.Key, FeatureCatalog.WebView2NoGlobalHotkeys.Key, FeatureCatalog.WebView2ModalPassthrough.Key, FeatureCatalog.WebView2CommandPassthrough.Key] :
            ["Scenes.Full", "Archive", "Peek", FeatureCatalog.Create.Key, FeatureCatalog.WebView2TrustTls.Key];

    /// <summary>The effective permission set; an administrator implicitly holds everything including permissions added later, everyone else only the known permissions the account carries.</summary>
    public static IReadOnlySet<string> GetPermissionSet(Account account) => account.Role == Administrator ? All.Select(entry => entry.Key).ToHashSet() : account.Permissions.Where(key => All.Any(entry => entry.Key == key)).ToHashSet();
}
