/*
 * Static helpers for the camera device code. They turn exceptions into short identifier-style
 * messages, validate a file name before joining it under a fixed subfolder, prune old files, read
 * and write newline-delimited JSON, and parse a three-part colon token. The methods share no
 * mutable state, and each call works only on its arguments. Every path builder resolves the root
 * with Path.GetFullPath first and only then appends its subfolder and the checked name. The JSON
 * readers and the writer use the same 2 MiB character cap as MaxJsonLength, so a line the writer
 * accepts is not rejected for length by a reader.
 */
namespace Devices;

public static partial class CameraHelpers
{
    // Größenlimit für JSON-Zeilen (größere werden verworfen, OOM-Schutz).
    public const int MaxJsonLength = 2 * 1024 * 1024;

    public const string RebootRequiredFlag = "REBOOT_REQUIRED";

    public const string TalkPlaysDeviceFlag = "TALK_PLAYS_DEVICE";

    /// <summary>
    /// Returns the original message only in two cases. The first is an InvalidOperationException
    /// whose message starts with the Z() prefix and holds only ASCII letters, digits and
    /// underscores. The second is an InvalidOperationException or ArgumentException whose message
    /// matches IdentifierMessageRegex. Every other message is replaced by the Z() prefix plus the
    /// upper-cased type name, e.g. a FormatException yields the prefix followed by FORMATEXCEPTION,
    /// so its free text never reaches the result.
    /// </summary>
    public static string GetSafeMessage(Exception exception)
    {
        var message = exception.Message;
        if (exception is InvalidOperationException && message.StartsWith(Resources.Messages.Z(), StringComparison.Ordinal) && message.All(static c => char.IsAsciiLetterOrDigit(c) || c == '_'))
        {
            return message;
        }

        if ((exception is InvalidOperationException or ArgumentException) && IdentifierMessageRegex().IsMatch(message))
        {
            return message;
        }

        return Resources.Messages.Z() + exception.GetType().Name.ToUpperInvariant();
    }

    /// <summary>
    /// An id that already contains the bI() separator is used as the whole message. Otherwise the
    /// separator and a detail text are appended; three specific ids each get their own detail, and
    /// any other id gets the alK() text.
    /// </summary>
    public static InvalidOperationException CreateOperationError(string id) =>
        id.Contains(Resources.Messages.bI(), StringComparison.Ordinal)
            ? new InvalidOperationException(id)
            : new InvalidOperationException(id + Resources.Messages.bI() + (id == Resources.Messages.alH() ? Resources.Messages.ali() : id == Resources.Messages.alh() ? Resources.Messages.alJ() : id == Resources.Messages.alI() ? Resources.Messages.alj() : Resources.Messages.alK()));

    /// <summary>
    /// Split with a count of 2 leaves everything after the first separator in element 1, so element
    /// 0 is the text before it, or the whole message when no separator is present.
    /// </summary>
    public static string GetPrefix(string message) => message.Split(Resources.Messages.bI(), 2)[0];

    /// <summary>
    /// Requires DEVICE_ or SDK_ plus upper-case letters, digits or underscores, then " · " and 1 to
    /// 200 characters without CR, LF, angle brackets or braces, e.g. "SDK_LOGIN_FAILED · timeout".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^(?:DEVICE|SDK)_[A-Z0-9_]+ · [^\r\n<>{}]{1,200}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex IdentifierMessageRegex();

    // Prüft den Dateinamen und liefert den Pfad in der zugehörigen Unterablage.
    public static string CombineAllowedPath(string root, string name)
    {
        // For a null or empty name the extension gets a value only so the expression completes;
        // the IsNullOrEmpty test below throws in that case.
        var extension = string.IsNullOrEmpty(name) ? Resources.Messages.aW() : Path.GetExtension(name);
        // The name must be 1 to 150 characters, must not start with a dot, and must have one of
        // two extensions compared ordinally, so case matters. The base name may hold only ASCII
        // letters, digits, '_' or '-', so no separator or extra dot can reach Path.Combine. The
        // ^extension.Length slice removes the extension, dot included.
        if (string.IsNullOrEmpty(name) || name.Length > 150 || name[0] == '.' || (extension != Resources.Messages.afk() && extension != Resources.Messages.afL())
            || name[..^extension.Length].Any(static c => !(char.IsAsciiLetterOrDigit(c) || c == '_' || c == '-')))
        {
            throw new InvalidOperationException(Resources.Messages.alk());
        }
        var baseName = name[..^extension.Length].ToUpperInvariant();
        // Rejects four fixed base names and any four-character name that starts with one of two
        // prefixes and ends in a digit from 1 to 9. The comparison uses the upper-cased base name,
        // so case does not help here.
        if (baseName == Resources.Messages.alL() || baseName == Resources.Messages.all() || baseName == Resources.Messages.alM() || baseName == Resources.Messages.alm()
            || (baseName.Length == 4 && (baseName.StartsWith(Resources.Messages.alN()) || baseName.StartsWith(Resources.Messages.aln())) && baseName[3] is >= '1' and <= '9'))
        {
            throw new InvalidOperationException(Resources.Messages.alk());
        }

        return Path.Combine(Path.GetFullPath(root), Resources.Messages.abC(), name);
    }

    /// <summary>
    /// Applies the same rules as CombineAllowedPath, but the name must end in afn() (ordinal,
    /// case-sensitive), the last four characters are always cut as the suffix, and the result lies
    /// under the abc() subfolder.
    /// </summary>
    public static string CombineFourCharPath(string root, string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 150 || name[0] == '.' || !name.EndsWith(Resources.Messages.afn(), StringComparison.Ordinal) || name[..^4].Any(static c => !(char.IsAsciiLetterOrDigit(c) || c == '_' || c == '-')))
        {
            throw new InvalidOperationException(Resources.Messages.alO());
        }
        var baseName = name[..^4].ToUpperInvariant();
        if (baseName == Resources.Messages.alL() || baseName == Resources.Messages.all() || baseName == Resources.Messages.alM() || baseName == Resources.Messages.alm()
            || (baseName.Length == 4 && (baseName.StartsWith(Resources.Messages.alN()) || baseName.StartsWith(Resources.Messages.aln())) && baseName[3] is >= '1' and <= '9'))
        {
            throw new InvalidOperationException(Resources.Messages.alO());
        }

        return Path.Combine(Path.GetFullPath(root), Resources.Messages.abc(), name);
    }

    /// <summary>
    /// The extension is lower-cased before the comparison, so upper-case extensions pass. There is
    /// no reserved base-name check. Files land in the alP() subfolder that DeleteOldFiles prunes.
    /// </summary>
    public static string CombineLowercasePath(string root, string name)
    {
        var extension = string.IsNullOrEmpty(name) ? Resources.Messages.aW() : Path.GetExtension(name).ToLowerInvariant();
        if (string.IsNullOrEmpty(name) || name.Length > 150 || name[0] == '.' || (extension != Resources.Messages.afk() && extension != Resources.Messages.afL())
            || name[..^extension.Length].Any(static c => !(char.IsAsciiLetterOrDigit(c) || c == '_' || c == '-')))
        {
            throw new InvalidOperationException(Resources.Messages.alo());
        }

        return Path.Combine(Path.GetFullPath(root), Resources.Messages.alP(), name);
    }

    /// <summary>
    /// Only files directly in alP() are checked, not subfolders. Files whose last write is more
    /// than maxAge ago are deleted and counted, and a missing folder returns 0. With maxAge of 7
    /// days, a file written 8 days ago is removed and one written 6 days ago stays.
    /// </summary>
    public static int DeleteOldFiles(string root, TimeSpan maxAge)
    {
        var folder = Path.Combine(Path.GetFullPath(root), Resources.Messages.alP());
        if (!Directory.Exists(folder))
        {
            return 0;
        }

        var deleted = 0;
        foreach (var file in Directory.EnumerateFiles(folder))
        {
            // Locked or inaccessible files are skipped without being counted, so one failure does
            // not stop the sweep.
            try
            {
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > maxAge)
                {
                    File.Delete(file);
                    deleted++;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            { }
        }

        return deleted;
    }

    /// <summary>
    /// Reads one character at a time up to '\n', drops every '\r', and deserializes the collected
    /// text as T. End of input with nothing read returns null as a clean end of stream. End of
    /// input after a partial line throws, as do a null result and an oversized line; malformed JSON
    /// surfaces as JsonException. The reader stops right after the newline, so the next call starts
    /// on the following line.
    /// </summary>
    public static T? ReadJsonLine<T>(TextReader reader) where T : class
    {
        var builder = new System.Text.StringBuilder();
        while (true)
        {
            int ch;
            if ((ch = reader.Read()) < 0)
            {
                if (builder.Length == 0)
                {
                    return null;
                }

                throw new InvalidDataException(Resources.Messages.alp());
            }

            switch (ch)
            {
                case '\n':
                    return System.Text.Json.JsonSerializer.Deserialize<T>(builder.ToString()) ?? throw new InvalidDataException(Resources.Messages.alq());

                case '\r':
                    break;

                default:
                    builder.Append((char)ch);
                    break;
            }

            // The check runs after each character, so it trips at 2,097,153 characters before the
            // rest of an oversized line is buffered.
            if (builder.Length > 2 * 1024 * 1024)
            {
                throw new InvalidDataException(Resources.Messages.alQ());
            }
        }
    }

    /// <summary>
    /// Works like ReadJsonLine; the one-character buffer keeps the reader positioned just after the
    /// newline, and every read observes cancellation.
    /// </summary>
    public static async Task<T?> ReadJsonLineAsync<T>(TextReader reader, CancellationToken cancellationToken) where T : class
    {
        var builder = new System.Text.StringBuilder();
        var buffer = new char[1];
        while (true)
        {
            if (await reader.ReadAsync(buffer.AsMemory(), cancellationToken) == 0)
            {
                if (builder.Length == 0)
                {
                    return null;
                }

                throw new InvalidDataException(Resources.Messages.alp());
            }

            if (buffer[0] == '\n')
            {
                return System.Text.Json.JsonSerializer.Deserialize<T>(builder.ToString()) ?? throw new InvalidDataException(Resources.Messages.alq());
            }

            if (buffer[0] != '\r')
            {
                builder.Append(buffer[0]);
            }

            if (builder.Length > 2 * 1024 * 1024)
            {
                throw new InvalidDataException(Resources.Messages.alQ());
            }
        }
    }

    public static async Task WriteJsonLineAsync<T>(TextWriter writer, T value, CancellationToken cancellationToken)
    {
        // Serializer output without indentation escapes control characters, so the JSON holds no
        // raw newline. WriteLineAsync then adds the terminator, and the readers drop any '\r' in
        // it.
        var json = System.Text.Json.JsonSerializer.Serialize(value);
        // The length is checked before anything is written, so an oversized value leaves the
        // stream untouched.
        if (json.Length > 2 * 1024 * 1024)
        {
            throw new InvalidDataException(Resources.Messages.alQ());
        }

        await writer.WriteLineAsync(json.AsMemory(), cancellationToken);
        // Flushing makes the line available to the reading side at once instead of waiting in the
        // writer's buffer.
        await writer.FlushAsync(cancellationToken);
    }

    // Erwartet "<Präfix>:<Index>:<Flag>"; ungültiger Index oder ungültiges Flag wirft.
    public static (int Index, bool Flag) ParseDeviceToken(string token, int maxIndex)
    {
        // The token needs exactly three parts, the first equal to alR(), an integer index from 1
        // to maxIndex inclusive, and a flag of exactly alr() or alS(). With maxIndex 4, an index
        // of 0 or 5 throws. The returned flag is true only for alS().
        var parts = token.Split(':');
        if (parts.Length != 3 || parts[0] != Resources.Messages.alR() || !int.TryParse(parts[1], out var index) || index < 1 || index > maxIndex || (parts[2] != Resources.Messages.alr() && parts[2] != Resources.Messages.alS()))
        {
            throw new InvalidOperationException(Resources.Messages.als());
        }

        return (index, parts[2] == Resources.Messages.alS());
    }
}
