/*
 * Finds directories for a fixed set of keys and remembers them in a JSON catalog under the app
 * data root. ResolvePath first uses a catalog entry if it still passes IsValidDirectory; otherwise
 * it searches candidate locations built from the key's relative path and then rewrites the
 * catalog. One lock serializes lookups and catalog writes within the process. ResolveAll and
 * GetAvailableRoots only drive ResolvePath over the known keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Localization;

namespace Support;

internal static class PathResolver
{
    private static string CatalogPath => Path.Combine(global::CaltaRio.App.App.DataRoot, StringTable.dh());

    /// <summary>
    /// Maps each key to a relative path that is searched under each candidate base, with keys
    /// compared ignoring case; the StringAt374 key shares its first segment with the StringAt373
    /// key but has a different middle segment.
    /// </summary>
    private static readonly Dictionary<string, string> KnownPaths = new(StringComparer.OrdinalIgnoreCase)
    {
        [StringTable.StringAt370()] = Path.Combine(StringTable.StringAt370(), StringTable.StringAt371(), StringTable.StringAt372()),
        [StringTable.StringAt373()] = Path.Combine(StringTable.StringAt373(), StringTable.StringAt371(), StringTable.StringAt372()),
        [StringTable.StringAt374()] = Path.Combine(StringTable.StringAt373(), StringTable.df(), StringTable.StringAt372()),
        [StringTable.dG()] = Path.Combine(StringTable.dG(), StringTable.StringAt371(), StringTable.StringAt372()),
        [StringTable.dg()] = Path.Combine(StringTable.dg(), StringTable.StringAt371(), StringTable.StringAt372()),
        [StringTable.dH()] = Path.Combine(StringTable.dH(), StringTable.StringAt371(), StringTable.StringAt372())
    };

    private static readonly object SyncRoot = new();

    public static string? ResolvePath(string key)
    {
        lock (SyncRoot)
        {
            Dictionary<string, string> catalog = LoadCatalog();
            // A cached entry is used only while it is still a valid directory; a stale entry falls
            // through to a fresh search and is overwritten.
            if (catalog.TryGetValue(key, out string? cached) && IsValidDirectory(cached))
            {
                return cached;
            }
            // A key outside this table can still be served from the catalog above, but it is never
            // searched for.
            if (!KnownPaths.TryGetValue(key, out string? relative))
            {
                return null;
            }
            string? found = EnumerateCandidates(relative).FirstOrDefault(IsValidDirectory);
            if (found == null)
            {
                return null;
            }
            catalog[key] = found;
            try
            {
                // The catalog is written to a temporary file named with the process id and then
                // moved over the real file, so it is replaced as a whole rather than written in
                // place; an IOException only skips saving, and the found path is still returned.
                string temporary = CatalogPath + StringTable.dI() + Environment.ProcessId.ToString() + StringTable.di();
                File.WriteAllText(temporary, JsonSerializer.Serialize(catalog, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(temporary, CatalogPath, true);
            }
            catch (IOException)
            {
            }
            return found;
        }
    }

    public static void ResolveAll()
    {
        foreach (string key in KnownPaths.Keys)
        {
            ResolvePath(key);
        }
    }

    public static IReadOnlyList<string> GetAvailableRoots()
    {
        // Keeps those of the three roots whose normalized key resolves; each check may search and
        // rewrite the catalog.
        return new[] { StringTable.StringAt370(), StringTable.StringAt373(), StringTable.dG() }
            .Where(root => ResolvePath(NormalizeRoot(root)) != null)
            .ToArray();
    }

    public static string NormalizeRoot(string root)
    {
        // Only the StringAt373 root is redirected, to the StringAt374 key; every other root is
        // returned as given.
        if (!root.Equals(StringTable.StringAt373(), StringComparison.OrdinalIgnoreCase))
        {
            return root;
        }
        return StringTable.StringAt374();
    }

    private static bool IsValidDirectory(string path)
    {
        // A directory counts only if the path is absolute, the directory exists and it holds at
        // least one file matching the afB pattern.
        return Path.IsPathFullyQualified(path) && Directory.Exists(path) && Directory.EnumerateFiles(path, StringTable.afB()).Any();
    }

    private static IEnumerable<string> EnumerateCandidates(string searchName)
    {
        // The first candidate lies beside the executable under the StringAt369 folder. The base
        // directory and then each of its ancestors are checked, and the first one holding both
        // marker folders yields the second and last candidate.
        yield return Path.Combine(AppContext.BaseDirectory, StringTable.StringAt369(), searchName);
        for (DirectoryInfo? directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            if (Directory.Exists(Path.Combine(directory.FullName, StringTable.aYO()))
                && Directory.Exists(Path.Combine(directory.FullName, StringTable.aCL(), StringTable.aYo())))
            {
                yield return Path.Combine(directory.FullName, StringTable.aYO(), searchName);
                yield break;
            }
        }
    }

    private static Dictionary<string, string> LoadCatalog()
    {
        try
        {
            // A missing or malformed catalog, a JSON null or an IO failure each yield an empty
            // dictionary. A stored catalog is copied into a case-insensitive dictionary so that
            // its keys match the same way as KnownPaths.
            if (File.Exists(CatalogPath)
                && JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(CatalogPath)) is { } stored)
            {
                return new Dictionary<string, string>(stored, StringComparer.OrdinalIgnoreCase);
            }
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is JsonException || ex is IOException)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
