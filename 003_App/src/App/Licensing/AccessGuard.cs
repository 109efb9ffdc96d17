using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Cameras;
using CaltaRio.App;
using Localization;
using Playback;
using Support;

namespace App.Licensing;

/// <summary>Host-side feature access policy: load, persist, query and apply it to controls.</summary>
public static class AccessGuard
{
    /// <summary>
    /// Replaced wholesale by LoadPolicy and ApplyPolicy, never mutated in place, so readers always
    /// see one complete policy.
    /// </summary>
    public static DataRootFilter Policy { get; private set; } = new();

    /// <summary>Raised after the policy has been replaced. Subscribe/unsubscribe by static method group.</summary>
    public static event Action? Changed;

    /// <summary>Read the policy file from the data root.</summary>
    public static void LoadPolicy() => Policy = DataRootFilter.Load(CaltaRio.App.App.DataRoot);

    /// <summary>Raise <see cref="Changed"/>.</summary>
    public static void RaiseChanged() => Changed?.Invoke();

    /// <summary>Effective access: policy read-AND-gated by the feature gate (defense in depth).</summary>
    public static bool IsAllowed(string feature) => Policy.IsEnabledFor(feature, LicenseGate.a()) && PermissionGate.IsAllowed(feature);

    /// <summary>Audit and refuse a blocked action.</summary>
    public static void Demand(string feature)
    {
        // Allowed actions return silently; only a refusal is audited and thrown.
        if (IsAllowed(feature)) return;

        // Audit before throwing so the refusal is recorded even if the caller swallows the
        // exception.
        CaltaRio.App.App.Audit.A(StringTable.Sz() + feature, StringTable.ey(), null, StringTable.sA());
        throw new InvalidOperationException(DescribeDenial(feature));
    }

    /// <summary>Reason text for a blocked action.</summary>
    public static string DescribeDenial(string feature)
    {
        // A feature key missing from the registry is never treated as catalog-restricted, and its
        // raw key is shown as the name.
        DeviceInfo? entry = DeviceRegistry.All.FirstOrDefault(f => f.Key == feature);
        bool catalogRestricted = entry != null && !DeviceRegistry.IsPermittedBy(LicenseGate.a(), entry);
        // Reason priority: the permission gate's refusal wins over a catalog restriction, which
        // wins over the generic policy text.
        return (!PermissionGate.IsAllowed(feature) ? StringTable.sb()
                 : catalogRestricted ? StringTable.sa() : StringTable.sB())
            + (DeviceRegistry.All.FirstOrDefault(f => f.Key == feature)?.Name ?? feature)
            + StringTable.dI();
    }

    public static void ApplyGate(FrameworkElement element, string feature)
    {
        // Visibility comes from the policy alone; a feature that is visible but refused by the
        // gates stays shown yet disabled, so the user can learn why.
        element.Visibility = Policy.IsVisibleFor(feature, LicenseGate.a())
            ? Visibility.Visible
            : Visibility.Collapsed;

        bool allowed = IsAllowed(feature);
        element.IsEnabled = allowed;
        element.ToolTip = allowed ? null : DescribeDenial(feature);
        // Disabled elements show no tooltip by default; without this the denial text would never
        // appear.
        ToolTipService.SetShowOnDisabled(element, true);

        // The attached hint marks disabled elements for the click handler; clearing it on allow
        // keeps stale features from being reported.
        if (allowed)
            element.ClearValue(OverlayHintProperty);
        else
            element.SetValue(OverlayHintProperty, feature);
    }

    private static readonly DependencyProperty OverlayHintProperty =
        DependencyProperty.RegisterAttached(StringTable.sC(), typeof(string), typeof(AccessGuard));

    /// <summary>
    /// One class handler covers every element, so gated controls need no per-instance subscription.
    /// </summary>
    static AccessGuard()
    {
        // (true) = also for already-handled events.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), UIElement.PreviewMouseLeftButtonUpEvent,
            new System.Windows.Input.MouseButtonEventHandler(OnPreviewMouseLeftButtonUp), handledEventsToo: true);
    }

    /// <summary>
    /// Disabled elements get no mouse events, so the click is caught at the tree root and
    /// hit-tested down to the blocked control.
    /// </summary>
    private static void OnPreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Evaluate once per root only.
        if (sender is not FrameworkElement root || VisualTreeHelper.GetParent(root) != null) return;
        // Walks up from the hit visual to the first ancestor carrying a hint, switching to the
        // logical tree for non-visual nodes such as content elements.
        DependencyObject? node = VisualTreeHelper.HitTest(root, e.GetPosition(root))?.VisualHit;
        while (node != null && node.GetValue(OverlayHintProperty) == null)
            node = node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);

        // An enabled hinted element means access was restored since it was tagged; no notice then.
        if (node is not UIElement hit || hit.IsEnabled) return;
        if (hit.GetValue(OverlayHintProperty) is not string feature) return;

        CaltaRio.App.App.Audit.A(StringTable.Sz() + feature, StringTable.ey(), null, StringTable.sA());
        Window? owner = Window.GetWindow(hit) ?? Application.Current?.MainWindow;
        if (owner != null) StatusToast.Show(owner, DescribeDenial(feature), StatusTone.Neutral);
    }

    /// <summary>Persist `policy`, audit every changed feature mode and notify subscribers.</summary>
    public static void ApplyPolicy(DataRootFilter policy)
    {
        // Start and end markers bracket the per-feature entries in the audit trail.
        CaltaRio.App.App.Audit.A(StringTable.sc(), StringTable.sD());

        // Persist before swapping in memory, so a failed save leaves the current policy and
        // subscribers unchanged.
        policy.Save(CaltaRio.App.App.DataRoot);
        // Compares against the still-current Policy, so this must run before the assignment below;
        // only changed modes are logged.
        foreach (DeviceInfo f in DeviceRegistry.All.Where(f => Policy.GetMode(f.Key) != policy.GetMode(f.Key)))
            CaltaRio.App.App.Audit.A(StringTable.Sz() + f.Key,
                policy.GetMode(f.Key).ToString().ToLowerInvariant());
        Policy = policy;
        CaltaRio.App.App.Audit.A(StringTable.sc(), StringTable.kp());
        Changed?.Invoke();
    }
}

/// <summary>
/// Who is signed in and what the account's role lets it do, on 001's accounts, roles and vault
/// (Core.VaultStorage, Core.Roles2).
/// </summary>
public static class PermissionGate
{
    private static global::Core.VaultConfig? _accounts;

    /// <summary>The accounts file of the data root, read on first use.</summary>
    public static global::Core.VaultConfig Accounts => _accounts ??= new global::Core.VaultStorage(CaltaRio.App.App.DataRoot).Load();

    /// <summary>The signed-in account, null while nobody is signed in.</summary>
    public static global::Core.Account? Current { get; private set; }

    /// <summary>
    /// Without a required sign-in every feature is allowed; with one, only the features in the
    /// signed-in account's permission set.
    /// </summary>
    public static bool IsAllowed(string feature) =>
        !Accounts.Required || Current is { } account && global::Core.Roles2.GetPermissionSet(account).Contains(feature);

    // The accounts hold one key (ProfileStore.SealKey, which seals the camera store), sealed under
    // each account's password and under the recovery code; signing in opens it.

    /// <summary>After a reset of the accounts: why the camera store's previous generation still
    /// carries the seal of the forgotten key; null when both generations were written open.</summary>
    public static string? NotRewritten { get; private set; }

    /// <summary>Signs in with the account's password; null on success, else the message to show.</summary>
    public static string? CheckSignIn(string name, string password)
    {
        global::Core.Account? account = Accounts.FindAccount(name);
        byte[]? key = account is null ? null : global::Core.CryptoHelper.Decrypt(account.Key, password);
        if (key is null) return StringTable.PasswordMismatch();
        Current = account;
        global::Core.ProfileStore.SealKey = key;
        return null;
    }

    /// <summary>True when nobody has to sign in by hand: the accounts are off, or the auto-login
    /// account is signed in with the key the accounts file keeps for it.</summary>
    public static bool SignInAutomatically()
    {
        if (!Accounts.Required) return true;
        if (Accounts.AutoLogin is not { } name || Accounts.AutoKey is not { } key || Accounts.FindAccount(name) is not { } account) return false;
        Current = account;
        global::Core.ProfileStore.SealKey = Convert.FromBase64String(key);
        return true;
    }

    /// <summary>The signed-in account's new password; null on success, else the message to show.</summary>
    public static string? ChangePassword(string current, string password)
    {
        string permission = global::Core.Roles2.Own[1].Key; // Admin.ChangePassword
        if (!IsAllowed(permission)) return AccessGuard.DescribeDenial(permission);
        if (Current is null || Accounts.FindAccount(Current.Name) is not { } account) return StringTable.UserInvalidMessage();
        byte[]? key = global::Core.CryptoHelper.Decrypt(account.Key, current);
        if (key is null) return StringTable.PasswordMismatch();
        global::Core.Account changed = account with { Key = global::Core.CryptoHelper.Encrypt(key, password) };
        Save(Accounts with { Accounts = Accounts.Accounts.Select(a => a == account ? changed : a).ToArray() });
        Current = changed;
        return null;
    }

    /// <summary>A new password through the recovery code, which is then replaced: (null, new code)
    /// on success, else (the message to show, null).</summary>
    public static (string? Error, string? Code) ResetPassword(string recoveryCode, string name, string password)
    {
        byte[]? key = Accounts.Recovery is { } recovery
            ? global::Core.CryptoHelper.Decrypt(recovery, global::Core.CryptoHelper.FormatRecoveryCode(recoveryCode))
            : null;
        if (key is null) return (StringTable.RecoveryCodeLabel(), null);
        if (Accounts.FindAccount(name) is not { } account) return (StringTable.UserInvalidMessage(), null);
        string code = global::Core.CryptoHelper.GenerateRecoveryCode();
        global::Core.Account changed = account with { Key = global::Core.CryptoHelper.Encrypt(key, password) };
        Save(Accounts with
        {
            Accounts = Accounts.Accounts.Select(a => a == account ? changed : a).ToArray(),
            Recovery = global::Core.CryptoHelper.Encrypt(key, code)
        });
        return (null, code);
    }

    /// <summary>Turns the accounts on: the first administrator, a fresh key that seals the camera
    /// store from now on, and the recovery code that opens it, which is returned.</summary>
    public static string Initialize(string name, string password, IReadOnlyList<CaltaRio.Core.CameraConfig> cameras)
    {
        DemandAccounts();
        byte[] key = global::Core.CryptoHelper.GenerateKey();
        string code = global::Core.CryptoHelper.GenerateRecoveryCode();
        global::Core.Account account = new(name.Trim(), global::Core.Roles2.Administrator, [], global::Core.CryptoHelper.Encrypt(key, password));
        // The cameras are sealed before the accounts file exists, so a failed write leaves the
        // program without accounts, as it was.
        RewriteCameras(cameras, key);
        Save(new global::Core.VaultConfig(true, [account], global::Core.CryptoHelper.Encrypt(key, code)));
        Current = account;
        return code;
    }

    /// <summary>Adds an account or changes one (<paramref name="original"/> names it); an empty
    /// password keeps the one it has.</summary>
    public static void SaveAccount(string? original, string name, string role, IReadOnlyList<string> permissions, string password)
    {
        DemandAccounts();
        byte[] key = global::Core.ProfileStore.SealKey ?? throw new InvalidOperationException(StringTable.PasswordRequiredMessage());
        global::Core.Account? existing = original is null ? null : Accounts.FindAccount(original);
        global::Core.Account? clash = Accounts.FindAccount(name);
        if (name.Trim().Length == 0 || clash is not null && clash != existing || original is not null && existing is null)
            throw new ArgumentException(StringTable.UserInvalidMessage());
        global::Core.Account account = new(name.Trim(), role, permissions,
            password.Length > 0 || existing is null ? global::Core.CryptoHelper.Encrypt(key, password) : existing.Key);
        Save(Accounts with
        {
            Accounts = existing is null ? [.. Accounts.Accounts, account] : Accounts.Accounts.Select(a => a == existing ? account : a).ToArray(),
            AutoLogin = existing is not null && string.Equals(Accounts.AutoLogin, existing.Name, StringComparison.OrdinalIgnoreCase) ? account.Name : Accounts.AutoLogin
        });
        if (existing is not null && existing == Current) Current = account;
    }

    /// <summary>Removes an account.</summary>
    public static void B(string name)
    {
        DemandAccounts();
        global::Core.Account account = Accounts.FindAccount(name) ?? throw new ArgumentException(StringTable.UserInvalidMessage());
        bool auto = string.Equals(Accounts.AutoLogin, account.Name, StringComparison.OrdinalIgnoreCase);
        Save(Accounts with
        {
            Accounts = Accounts.Accounts.Where(a => a != account).ToArray(),
            AutoLogin = auto ? null : Accounts.AutoLogin,
            AutoKey = auto ? null : Accounts.AutoKey
        });
    }

    /// <summary>The account signed in at start without a password; null turns that off.</summary>
    public static void b(string? name)
    {
        DemandAccounts();
        if (name is null)
        {
            Save(Accounts with { AutoLogin = null, AutoKey = null });
            return;
        }
        global::Core.Account account = Accounts.FindAccount(name) ?? throw new ArgumentException(StringTable.UserInvalidMessage());
        byte[] key = global::Core.ProfileStore.SealKey ?? throw new InvalidOperationException(StringTable.PasswordRequiredMessage());
        // The key rests in the accounts file, which only this Windows user can open.
        Save(Accounts with { AutoLogin = account.Name, AutoKey = Convert.ToBase64String(key) });
    }

    /// <summary>Turns the accounts off: the cameras are written without the seal, then the accounts
    /// and the recovery code are dropped.</summary>
    public static void A(IReadOnlyList<CaltaRio.Core.CameraConfig> cameras)
    {
        DemandAccounts();
        RewriteCameras(cameras, null);
        Save(global::Core.VaultConfig.Empty);
        Current = null;
    }

    /// <summary>Writes the camera store under <paramref name="key"/> (null = open). The store keeps
    /// its previous generation as its backup, so a second write gives that one the same seal; when
    /// only that second write fails, <see cref="NotRewritten"/> says why.</summary>
    private static void RewriteCameras(IReadOnlyList<CaltaRio.Core.CameraConfig> cameras, byte[]? key)
    {
        byte[]? previous = global::Core.ProfileStore.SealKey;
        global::Core.ProfileStore store = new(CaltaRio.App.App.DataRoot);
        global::Core.ProfileStore.SealKey = key;
        try { store.Save(cameras); }
        catch
        {
            global::Core.ProfileStore.SealKey = previous;
            throw;
        }
        NotRewritten = null;
        try { store.Save(cameras); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            NotRewritten = CaltaRio.App.MainWindow.DescribeException(ex);
        }
    }

    private static void DemandAccounts()
    {
        string permission = global::Core.Roles2.Own[0].Key; // Admin.Accounts
        if (!IsAllowed(permission)) throw new InvalidOperationException(AccessGuard.DescribeDenial(permission));
    }

    private static void Save(global::Core.VaultConfig accounts)
    {
        new global::Core.VaultStorage(CaltaRio.App.App.DataRoot).Save(accounts);
        _accounts = accounts;
    }
}

/// <summary>
/// The per-camera licence cap: of the main window's cameras, in their list order, those past
/// LicenseGate.CameraLimit are restricted. The cap counts cameras, so every channel of an admitted
/// camera is admitted.
/// </summary>
internal static class AccessCheck
{
    /// <summary>The cap as it stands: the limit, the cameras counted against it and those past it.</summary>
    internal sealed record CameraCap(int Limit, int Counted, IReadOnlySet<Guid> Restricted)
    {
        public bool A(Guid camera, int channel) => !Restricted.Contains(camera);
        public bool FindChannel(Guid camera, int channel) => A(camera, channel);
    }

    public static CameraCap CurrentRestriction()
    {
        Guid[] cameras = CameraIds();
        int limit = LicenseGate.CameraLimit;
        return new CameraCap(limit, cameras.Length, cameras.Skip(limit).ToHashSet());
    }

    public static CameraCap GetUsage() => CurrentRestriction();
    public static CameraCap GetLimits() => CurrentRestriction();
    public static CameraCap A() => CurrentRestriction();
    public static IReadOnlySet<Guid> GetRestrictions() => CurrentRestriction().Restricted;
    public static bool IsGuidRestricted(Guid camera) => CurrentRestriction().Restricted.Contains(camera);

    /// <summary>The text the add-camera summary shows for a camera past the licence limit.</summary>
    public static string DescribeRestriction(CameraCap cap) => $"{StringTable.StringAt5631()}{cap.Limit}{StringTable.StringAt5632()}";
    public static string DescribeLimits(CameraCap cap) => DescribeRestriction(cap);
    public static string A(CameraCap cap) => DescribeRestriction(cap);

    public static void ThrowIfRestricted(CaltaRio.Core.CameraConfig camera, int channel)
    {
        if (IsGuidRestricted(camera.Id))
            throw new InvalidOperationException(camera.Name + StringTable.StringAt297() + DescribeRestriction(CurrentRestriction()));
    }

    public static void A(CaltaRio.Core.CameraConfig camera, int channel) => ThrowIfRestricted(camera, channel);

    /// <summary>The ids of the cameras the main window lists, read on its dispatcher.</summary>
    private static Guid[] CameraIds()
    {
        Application? app = Application.Current;
        if (app is null) return [];
        return app.Dispatcher.Invoke(() => app.MainWindow is global::App.Charting.IMainView view
            ? view.GetDevices().Select(camera => camera.Id).Distinct().ToArray()
            : []);
    }
}
