using System.Collections.Concurrent;
using CamDiscovery;
using Devices;

namespace App.Devices;

/// <summary>
/// Ghi nhận camera từ chối đăng nhập để không tự thử lại bằng thông tin sai. Sai tài khoản
/// chặn camera đến khi đăng nhập thành công (trạng thái này được lưu qua khởi động lại);
/// tài khoản bị thiết bị khóa tạm thì chặn trong <see cref="LockoutDuration"/>.
/// Danh tính camera là HMAC của host, tài khoản và mật khẩu.
/// </summary>
public static class AuthRefusalGuard
{
    /// <summary>Thời gian chặn sau khi thiết bị báo tài khoản bị khóa tạm.</summary>
    public static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(30);

    public const string AuthRefusedFileName = "auth-refused.dat";
    public const string WrongCredentialsMessage = "Sai tài khoản hoặc mật khẩu. Sửa trong “Sửa kết nối”; CamMesh không tự thử lại.";
    public const string AccountLockedMessage = "Tài khoản trên thiết bị đang bị khóa tạm vì đăng nhập sai nhiều lần (mật khẩu đúng cũng bị từ chối trong lúc khóa).";

    /// <summary>
    /// State is keyed by StateKey (host plus credentials) and gates by GateKey (host and port plus
    /// credentials). Entries here are only ever added, never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, RefusalState> StateByKey = new();
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> GateByKey = new();

    /// <summary>
    /// Load replaces this with the persisted key or a fresh random one. Keys computed under an
    /// earlier key no longer match.
    /// </summary>
    private static byte[] protectionKey = System.Security.Cryptography.RandomNumberGenerator.GetBytes(KeyBytes);
    private static readonly byte[] DpapiEntropy = System.Text.Encoding.UTF8.GetBytes("BRABENO.CameraAuthLockout.v1");
    private static readonly object PersistenceLock = new();
    private static string? persistencePath;

    /// <summary>
    /// Đặt thư mục lưu trạng thái và nạp danh sách camera đã bị từ chối đăng nhập.
    /// File hỏng/không giải mã được xử lý như trạng thái trống.
    /// </summary>
    public static void Load(string logDirectory)
    {
        lock (PersistenceLock)
        {
            persistencePath = Path.Combine(logDirectory, AuthRefusedFileName);
            // Clearing first means a failed read leaves no state from an earlier Load.
            StateByKey.Clear();

            try
            {
                if (File.Exists(persistencePath))
                {
                    var protectedData = File.ReadAllBytes(persistencePath);
                    var plain = System.Security.Cryptography.ProtectedData.Unprotect(
                        protectedData, DpapiEntropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    var payload = System.Text.Json.JsonSerializer.Deserialize<PersistedRefusals>(plain);
                    if (payload is not null)
                    {
                        var restoredKey = Convert.FromBase64String(payload.Key);
                        if (restoredKey is { Length: KeyBytes })
                        {
                            // The persisted digests were made with this key, so it must be
                            // restored before any StateKey is computed, or they never match again.
                            protectionKey = restoredKey;
                            foreach (var key in payload.Rejected)
                                StateByKey[key] = new RefusalState { Refused = true };
                            return;
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or FormatException)
            {
                // Không đọc được/không giải mã được (khác người dùng, file hỏng): coi như trống.
            }

            // Reached on a missing, unreadable or malformed file, or on a key of the wrong length.
            // The next Persist writes this new key.
            protectionKey = System.Security.Cryptography.RandomNumberGenerator.GetBytes(KeyBytes);
        }
    }

    private const int KeyBytes = 32;

    /// <summary>
    /// Giữ cổng theo từng camera (host và cổng) trong lúc thao tác với thiết bị. Camera đã
    /// xác thực thành công thì không cần cổng. Ném lỗi nếu camera đang bị từ chối đăng nhập
    /// hoặc còn trong thời gian khóa.
    /// </summary>
    public static async Task<IDisposable> AcquireGateAsync(CaltaRio.Core.CameraConfig camera, CancellationToken cancellationToken)
    {
        var state = StateByKey.GetOrAdd(StateKey(camera), static _ => new RefusalState());
        // MarkVerified sets Verified only while the camera is not refused. Such a camera skips the
        // gate entirely.
        if (state.Verified && !state.Refused)
        {
            return EmptyScope.Instance;
        }

        var gate = GateByKey.GetOrAdd(GateKey(camera), static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);

        // Re-checked after waiting, because the request that held the gate may have called
        // MarkVerified meanwhile.
        if (state.Verified && !state.Refused)
        {
            gate.Release();
            return EmptyScope.Instance;
        }

        // LockedUntilTicks above zero marks a timed lockout. Zero with Refused marks an indefinite
        // refusal that only RecordSuccess lifts. For example, a lockout recorded at 10:00 UTC lets
        // calls through again from 10:30.
        var until = Interlocked.Read(ref state.LockedUntilTicks);
        if (state.Refused && until > 0 && DateTime.UtcNow.Ticks >= until)
        {
            state.Refused = false;
            Interlocked.Exchange(ref state.LockedUntilTicks, 0L);
        }

        if (state.Refused)
        {
            // No scope is returned, so the gate must be released here, or the camera's next caller
            // waits forever.
            gate.Release();
            throw new InvalidOperationException(until <= 0
                ? WrongCredentialsMessage
                : $"Camera đang bị khóa tạm tới {new DateTime(until, DateTimeKind.Utc).ToLocalTime():HH:mm dd/MM}.");
        }

        return new ReleaseScope(gate);
    }

    /// <summary>
    /// Ghi nhận thiết bị từ chối đăng nhập. Lỗi tài khoản bị khóa tạm chặn camera trong
    /// <see cref="LockoutDuration"/> (không đổi nếu camera đã bị từ chối vô thời hạn);
    /// mọi trường hợp khác chặn camera đến khi đăng nhập thành công và lưu lại trạng thái.
    /// </summary>
    public static void RecordFailure(CaltaRio.Core.CameraConfig camera, Exception? cause = null)
    {
        var state = StateByKey.GetOrAdd(StateKey(camera), static _ => new RefusalState());
        // Any refusal drops the MarkVerified shortcut, so later calls go through the gate again.
        state.Verified = false;

        if (cause is not null && IsLockoutError(cause))
        {
            // A timed lockout never shortens an indefinite refusal.
            if (state.Refused && Interlocked.Read(ref state.LockedUntilTicks) == 0)
                return;

            // Timed lockouts are not persisted, so they end on restart.
            Interlocked.Exchange(ref state.LockedUntilTicks, DateTime.UtcNow.Add(LockoutDuration).Ticks);
            state.Refused = true;
            return;
        }

        // The file is rewritten only when the set of indefinite refusals changes. A refusal
        // replacing a timed lockout counts as a change.
        var alreadyRefused = state.Refused && Interlocked.Read(ref state.LockedUntilTicks) == 0;
        Interlocked.Exchange(ref state.LockedUntilTicks, 0L);
        state.Refused = true;

        if (!alreadyRefused)
        {
            Persist();
        }
    }

    /// <summary>Xóa trạng thái từ chối của một camera (vd sau khi người dùng nhập lại mật khẩu đúng).</summary>
    public static void RecordSuccess(CaltaRio.Core.CameraConfig camera)
    {
        if (!StateByKey.TryGetValue(StateKey(camera), out var state) || !state.Refused)
        {
            return;
        }

        // A zero value before clearing means the entry was an indefinite refusal and is in the
        // file. A timed lockout was never written.
        var wasPersisted = Interlocked.Exchange(ref state.LockedUntilTicks, 0L) == 0;
        state.Refused = false;

        if (wasPersisted)
        {
            Persist();
        }
    }

    /// <summary>Camera đang bị từ chối đăng nhập hoặc còn trong thời gian khóa.</summary>
    public static bool IsBlocked(CaltaRio.Core.CameraConfig camera)
    {
        // Also true for an expired timed lockout, until AcquireGateAsync next clears it.
        return StateByKey.TryGetValue(StateKey(camera), out var state) && state.Refused;
    }

    /// <summary>Đánh dấu camera đã được thiết bị chấp nhận, nếu nó không bị từ chối.</summary>
    public static void MarkVerified(CaltaRio.Core.CameraConfig camera)
    {
        var state = StateByKey.GetOrAdd(StateKey(camera), static _ => new RefusalState());
        if (!state.Refused)
        {
            state.Verified = true;
        }
    }

    /// <summary>
    /// Nhận diện lỗi thiết bị từ chối thông tin đăng nhập (thông điệp SDK hoặc mã lỗi).
    /// </summary>
    public static bool IsAuthRefusal(Exception exception)
    {
        var text = exception.Message;

        if (text.Contains("sai tài khoản", StringComparison.Ordinal) ||
            text.Contains("tài khoản tạm khóa", StringComparison.Ordinal) ||
            text.Contains("mở khóa", StringComparison.Ordinal) ||
            text.Contains("Invalid account", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Account locked", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("device_unlock", StringComparison.Ordinal))
        {
            return true;
        }

        // Checks run in a fixed order, and the first pattern found decides even if a later one
        // would match.
        var devFrameworkMatch = System.Text.RegularExpressions.Regex.Match(text, @"Xxx\.Framework=(\d+)");
        if (devFrameworkMatch.Success)
            return devFrameworkMatch.Groups[1].Value is "102" or "105";

        var devStackMatch = System.Text.RegularExpressions.Regex.Match(text, @"Xxx\.StackCode=(\d{2,5})");
        if (devStackMatch.Success)
            return devStackMatch.Groups[1].Value is "102" or "202" or "120" or "210" or "907";

        var devModuleMatch = System.Text.RegularExpressions.Regex.Match(text, @"Xxx\.ModuleCode=(\d{5})");
        if (devModuleMatch.Success)
            return devModuleMatch.Groups[1].Value is "10201" or "10202" or "10203" or "10204" or "10205" or "10101" or "10901";

        var devMessageMatch = System.Text.RegularExpressions.Regex.Match(text, @"Xxx\.StackMessage=(\d+)");
        if (devMessageMatch.Success)
            return devMessageMatch.Groups[1].Value == "22";

        // Mã lỗi thập phân, bỏ bit cao nhất.
        var stackMatch = System.Text.RegularExpressions.Regex.Match(text, @"Stack=(?:0x)?([0-9A-Fa-f]+)");
        // The top bit is cleared before comparing, so 2147483752 becomes 104.
        return stackMatch.Success &&
            uint.TryParse(stackMatch.Groups[1].Value, out var bits) &&
            (bits & 0x7FFFFFFFu) is 100u or 101u or 104u or 117u;
    }

    /// <summary>
    /// Bộ nhận diện rộng hơn: gồm cả các mã lỗi phiên/đăng nhập mà SDK trả khi từ chối đăng nhập.
    /// </summary>
    public static bool IsRefusalOrLockout(Exception exception)
    {
        if (IsAuthRefusal(exception)) return true;

        var text = exception.Message;

        if (text.Contains("sai tài khoản", StringComparison.Ordinal))
        {
            return true;
        }

        // Reached only when IsAuthRefusal returned false, so a Framework code here is neither 102
        // nor 105.
        var devFrameworkMatch = System.Text.RegularExpressions.Regex.Match(text, @"Xxx\.Framework=(\d+)");
        if (devFrameworkMatch.Success)
        {
            return devFrameworkMatch.Groups[1].Value is "13" or "15";
        }

        var devStackMatch = System.Text.RegularExpressions.Regex.Match(text, @"Xxx\.StackCode=(\d{2,5})");
        return devStackMatch.Success &&
            uint.TryParse(devStackMatch.Groups[1].Value, out var code) &&
            (code & 0x7FFFFFFFu) is 100u or 101u or 104u or 117u;
    }

    /// <summary>Nhận diện lỗi tài khoản bị thiết bị khóa tạm.</summary>
    public static bool IsLockoutError(Exception exception)
    {
        var text = exception.Message;

        if (text.Contains("tài khoản tạm khóa", StringComparison.Ordinal))
        {
            return true;
        }

        var devFrameworkMatch = System.Text.RegularExpressions.Regex.Match(text, @"Xxx\.Framework=(\d+)");
        if (devFrameworkMatch.Success)
        {
            return devFrameworkMatch.Groups[1].Value == "105";
        }

        var devStackMatch = System.Text.RegularExpressions.Regex.Match(text, @"Xxx\.StackCode=(\d{2,5})");
        if (devStackMatch.Success)
        {
            return devStackMatch.Groups[1].Value == "907";
        }

        var devModuleMatch = System.Text.RegularExpressions.Regex.Match(text, @"Xxx\.ModuleCode=(\d{5})");
        if (devModuleMatch.Success)
        {
            return devModuleMatch.Groups[1].Value is "10204" or "10901";
        }

        var stackMatch = System.Text.RegularExpressions.Regex.Match(text, @"Stack=(?:0x)?([0-9A-Fa-f]+)");
        return stackMatch.Success &&
            uint.TryParse(stackMatch.Groups[1].Value, out var bits) &&
            (bits & 0x7FFFFFFFu) == 104u;
    }

    /// <summary>
    /// Host only, so all ports of one host with the same credentials share refusal state.
    /// </summary>
    private static string StateKey(CaltaRio.Core.CameraConfig camera)
    {
        return MakeKey(camera, ResolveEndpoint(camera).Host);
    }

    /// <summary>
    /// Includes the port, so calls to different ports of one host are not serialized against each
    /// other.
    /// </summary>
    private static string GateKey(CaltaRio.Core.CameraConfig camera)
    {
        var (host, port) = ResolveEndpoint(camera);
        return MakeKey(camera, $"{host}:{port}");
    }

    private static (string Host, int Port) ResolveEndpoint(CaltaRio.Core.CameraConfig camera)
    {
        // Precedence is DeviceUrl when SdkHost is blank, then the RTSP address when both are
        // blank, else SdkHost and SdkPort. Lowercasing makes host case irrelevant to the key.
        if (string.IsNullOrWhiteSpace(camera.SdkHost) && Uri.TryCreate(camera.DeviceUrl, UriKind.Absolute, out var uri))
        {
            return (uri.Host.ToLowerInvariant(), uri.Port);
        }

        if (string.IsNullOrWhiteSpace(camera.SdkHost) && string.IsNullOrWhiteSpace(camera.DeviceUrl))
        {
            var address = StreamCatalog.ParseAddress(camera.RtspUrl);
            if (address.HasValue)
            {
                return (address.Value.Item1.ToLowerInvariant(), address.Value.Item2);
            }
        }

        return (camera.SdkHost.ToLowerInvariant(), camera.SdkPort);
    }

    /// <summary>Khóa trạng thái: HMAC của host, tài khoản và mật khẩu.</summary>
    private static string MakeKey(CaltaRio.Core.CameraConfig camera, string host)
    {
        // The password is part of the input, so editing the credentials yields a new key with no
        // refusal recorded.
        var inputText = string.Join(
            "|",
            host,
            camera.Username,
            camera.Password);

        // Only these digests are written to disk, and they match only under the same
        // protectionKey.
        var digest = System.Security.Cryptography.HMACSHA256.HashData(protectionKey, System.Text.Encoding.UTF8.GetBytes(inputText));
        return Convert.ToHexString(digest);
    }

    /// <summary>Danh sách camera bị từ chối, lưu bằng DPAPI (CurrentUser).</summary>
    private sealed record PersistedRefusals(string Key, string[] Rejected);

    private sealed class RefusalState
    {
        public volatile bool Refused;
        public volatile bool Verified;
        public long LockedUntilTicks;
    }

    /// <summary>Ghi lại các camera bị từ chối vô thời hạn.</summary>
    private static void Persist()
    {
        lock (PersistenceLock)
        {
            // Before Load no path is set and nothing is written, though refusals are still kept in
            // memory.
            if (persistencePath is null)
            {
                return;
            }

            try
            {
                var rejected = StateByKey
                    .Where(pair => pair.Value.Refused && Interlocked.Read(ref pair.Value.LockedUntilTicks) == 0)
                    .Select(pair => pair.Key)
                    .ToArray();

                var protectedData = System.Security.Cryptography.ProtectedData.Protect(
                    System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                        new PersistedRefusals(Convert.ToBase64String(protectionKey), rejected)),
                    DpapiEntropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);

                // Writing a temp file and moving it over means an interrupted write leaves the old
                // file, not a partial one that Load would discard.
                var temp = persistencePath + ".tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(persistencePath)!);
                File.WriteAllBytes(temp, protectedData);
                File.Move(temp, persistencePath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                // Lỗi ghi file không được làm hỏng thao tác đăng nhập.
            }
        }
    }

    private sealed class ReleaseScope : IDisposable
    {
        private SemaphoreSlim? gate;

        public ReleaseScope(SemaphoreSlim gate)
        {
            this.gate = gate;
        }

        public void Dispose()
        {
            // Exchange makes a repeated Dispose release only once. A second Release on a semaphore
            // with a maximum count of one would throw.
            Interlocked.Exchange(ref gate, null)?.Release();
        }
    }

    private sealed class EmptyScope : IDisposable
    {
        /// <summary>
        /// Returned when no gate is held, so Dispose has nothing to release.
        /// </summary>
        public static readonly EmptyScope Instance = new();

        public void Dispose()
        {
        }
    }
}
