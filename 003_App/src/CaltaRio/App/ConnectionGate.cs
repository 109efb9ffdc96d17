using System;
using System.Collections.Concurrent;

namespace CaltaRio.App;

/// <summary>
/// The sign-ins this run of the program has seen work, per device address and user: a password
/// typed once (or confirmed by a device) is offered again for the same address and user. Kept in
/// memory only.
/// </summary>
internal static class ConnectionGate
{
    private static readonly ConcurrentDictionary<(string Address, string User), string> passwords = new();

    /// <summary>Keeps the password of a sign-in that worked.</summary>
    public static void Remember(string address, string user, string password)
    {
        if (address.Length == 0 || password.Length == 0) return;
        passwords[Key(address, user)] = password;
    }

    /// <summary>A device took the sign-in: it is kept as one that works.</summary>
    public static void Allow(string address, string user, string password) => Remember(address, user, password);

    /// <summary>The password kept for the address and user; for the address alone when none is kept for the user; null when none.</summary>
    public static string? RecallPassword(string address, string user)
    {
        if (passwords.TryGetValue(Key(address, user), out string? password)) return password;
        return passwords.TryGetValue(Key(address, string.Empty), out password) ? password : null;
    }

    private static (string, string) Key(string address, string user) => (address.Trim().ToLowerInvariant(), user.Trim().ToLowerInvariant());
}
