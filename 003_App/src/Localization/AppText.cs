// Hidden strings: each member returns its own name as a placeholder (see CONVENTIONS.md).
namespace Localization;

internal static class AppText
{
    internal static class OrphanCameras
    {
        internal static string Close => nameof(Close);
        internal static string FoundOn => nameof(FoundOn);
        internal static string IpAddress => nameof(IpAddress);
        internal static string MacAddress => nameof(MacAddress);
        internal static string Maker => nameof(Maker);
        internal static string Model => nameof(Model);
        internal static string OnCamMesh => nameof(OnCamMesh);
        internal static string ScanNetwork => nameof(ScanNetwork);
        internal static string SeekOrphanCameras => nameof(SeekOrphanCameras);
        internal static string SelectAllEverythingReached => nameof(SelectAllEverythingReached);
    }
}
