namespace CaltaRio.Sdk;

/// <summary>Checks a user before NVSSDK.dll gets it: the logon block keeps 16 bytes for the password.</summary>
internal static class UserValidator
{
    public static void Validate(string name, string password)
    {
        string trimmed = name.Trim();
        if (trimmed.Length is < 1 or > 32 || trimmed.Any(char.IsWhiteSpace))
            throw new ArgumentException(null, nameof(name));
        if (password.Length is < 1 or > 15 || !password.All(char.IsAscii))
            throw new ArgumentException(null, nameof(password));
    }
}
