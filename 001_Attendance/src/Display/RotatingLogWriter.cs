using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Resources;

namespace Display;

/// <summary>
/// Metadata-only application log. Each file starts with a header line that carries an
/// ephemeral P-256 public key and the file's session key, sealed for the configured public
/// key (ECDH, HKDF-SHA256, AES-GCM). Every later line is one AES-GCM sealed record
/// "unix-seconds EventId fields", base64url encoded. Files roll over per local day and
/// when they grow too large; a day's total volume is capped.
/// </summary>
public sealed partial class RotatingLogWriter : IDisposable {
    public const string DefaultPublicKey = "BFW7RkhbkK575n1wyG-_EtSeHetoE64VMDEkCoJkZAu8_Rqhl-QbkdnojrvdPU5jzdtVQ2juC6GKa0oxbHrd2j0";

    /// <summary>Most bytes written per local day, over all of that day's files.</summary>
    public const long MaxTotalBytes = 2097152L;

    /// <summary>Size at which a new file is started for the same day.</summary>
    public const long MaxFileBytes = 5242880L;

    public static readonly TimeSpan DefaultDelay = TimeSpan.FromSeconds(60);

    private static readonly byte[] HkdfInfo = Encoding.ASCII.GetBytes(Messages.apt());
    private static readonly Regex ImportantPattern = new Regex(Messages.apU(), RegexOptions.IgnoreCase);
    private static readonly Regex FileDatePattern = new Regex(Messages.apu());
    private static readonly Regex SafeToken = new Regex(Messages.apV());
    private static readonly Regex ForbiddenCorrelationPattern = new Regex(Messages.apv());

    private readonly string _folder;
    private readonly string _publicKey;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Timer _sweepTimer;
    private string _currentPath;
    private string _currentDay;
    private byte[] _sessionKey;
    private long _dayBytes;
    private long _fileBytes;
    private bool _dayCapped;
    /// <summary>
    /// Repeats of one event awaiting FlushSuppressedSummary; a Count of 0 means nothing to write.
    /// </summary>
    private (string EventId, string Fields, DateTimeOffset First, DateTimeOffset Last, int Count)? _pendingSummary;
    private readonly object _lock = new object();

    public RotatingLogWriter(string folder, string publicKey = null, Func<DateTimeOffset> clock = null, bool sweep = true) {
        _folder = folder;
        _publicKey = publicKey ?? Messages.apM();
        _clock = clock ?? (() => DateTimeOffset.Now);
        if (sweep) {
            // The callback runs on a thread-pool thread, first 30 seconds after construction and
            // then every 30 seconds.
            _sweepTimer = new Timer(OnSweepTimer, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        }
    }

    public string Folder {
        get { return _folder; }
    }

    public string CurrentPath {
        get {
            // Locked because the write path replaces _currentPath.
            lock (_lock) {
                return _currentPath;
            }
        }
    }

    /// <summary>Writes one line for an event and its fields. A repeat of the same line within DefaultDelay
    /// of the first is only counted, for the summary line written when another line comes.</summary>
    public void Set(string eventId, string fields) {
        lock (_lock) {
            DateTimeOffset now = _clock();
            if (_pendingSummary is { } pending && pending.EventId == eventId && pending.Fields == fields && now - pending.First < DefaultDelay) {
                _pendingSummary = (eventId, fields, pending.First, now, pending.Count + 1);
                return;
            }
            FlushSuppressedSummary();
            WriteEntry(now, eventId, fields);
            _pendingSummary = (eventId, fields, now, now, 0);
        }
    }

    /// <summary>Writes one summary line for the suppressed repeats collected so far.</summary>
    private void FlushSuppressedSummary() {
        if (_pendingSummary is { } pending && pending.Count > 0) {
            // The separator is added only when fields exist, so the summary never starts with one.
            string prefix = pending.Fields.Length > 0 ? pending.Fields + Messages.BD() : Messages.aW();
            // The span is truncated to whole seconds: first at 10:00:00 and last at 10:01:30.7
            // gives 90.
            string summary = $"{Messages.apm()}{pending.Count}{Messages.apN()}{(long)(pending.Last - pending.First).TotalSeconds}";
            WriteEntry(pending.Last, pending.EventId, prefix + summary);
        }
        // Cleared even when Count is 0, so an empty summary is dropped.
        _pendingSummary = null;
    }

    private void WriteEntry(DateTimeOffset timestamp, string eventId, string fields) {
        // The day comes from the entry's own timestamp in local time, not from _clock.
        string day = timestamp.ToLocalTime().ToString(Messages.NF(), CultureInfo.InvariantCulture);
        // A new day forces a new file and resets the cap, and the count is seeded from that day's
        // files on disk, so a restart keeps counting.
        if (day != _currentDay) {
            _currentDay = day;
            _currentPath = null;
            _dayCapped = false;
            _dayBytes = SumDayBytes(day);
        }
        if (_dayCapped) {
            return;
        }
        // The first entry at or over the cap writes one marker line, itself past the cap, and
        // every later entry that day is dropped.
        if (_dayBytes >= MaxTotalBytes) {
            _dayCapped = true;
            AppendLine(timestamp, Messages.apn(), Messages.aW());
            return;
        }
        // Past 80% of the daily cap only important lines are kept.
        if (_dayBytes >= 1677721L && !IsSuppressed(eventId, fields)) {
            // 1677721 is 0.8 × 2097152 rounded down.
            return;
        }
        AppendLine(timestamp, eventId, fields);
    }

    private void AppendLine(DateTimeOffset timestamp, string eventId, string fields) {
        // Size is checked before writing, so a file can end one line over MaxFileBytes.
        if (_currentPath == null || _fileBytes >= MaxFileBytes) {
            OpenNewFile(_currentDay);
        }
        string plain = $"{timestamp.ToUnixTimeSeconds()}{Messages.dI()}{eventId}"
            + (fields.Length == 0 ? Messages.aW() : Messages.dI() + fields);
        // Each line gets its own random nonce under the file's session key.
        string line = EncryptPayload(_sessionKey, Encoding.UTF8.GetBytes(plain)) + Messages.BV();
        File.AppendAllText(_currentPath, line);
        _dayBytes += line.Length;
        _fileBytes += line.Length;
    }

    public static bool IsSuppressed(string eventId, string fields) {
        // Any one test is enough. Split always yields at least one element, so empty fields test
        // "" rather than throw.
        return eventId.EndsWith(Messages.apO(), StringComparison.Ordinal)
            || fields.Contains(Messages.apo(), StringComparison.Ordinal)
            || ImportantPattern.IsMatch(fields.Split(' ', StringSplitOptions.None)[0]);
    }

    private void OpenNewFile(string day) {
        Directory.CreateDirectory(_folder);
        // The index counts past existing names, so no earlier file of the day is overwritten, even
        // after a restart.
        int index = 0;
        string path;
        do {
            path = Path.Combine(_folder, Messages.apP() + day + Messages.Dp() + (index++).ToString(Messages.Yh()) + Messages.app());
        } while (File.Exists(path));
        // Each file has its own ephemeral and session keys, so it decrypts alone with the
        // recipient's private key.
        var (header, sessionKey) = DeriveSessionKey(_publicKey);
        File.WriteAllText(path, header + Messages.BV());
        _currentPath = path;
        _sessionKey = sessionKey;
        // The header and its terminator, counted as one character, are charged to both the file
        // and the day.
        _fileBytes = header.Length + 1;
        _dayBytes += header.Length + 1;
    }

    private long SumDayBytes(string day) {
        if (!Directory.Exists(_folder)) {
            return 0L;
        }
        return Directory.EnumerateFiles(_folder, Messages.apP() + day + Messages.apQ())
            .Sum(file => new FileInfo(file).Length);
    }

    /// <summary>Creates a random session key and the file header that carries it, sealed
    /// for the given public key (base64url, uncompressed P-256 point).</summary>
    public static (string, byte[]) DeriveSessionKey(string publicKey) {
        using ECDiffieHellman recipient = ECDiffieHellman.Create(new ECParameters {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = ToPoint(Base64Url.FromBase64Url(publicKey))
        });
        using ECDiffieHellman ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // The raw secret is the shared X coordinate; HKDF with an empty salt and HkdfInfo turns it
        // into a 32-byte wrap key.
        byte[] shared = ephemeral.DeriveRawSecretAgreement(recipient.PublicKey);
        byte[] wrapKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, Array.Empty<byte>(), HkdfInfo);
        // Random, not derived; only the sealed copy in the header lets a reader recover it.
        byte[] sessionKey = RandomNumberGenerator.GetBytes(32);
        ECPoint point = ephemeral.ExportParameters(false).Q;
        // Uncompressed point: 0x04, 32-byte X, 32-byte Y, the shape ToPoint accepts.
        byte[] ephemeralPublic = new byte[65];
        ephemeralPublic[0] = 4;
        point.X.CopyTo(ephemeralPublic, 1);
        point.Y.CopyTo(ephemeralPublic, 33);
        return (Messages.apq() + Base64Url.ToBase64Url(ephemeralPublic) + Messages.BD() + EncryptPayload(wrapKey, sessionKey), sessionKey);
    }

    /// <summary>AES-GCM: nonce, ciphertext and tag, base64url encoded.</summary>
    public static string EncryptPayload(byte[] key, byte[] plaintext) {
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        // Nonce, ciphertext and tag: a 100-byte plaintext becomes 128 bytes, 171 base64url
        // characters.
        byte[] output = new byte[12 + plaintext.Length + 16];
        nonce.CopyTo(output, 0);
        using (AesGcm aes = new AesGcm(key, 16)) {
            aes.Encrypt(nonce, plaintext, output.AsSpan(12, plaintext.Length), output.AsSpan(12 + plaintext.Length, 16));
            return Base64Url.ToBase64Url(output);
        }
    }

    private static ECPoint ToPoint(byte[] bytes) {
        // Compressed 33-byte points are rejected.
        if (bytes.Length != 65 || bytes[0] != 4) {
            throw new CryptographicException(Messages.apR());
        }
        return new ECPoint { X = bytes[1..33], Y = bytes[33..65] };
    }

    /// <summary>Returns the header line plus as many of the newest lines as fit in
    /// <paramref name="maxChars"/>, or null when the file is missing or not a log.</summary>
    public static string ReadRecentLines(string path, int maxChars) {
        if (path == null || !File.Exists(path)) {
            return null;
        }
        string[] lines;
        try {
            // FileShare.ReadWrite allows reading a file still being appended to.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                using (StreamReader reader = new StreamReader(stream)) {
                    lines = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
                }
            }
        } catch (IOException) {
            return null;
        }
        if (lines.Length == 0 || !lines[0].StartsWith(Messages.apq(), StringComparison.Ordinal)) {
            return null;
        }
        List<string> kept = new List<string>();
        int total = lines[0].Length;
        // Walks back from the newest line and stops at the first that does not fit, charging one
        // extra per line for the joiner. Header 100, maxChars 300, 60-character lines: three kept
        // (161, 222, 283).
        for (int i = lines.Length - 1; i >= 1 && total + lines[i].Length + 1 <= maxChars; i--) {
            kept.Add(lines[i]);
            total += lines[i].Length + 1;
        }
        // The header is returned even if it alone exceeds maxChars.
        kept.Add(lines[0]);
        kept.Reverse();
        return string.Join(Messages.BV(), kept);
    }

    /// <summary>Deletes log files dated before the last <paramref name="keepDays"/> days
    /// and returns how many were removed.</summary>
    public static int DeleteExpiredFiles(string folder, int keepDays, DateTime now) {
        if (keepDays <= 0 || !Directory.Exists(folder)) {
            return 0;
        }
        // Keeps keepDays calendar days including today: 7 on the 10th keeps the 4th to the 10th.
        DateTime cutoff = now.Date.AddDays(-(keepDays - 1));
        int deleted = 0;
        foreach (string file in Directory.EnumerateFiles(folder).Where(IsLogFile).ToArray()) {
            // Age comes from the file name; names without a parsable date are never deleted.
            Match match = FileDatePattern.Match(Path.GetFileName(file));
            if (match.Success
                && DateTime.TryParseExact(match.Value, Messages.NF(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fileDate)
                && fileDate < cutoff) {
                // Locked or denied files are skipped and not counted; a later call retries them.
                try {
                    File.Delete(file);
                    deleted++;
                } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
                }
            }
        }
        return deleted;
    }

    private static bool IsLogFile(string file) {
        string name = Path.GetFileName(file);
        return name.EndsWith(Messages.app(), StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(Messages.YI(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Builds the event identifier and the space-separated field list of a line,
    /// keeping only values that pass the safe-token check.</summary>
    public static (string, string) BuildLogTags(string eventId, string source, Guid? deviceId, string errorCode, string correlationId, long? elapsedMs) {
        // Hyphens become underscores before the check; a too long or unsafe id falls back to
        // Messages.apr().
        string id = Sanitize(eventId.Replace('-', '_'), 48)?.ToUpperInvariant();
        if (id == null) {
            id = Messages.apr();
        }
        List<string> tags = new List<string>();
        // The source goes first because IsSuppressed tests the first field against
        // ImportantPattern.
        string sourceTag = Sanitize(source, 32);
        if (sourceTag != null) {
            tags.Add(sourceTag);
        }
        string code = Sanitize(errorCode, 64);
        if (code != null) {
            tags.Add(Messages.apo() + code);
        }
        if (deviceId.HasValue) {
            // Only the first 8 characters of the formatted id are kept.
            tags.Add(Messages.apS() + deviceId.Value.ToString(Messages.df()).Substring(0, 8));
        }
        string correlation = Sanitize(correlationId, 24);
        if (correlation != null && !ForbiddenCorrelationPattern.IsMatch(correlation)) {
            tags.Add(Messages.aps() + correlation);
        }
        if (elapsedMs.HasValue) {
            tags.Add(Messages.apT() + elapsedMs.Value.ToString());
        }
        return (id, string.Join(' ', tags));
    }

    private static string Sanitize(string value, int maxLength) {
        // Values are dropped, never truncated, so one character over the limit omits the whole
        // tag.
        if (value == null || value.Length <= 0 || value.Length > maxLength || !SafeToken.IsMatch(value)) {
            return null;
        }
        return value;
    }

    private void OnSweepTimer(object state) {
        Sweep();
    }
}
