/*
 * Checks a UserAccount before it is stored. MapRole turns the alternate labels Admin, Remote Admin
 * and Media User into the three canonical levels and passes any other text through unchanged.
 * Validate throws ArgumentException at the first rule the account breaks.
 */
namespace CamDiscovery;

/// <summary>
/// <para>Normalizes and validates native ONVIF User Management accounts.</para>
/// <para>native ONVIF user 管理の account 正規化と検証を担います。</para>
/// </summary>
public static class UserValidator
{
    public static readonly string[] ValidRoles =
    [
        "Administrator",
        "Operator",
        "User",
    ];

    public static string MapRole(string role)
        => role switch
        {
            "Admin" => "Administrator",
            "Remote Admin" => "Operator",
            "Media User" => "User",
            _ => role,
        };

    public static void Validate(UserAccount user)
    {
        var normalizedNameLength = user.Name.Trim().Length;
        // Trim affects only the length test. Any whitespace anywhere fails the Any check, so "
        // ann" is rejected even though its trimmed length is 3.
        if (normalizedNameLength is < 1 or > 32 || user.Name.Any(char.IsWhiteSpace))
            throw new ArgumentException("ONVIF user names must be 1-32 characters and contain no whitespace.");

        if (!ValidRoles.Contains(user.Role))
            throw new ArgumentException("ONVIF user roles must be exactly Administrator, Operator, or User.");

        // An empty password is accepted only when Id is non-empty.
        if (user.Id.Length == 0 && user.Password.Length == 0)
            throw new ArgumentException("ONVIF user credentials are required.");

        // An empty password skips the length check, so "" passes but "abc" fails.
        if (user.Password.Length > 0 && user.Password.Length is < 8 or > 16)
            throw new ArgumentException("ONVIF user passwords must be 8-16 characters.");
    }
}
