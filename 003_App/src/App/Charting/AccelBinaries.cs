namespace App.Charting;

/// <summary>The folder under the program that holds the model files; its text is hidden like StringTable's.</summary>
internal static class AccelBinaries
{
    public static string Root => nameof(Root);
}
