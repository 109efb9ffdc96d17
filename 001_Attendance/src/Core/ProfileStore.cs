using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CamDiscovery;
using CameraConfig = CaltaRio.Core.CameraConfig;

namespace Core;

/// <summary>Persists <see cref="CameraConfig"/> records as a DPAPI-protected JSON array, optionally
/// sealed with <see cref="SealKey"/>. Writes go through a temporary file that replaces the main
/// file and keeps its predecessor as a backup; a main file that cannot be decoded falls back to
/// that backup.</summary>
public sealed class ProfileStore
{
    private readonly string root;
    public ProfileStore(string root)
    {
        // The path is made absolute once, so later changes to the working directory do not move
        // the store.
        this.root = System.IO.Path.GetFullPath(root);
    }

    /// <summary>The directory holding the camera file.</summary>
    public string Root => this.root;

    private string FilePath => System.IO.Path.Combine(Root, Resources.Messages.fT());

    /// <summary>The key that seals the stored payload. <c>null</c> = unsealed.</summary>
    public static byte[]? SealKey { get; set; }

    /// <summary>True when the most recent <see cref="Load()"/> read the backup file rather than
    /// the main file. Reset at each <see cref="Load()"/> start.</summary>
    public bool RecoveredFromBackup { get; private set; }

    /// <summary>Records dropped at load time because they failed validation or repeated an
    /// <c>Id</c>. The survivors are returned.</summary>
    public int SkippedRecords { get; private set; }

    /// <summary>Loads the registry. Absent files ⇒ empty. A main file that fails to decode falls
    /// through to the backup; if no generation decodes, the original exception is thrown.</summary>
    public System.Collections.Generic.IReadOnlyList<CameraConfig> Load()
    {
        // Both flags are reset first, so a failed load never leaves values from an earlier one.
        RecoveredFromBackup = false;
        SkippedRecords = 0;
        if (!System.IO.File.Exists(FilePath))
        {
            if (!System.IO.File.Exists(FilePath + Resources.Messages.dP()))
            {
                return System.Array.Empty<CameraConfig>();
            }

            // With no main file, a failure reading the backup propagates as is, because there is
            // no main error to report instead.
            return LoadBackup(null);
        }

        // SealKeyException is not in this filter, so a missing or wrong seal key is raised
        // directly and the backup is not tried.
        try
        {
            return ReadFile(FilePath);
        }
        catch (System.Exception mainError) when (
            mainError is System.IO.InvalidDataException || mainError is JsonException ||
            mainError is System.FormatException || mainError is CryptographicException)
        {
            return LoadBackup(mainError);
        }
    }

    private System.Collections.Generic.IReadOnlyList<CameraConfig> LoadBackup(System.Exception? mainError)
    {
        var backup = FilePath + Resources.Messages.dP();
        if (!System.IO.File.Exists(backup))
        {
            if (mainError != null)
            {
                // With no backup, a main file that fails to decode is an error, not an empty
                // registry.
                throw mainError;
            }

            return System.Array.Empty<CameraConfig>();
        }

        try
        {
            var recovered = ReadFile(backup);
            RecoveredFromBackup = true;
            return recovered;
        }
        catch (System.Exception) when (mainError != null)
        {
            throw mainError;
        }
    }

    private System.Collections.Generic.List<CameraConfig> ReadFile(string file)
    {
        var wrapper = System.Text.Json.JsonSerializer.Deserialize<StoreEnvelope>(System.IO.File.ReadAllText(file));
        if (wrapper == null)
        {
            throw new System.IO.InvalidDataException(Resources.Messages.ft());
        }

        if (wrapper.Version != 1)
        {
            throw new System.IO.InvalidDataException(Resources.Messages.fU());
        }

        // CurrentUser scope means only the same Windows user can decode the file; any other user
        // gets a CryptographicException and the backup is tried.
        var raw = System.Security.Cryptography.ProtectedData.Unprotect(System.Convert.FromBase64String(wrapper.ProtectedPayload), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        if (wrapper.Sealed)
        {
            var key = SealKey;
            if (key == null)
            {
                // A sealed file is never returned undecoded, even when no key is set.
                throw new SealKeyException();
            }

            var sealed_ = raw;
            try
            {
                raw = CryptoHelper.Open(key, sealed_);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                throw new SealKeyException();
            }
            finally
            {
                // The protected-data output is wiped once it has been opened, or once opening has
                // failed.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(sealed_);
            }
        }

        try
        {
            var camerasMain = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<CameraConfig>>(new System.ReadOnlySpan<byte>(raw));
            if (camerasMain == null)
            {
                throw new System.IO.InvalidDataException(Resources.Messages.fu());
            }

            var cams = new System.Collections.Generic.List<CameraConfig>();
            var seen = new System.Collections.Generic.HashSet<System.Guid>();
            foreach (var camera in camerasMain)
            {
                try
                {
                    // Validate runs before the Id is recorded, so an invalid record does not block
                    // a later valid record with the same Id.
                    camera.Validate();
                    if (!seen.Add(camera.Id))
                    {
                        // The first record with a given Id is kept; later duplicates only raise
                        // SkippedRecords.
                        SkippedRecords++;
                        continue;
                    }

                    cams.Add(camera);
                }
                catch (System.ArgumentException)
                {
                    SkippedRecords++;
                }
            }

            return cams;
        }
        finally
        {
            // The decoded JSON is wiped even when parsing or validation throws.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>Persists the whole registry crash-safely. An invalid record or a duplicate
    /// <c>Id</c> refuses before any file write.</summary>
    public void Save(System.Collections.Generic.IEnumerable<CameraConfig> cameras)
    {
        // Materialized once, so the same records are validated, checked for duplicates and
        // serialized.
        var list = System.Linq.Enumerable.ToArray(cameras);
        foreach (var camera in list)
        {
            camera.Validate();
        }

        // For example, three records where two share an Id give 2 distinct Ids against a length of
        // 3, so the save is refused.
        if (System.Linq.Enumerable.Count<System.Guid>(System.Linq.Enumerable.Distinct<System.Guid>(System.Linq.Enumerable.Select<CameraConfig, System.Guid>(list, x => x.Id))) != list.Length)
        {
            throw new System.IO.InvalidDataException(Resources.Messages.fV());
        }

        System.IO.Directory.CreateDirectory(Root);
        var json_ = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(list);
        var salt = SealKey;
        byte[] protectedPayload;
        try
        {
            if (salt != null)
            {
                var plain = json_;
                json_ = CryptoHelper.Seal(salt, plain);
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);
            }

            protectedPayload = System.Security.Cryptography.ProtectedData.Protect(json_, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        }
        finally
        {
            // If Seal throws, json_ still holds the plain bytes, so they are wiped here as well.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(json_);
        }

        // A new Guid per save keeps concurrent saves from sharing a temp file, and CreateNew fails
        // rather than overwrite one.
        var temp = FilePath + Resources.Messages.am() + System.Guid.NewGuid().ToString(Resources.Messages.df()) + Resources.Messages.dd();
        try
        {
            using (var stream = new System.IO.FileStream(temp, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None, 4096, System.IO.FileOptions.WriteThrough))
            {
                System.Text.Json.JsonSerializer.Serialize(stream, new StoreEnvelope(1, System.Convert.ToBase64String(protectedPayload), salt != null), IndentedOptions);
                // WriteThrough and Flush(true) put the bytes on disk before the replace, so a
                // crash cannot swap in a partial file.
                stream.Flush(true);
            }

            if (System.IO.File.Exists(FilePath))
            {
                // The previous main file becomes the backup, overwriting the old backup. The first
                // save takes the Move path and leaves no backup.
                System.IO.File.Replace(temp, FilePath, FilePath + Resources.Messages.dP());
                return;
            }

            System.IO.File.Move(temp, FilePath);
        }
        finally
        {
            // The temp file is left over only if writing, replacing or moving failed.
            if (System.IO.File.Exists(temp))
            {
                System.IO.File.Delete(temp);
            }
        }
    }
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes(Resources.Messages.fv());
    private static readonly System.Text.Json.JsonSerializerOptions IndentedOptions = new() { WriteIndented = true };

    /// <summary>The at-rest representation. Version 1 = current layout.</summary>
    private sealed record StoreEnvelope(int Version, string ProtectedPayload, bool Sealed = false);
}


/// <summary>Thrown when the stored file is sealed but no seal key is available or the key does
/// not open the seal.</summary>
public sealed class SealKeyException : System.InvalidOperationException
{
    public SealKeyException() : base(Resources.Messages.fW())
    {
    }
}
