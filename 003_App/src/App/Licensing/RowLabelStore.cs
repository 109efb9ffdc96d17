using System.IO;

namespace App.Licensing;

/// <summary>
/// Display labels stored per identifier and keyed by zero-based row index.
/// </summary>
/// <remarks>
/// Stored as JSON under the application's data root; loaded on demand and cached; written through on every change.
/// </remarks>
internal static class RowLabelStore
{
    private static string FilePath => Path.Combine(
        CaltaRio.App.App.DataRoot, Localization.StringTable.aCP());
    private static readonly object Sync = new();
    private static Dictionary<string, Dictionary<int, string>>? cache;

    /// <summary>Row index to display label for one identifier; empty if none are set.</summary>
    public static IReadOnlyDictionary<int, string> GetLabels(Guid id)
    {
        lock (Sync)
        {
            // A copy is returned so that callers never hold the cached dictionary that SetLabel
            // mutates.
            return Load().TryGetValue(id.ToString(Localization.StringTable.StringAt104()), out Dictionary<int, string>? labels)
                ? new Dictionary<int, string>(labels) : new Dictionary<int, string>();
        }
    }

    /// <summary>Sets one row's display label for an identifier; a blank or null value clears it. Write-through.</summary>
    public static void SetLabel(Guid id, int rowIndex, string? label)
    {
        lock (Sync)
        {
            Dictionary<string, Dictionary<int, string>> all = Load();
            string key = id.ToString(Localization.StringTable.StringAt104());
            // The identifier's entry is created on first use and stays in place even after its
            // last label is cleared.
            if (!all.TryGetValue(key, out Dictionary<int, string>? labels)) { all[key] = labels = new Dictionary<int, string>(); }

            if (string.IsNullOrWhiteSpace(label)) { labels.Remove(rowIndex); }
            else { labels[rowIndex] = label.Trim(); }
            // The cache is changed before writing, so a failed write is audited and the in-memory
            // label still holds until restart.
            try { global::CamDiscovery.PayloadFiles.WritePayloadFile(FilePath, System.Text.Json.JsonSerializer.Serialize(all)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                CaltaRio.App.App.Audit.Record(Localization.StringTable.aCp(), Localization.StringTable.StringAt103(), id, ex.GetType().Name);
            }
        }
    }

    private static Dictionary<string, Dictionary<int, string>> Load()
    {
        // After the first load, the file is never reread.
        if (cache is not null) { return cache; }
        try
        {
            string? json = global::CamDiscovery.PayloadFiles.ReadPayloadFile(FilePath);
            // A missing file gives null. A read or parse failure leaves cache null, and an empty
            // store is then cached. In both cases, the first later SetLabel overwrites the file.
            cache = json is null ? null : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Dictionary<int, string>>>(json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }

        return cache ?? (cache = new Dictionary<string, Dictionary<int, string>>());
    }
}
