namespace Core;

public static class LocalizationCatalog
{
    /// <summary>Stored text of a shape, box or kind that has none.</summary>
    public const string NotMapped = "";
}

/// <summary>Event kinds the camera itself reports (no analytics rule).</summary>
public static class KindConstants
{
    public const string Motion = "motion";
    public const string Activity = "activity";
}
