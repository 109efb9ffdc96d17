/*
 * Reads and writes JSON-serialized values through the payload-file helpers. Expected I/O, access
 * and format failures become a default result on load, or an audit entry on save, instead of an
 * exception.
 */
using System.IO;
using System.Text.Json;

namespace App.Cameras;

internal static class JsonFileStore
{
    private static readonly object Sync = new();

    private static string InstallerFile => Path.Combine(CaltaRio.App.App.DataRoot, Localization.StringTable.StringAt245());
    private static string CustomersFile => Path.Combine(CaltaRio.App.App.DataRoot, Localization.StringTable.StringAt246());

    /// <summary>
    /// Returns default when the reader yields null and when reading or parsing fails. Any other
    /// exception type still propagates.
    /// </summary>
    internal static T? Load<T>(string path)
    {
        try
        {
            string? json = global::CamDiscovery.PayloadFiles.ReadPayloadFile(path);
            return json == null ? default : JsonSerializer.Deserialize<T>(json);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            return default;
        }
    }

    internal static void Save<T>(string path, T value)
    {
        // A caught failure is audited with only the exception type name and then swallowed, so the
        // caller is not told the save failed.
        try { global::CamDiscovery.PayloadFiles.WritePayloadFile(path, JsonSerializer.Serialize(value)); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.Cryptography.CryptographicException) { CaltaRio.App.App.Audit.Write(Localization.StringTable.StringAt249(), Localization.StringTable.StringAt103(), null, ex.GetType().Name); }
    }
}
