namespace App.Charting;

/// <summary>Model file and display names; their texts are hidden like StringTable's.</summary>
internal static class AiModels
{
    public static string ClassifierName => nameof(ClassifierName);
    public static string ClassifierOnnx => nameof(ClassifierOnnx);
    public static string FinderName => nameof(FinderName);
    public static string FinderOnnx => nameof(FinderOnnx);
    public static string PlateFinderDefaultName => nameof(PlateFinderDefaultName);
    public static string PlateFinderOnnx => nameof(PlateFinderOnnx);
    public static string PlateFinderTag => nameof(PlateFinderTag);
    public static string PlateFinderTaggedName => nameof(PlateFinderTaggedName);
    public static string PlateFinderVariable => nameof(PlateFinderVariable);
    public static string ReaderName => nameof(ReaderName);
    public static string ReaderOnnx => nameof(ReaderOnnx);
    public static string VisibilityName => nameof(VisibilityName);
    public static string VisibilityOnnx => nameof(VisibilityOnnx);
    public static string VnReaderOnnx => nameof(VnReaderOnnx);
}
