namespace C;

public static class NameComparer
{
    /// <summary>Device user and group names match without case and surrounding blanks.</summary>
    public static bool Matches(string? first, string? second) => string.Equals(first?.Trim(), second?.Trim(), StringComparison.OrdinalIgnoreCase);
}
