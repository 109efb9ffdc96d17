/*
 * Turns any exception into a short message for the user and pulls an error code out of it. Each
 * public entry first unwraps single-inner AggregateExceptions through Normalize. GetUserMessage
 * then runs an ordered chain of checks: plate errors, command-failure text, login lockout and
 * refusal, device-error parsing, missing dependencies, timeouts and network exceptions, marker
 * substrings, error codes and the "CODE · text" line form. The first match decides the result, so
 * reordering the checks changes which hint is shown. From the error-line step on, text that looks
 * technical is swapped for a generic message instead of being shown.
 */
using System.Net.Sockets;
using System.Text.RegularExpressions;
using App.Devices;
using Messages = Resources.Messages;

namespace Display;

/// <summary>Chuẩn hoá thông báo lỗi cho người dùng: không lộ exception thô.</summary>
public static partial class ExceptionMessages
{
    /// <summary>Tệp đang được mở trong chương trình khác nên không ghi được.</summary>
    public const string WriteFailedMessage = "Không ghi được tệp (đang mở trong chương trình khác?).";

    /// <summary>Thông báo ngắn gọn cho người dùng từ một exception bất kỳ.</summary>
    public static string GetUserMessage(Exception ex)
    {
        var inner = Normalize(ex);
        // A PlateException carries its own user message, which wins over every text check below.
        if (inner is PlateException plate) return plate.UserMessage;
        var message = inner.Message ?? "";
        if (message.Contains("CommandFailedException", StringComparison.Ordinal) || message.Contains("CommandFailed ", StringComparison.Ordinal))
            return message.IndexOf(" · ", StringComparison.Ordinal) is var cut and >= 0 ? message[(cut + 3)..] : message;
        if (AuthRefusalGuard.IsLockoutError(inner)) return Messages.AccountLockedMessage();
        if (AuthRefusalGuard.IsAuthRefusal(inner)) return Messages.LoginRefusedMessage();
        // DeviceErrors returns null for a message it does not recognise, and the chain then
        // carries on.
        var deviceMessage = DeviceErrors.ParseErrorMessage(message);
        if (deviceMessage != null) return deviceMessage;
        if (IsDependencyError(inner)) return Messages.DependencyMissingMessage();
        if (message.Contains(Messages.ErrorMarker01(), StringComparison.Ordinal)) return Messages.ErrorHint01();
        // OperationCanceledException also covers TaskCanceledException, so cancelled requests show
        // the timeout message.
        if (inner is OperationCanceledException or TimeoutException) return Messages.TimeoutMessage();
        if (inner is HttpRequestException or SocketException) return Messages.NetworkErrorMessage();
        if (ContainsAny(message, Messages.ErrorMarker02A(), Messages.ErrorMarker02B())) return Messages.ErrorHint02();
        if (ContainsAny(message, Messages.ErrorMarker03A(), Messages.ErrorMarker03B())) return Messages.ErrorHint03();
        if (message.Contains(Messages.ErrorMarker04(), StringComparison.Ordinal)) return Messages.ErrorHint04();
        if (message.Contains(Messages.ErrorMarker05(), StringComparison.Ordinal)) return Messages.ErrorHint05();
        if (message.Contains(Messages.ErrorMarker06(), StringComparison.Ordinal)) return Messages.ErrorHint06();
        if (message.Contains(Messages.ErrorMarker07(), StringComparison.Ordinal)) return Messages.ErrorHint07();
        if (message.Contains(Messages.ErrorMarker08(), StringComparison.Ordinal)) return Messages.ErrorHint08();
        if (message.Contains(Messages.ErrorMarker09(), StringComparison.Ordinal)) return Messages.ErrorHint09();
        // GetErrorCode normalizes again and may fall back to the exception type name, so the
        // comparison always has a non-empty value.
        var code = GetErrorCode(inner);
        if (code == Messages.ErrorCode10A() || code == Messages.ErrorCode10B()) return Messages.ErrorHint10();
        if (message.Contains(Messages.ErrorMarker11(), StringComparison.Ordinal)) return Messages.ErrorHint11();
        if (message.Contains(Messages.ErrorMarker12(), StringComparison.Ordinal)) return Messages.ErrorHint12();
        if (message.Contains(Messages.ErrorMarker13(), StringComparison.Ordinal)) return Messages.ErrorHint13();
        if (message.Contains(Messages.ErrorMarker14(), StringComparison.Ordinal)) return Messages.ErrorHint14();
        if (message.Contains(Messages.ErrorMarker15(), StringComparison.Ordinal)) return Messages.ErrorHint15();
        if (message.Contains(Messages.ErrorMarker16(), StringComparison.Ordinal)) return Messages.ErrorHint16();
        // Matches only a whole message shaped as "CODE · text". The text part is shown trimmed
        // unless it looks technical itself.
        var line = ErrorLineRegex().Match(message);
        if (line.Success && !LooksLikeTechnicalText(line.Groups[Messages.TextGroupName()].Value))
            return line.Groups[Messages.TextGroupName()].Value.Trim();
        // Unlike the other markers, this one is compared case-insensitively, and it applies only
        // when the message also looks technical.
        if (message.Contains(Messages.ErrorMarker17(), StringComparison.OrdinalIgnoreCase) && LooksLikeTechnicalText(message)) return Messages.ErrorHint17();
        if (LooksLikeTechnicalText(message)) return Messages.GenericErrorMessage();
        // Last resort: argument and invalid-operation messages containing non-ASCII letters count
        // as already written for users and are shown as they are. Access and IO errors get fixed
        // messages, and anything else gets the generic one.
        return inner switch
        {
            ArgumentException when ContainsNonAsciiLetter(message) => message,
            InvalidOperationException when ContainsNonAsciiLetter(message) => message,
            UnauthorizedAccessException => Messages.AccessDeniedMessage(),
            IOException => Messages.FileIoErrorMessage(),
            _ => Messages.GenericErrorMessage(),
        };
    }

    /// <summary>Lỗi do thiếu thành phần phụ thuộc (nhận theo tiền tố và từ đầu tiên của thông báo).</summary>
    public static bool IsDependencyError(Exception ex)
    {
        var message = Normalize(ex).Message ?? "";
        // Because && binds tighter than ||, each prefix pairs only with its own suffix, checked on
        // the first space-separated word of the message.
        return message.StartsWith(Messages.DependencyPrefix1(), StringComparison.Ordinal) && message.Split(' ')[0].EndsWith(Messages.DependencySuffix1(), StringComparison.Ordinal)
               || message.StartsWith(Messages.DependencyPrefix2(), StringComparison.Ordinal) && message.Split(' ')[0].EndsWith(Messages.DependencySuffix2(), StringComparison.Ordinal);
    }

    /// <summary>Mã lỗi của exception: mã của thiết bị, mã trong thông báo, hoặc tên kiểu exception.</summary>
    public static string GetErrorCode(Exception ex)
    {
        var inner = Normalize(ex);
        // Order of sources: the plate's code, then the code group of a "CODE · text" line, then
        // the first device code anywhere in the message, and finally the type name, for example
        // "TimeoutException".
        if (inner is PlateException plate) return plate.ErrorCode;
        var line = ErrorLineRegex().Match(inner.Message ?? "");
        if (line.Success) return line.Groups[Messages.CodeGroupName()].Value;
        var code = DeviceCodeRegex().Match(inner.Message ?? "");
        return code.Success ? code.Value : inner.GetType().Name;
    }

    private static Exception Normalize(Exception ex)
    {
        // Unwraps only aggregates with exactly one inner exception, repeating through nesting. An
        // aggregate holding two exceptions is kept, and its own message is used.
        while (ex is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
            ex = aggregate.InnerExceptions[0];
        return ex;
    }

    private static bool ContainsAny(string text, params string[] candidates)
        => candidates.Any(candidate => text.Contains(candidate, StringComparison.Ordinal));

    /// <summary>Chuỗi có chữ cái ngoài ASCII (thông báo đã viết cho người dùng).</summary>
    public static bool ContainsNonAsciiLetter(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        // "Lỗi" gives true because ỗ is a letter above 127, while "Error 42" gives false.
        // Non-ASCII symbols that are not letters do not count.
        return value.Any(character => character > 127 && char.IsLetter(character));
    }

    /// <summary>
    /// Text counts as technical if it contains a device-style code such as SDK_TIMEOUT or either of
    /// two marker strings.
    /// </summary>
    private static bool LooksLikeTechnicalText(string message) => DeviceCodeRegex().IsMatch(message) || message.Contains(Messages.TechnicalMarker1(), StringComparison.Ordinal) || message.Contains(Messages.TechnicalMarker2(), StringComparison.Ordinal);

    /// <summary>Mã lỗi kỹ thuật dạng SDK_/DEVICE_/STREAM_/ONVIF_.</summary>
    [GeneratedRegex("\\b(?:SDK|DEVICE|STREAM|ONVIF)_[A-Z0-9_]+", RegexOptions.CultureInvariant)]
    private static partial Regex DeviceCodeRegex();

    /// <summary>Dòng lỗi dạng "MÃ_LỖI · mô tả".</summary>
    [GeneratedRegex("^(?<code>[A-Z][A-Z0-9]*_[A-Z0-9_]+) · (?<text>.+)$", RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex ErrorLineRegex();
}
