using App.Patterns;
namespace Core;

/// <summary>One login account with its role, its granted permissions and its sealed key.</summary>
public sealed record Account(string Name, string Role, IReadOnlyList<string> Permissions, SealedSecret Key) {
    public override string ToString() => Name;
}

/// <summary>On-disk locking state: whether login is required, the accounts, the Recovery sealing key, and an optional auto-login target.</summary>
public sealed record VaultConfig(bool Required, IReadOnlyList<Account> Accounts, SealedSecret Recovery, string? AutoLogin = null, string? AutoKey = null) {
    public static VaultConfig Empty { get; } = new(false, Array.Empty<Account>(), null);

    /// <summary>
    /// The typed name is trimmed but stored names are not, case is ignored, and when names differ
    /// only in case the first account wins.
    /// </summary>
    public Account? FindAccount(string name) => Accounts.FirstOrDefault(account => string.Equals(account.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    public override string ToString() => $"{Accounts.Count} account(s)";
}
