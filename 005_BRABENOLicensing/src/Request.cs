using System.Text;
using System.Text.Json;
using BRABENO.Licensing.Internal;

namespace BRABENO.Licensing;

/// <summary>Yêu cầu cấp phép đã mở</summary>
public sealed class LicenseRequest
{
    internal LicenseRequest(
        JsonElement raw,
        string product,
        IReadOnlyDictionary<string, string> fingerprint,
        string? inst,
        string? host,
        string? app,
        long? ts)
    {
        Raw = raw;
        Product = product;
        Fingerprint = fingerprint;
        Inst = inst;
        Host = host;
        App = app;
        Ts = ts;
    }

    /// <summary>message gốc đã qua kiểm tra</summary>
    public JsonElement Raw { get; }

    /// <summary>Loại sản phẩm định danh chính</summary>
    public string Product { get; }

    /// <summary>Vân tay xác định máy</summary>
    public IReadOnlyDictionary<string, string> Fingerprint { get; }

    /// <summary>Instance ID do gốc đề nghị</summary>
    public string? Inst { get; }

    /// <summary>Tên máy/VPS để người cấp nhận ra yêu cầu</summary>
    public string? Host { get; }

    /// <summary>Phiên bản ứng dụng gửi yêu cầu</summary>
    public string? App { get; }

    /// <summary>Thời điểm biên tập yêu cầu, Unix giây</summary>
    public long? Ts { get; }
}

/// <summary>Mã yêu cầu cấp phép tạo bên máy con và mở bên cấp phép</summary>
public static class Request
{
    /// <summary>Đóng gói message gốc thành chuỗi an toàn qua email hoặc ticket</summary>
    public static string Encode(
        string product,
        IEnumerable<KeyValuePair<string, string>> fingerprint,
        string? inst = null,
        string? host = null,
        string? app = null,
        long? ts = null)
    {
        // Null product or fingerprint throws here rather than writing a broken payload.
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(fingerprint);

        var sb = new StringBuilder(256);
        // Fields are written in a fixed order by hand; Decode accepts any order, so only the field
        // values matter to readers.
        sb.Append("{\"typ\":\"req\",\"v\":1,\"prod\":")
          .Append(PyJson.Quote(product, false))
          .Append(",\"fp\":{");
        var first = true;
        // Fingerprint pairs keep the caller's enumeration order, and duplicate keys are written as
        // they are; on decode the last one wins.
        foreach (var (key, value) in fingerprint)
        {
            if (!first)
            {
                sb.Append(',');
            }

            first = false;
            PyJson.WriteString(sb, key, false);
            sb.Append(':');
            PyJson.WriteString(sb, value, false);
        }

        sb.Append('}');
        if (inst != null)
        {
            sb.Append(",\"inst\":").Append(PyJson.Quote(inst, false));
        }

        if (host != null)
        {
            // Host is cut to 100 code points and app to 32, the same limits TryDecode enforces, so
            // Encode never builds a request its own decoder rejects for length.
            sb.Append(",\"host\":").Append(PyJson.Quote(Syntax.TruncateCodePoints(host, 100), false));
        }

        if (app != null)
        {
            sb.Append(",\"app\":").Append(PyJson.Quote(Syntax.TruncateCodePoints(app, 32), false));
        }

        if (ts is { } t)
        {
            sb.Append(",\"ts\":").Append(t.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        sb.Append('}');
        // Strict UTF-8 makes a lone surrogate in any input throw here instead of being replaced
        // silently.
        return "BRABENO1Q." + Base64Url.Encode(Syntax.StrictUtf8.GetBytes(sb.ToString()));
    }

    /// <summary>Mở chuỗi Mã yêu cầu hoặc báo lỗi nếu không hợp lệ</summary>
    public static LicenseRequest Decode(string text)
    {
        if (!TryDecode(text, out var result))
        {
            throw new FormatException("mã yêu cầu không hợp lệ");
        }

        return result;
    }

    /// <summary>Mở Mã yêu cầu, trả về false nếu định dạng, kích thước hoặc trường bắt buộc không hợp lệ</summary>
    public static bool TryDecode(string? text, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out LicenseRequest? request)
    {
        request = null;
        // Every failure, including exceptions from parsing, becomes false, so callers can hand in
        // untrusted text.
        try
        {
            request = DecodeCore(text);
            return request is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static LicenseRequest? DecodeCore(string? text)
    {
        if (text is null)
        {
            return null;
        }

        // Whitespace is removed before the prefix and length checks, so a code wrapped across
        // lines in an email still decodes.
        text = Syntax.StripWhitespace(text);
        var parts = text.Split('.');
        // Exactly one dot is allowed, and the length cap counts code points of the stripped text,
        // not bytes.
        if (parts.Length != 2 || parts[0] != "BRABENO1Q" || Syntax.CodePoints(text) > Syntax.MaxToken)
        {
            return null;
        }

        if (!Base64Url.TryDecode(parts[1], out var payload))
        {
            return null;
        }

        JsonElement obj;
        try
        {
            obj = PyJson.ParseObject(payload);
        }
        catch (FormatException)
        {
            return null;
        }

        var product = PyJson.GetStr(obj, "prod");
        // An empty fp object is only accepted when an inst field exists; any other fp must pass
        // CheckFp.
        if (PyJson.GetStr(obj, "typ") != "req"
            || !PyJson.IsVersionOne(obj)
            || !Syntax.IsProd(product)
            || !PyJson.TryGet(obj, "fp", out var fpElement)
            || !(
                LicenseVerifier.CheckFp(fpElement, out _)
                || (
                    fpElement.ValueKind == JsonValueKind.Object
                    && PyJson.Props(fpElement).Count == 0
                    && PyJson.TryGet(obj, "inst", out _))
            )
            || !Optional(obj, "inst", e => Syntax.IsInst(PyJson.Str(e)))
            || !Optional(obj, "host", e => Syntax.StrLenOk(PyJson.Str(e), 0, 100))
            || !Optional(obj, "app", e => Syntax.StrLenOk(PyJson.Str(e), 0, 32))
            || !Optional(obj, "ts", PyJson.IsInt))
        {
            return null;
        }

        // fp is looked up again because the out value from inside the condition is not definitely
        // assigned after the || chain.
        PyJson.TryGet(obj, "fp", out fpElement);
        var fp = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in PyJson.Props(fpElement))
        {
            // The null-forgiving operator rests on the checks above: CheckFp or the empty-object
            // case leaves no non-string values.
            fp[kv.Key] = PyJson.Str(kv.Value)!;
        }

        // ts was already checked by Optional, so a present ts always parses here; a missing ts
        // gives null.
        long? ts = PyJson.TryGet(obj, "ts", out var tsElement) && PyJson.IsInt(tsElement, out var t)
            ? t
            : null;
        return new LicenseRequest(
            obj,
            product!,
            fp,
            PyJson.GetStr(obj, "inst"),
            PyJson.GetStr(obj, "host"),
            PyJson.GetStr(obj, "app"),
            ts);
    }

    private static bool Optional(JsonElement obj, string name, Func<JsonElement, bool> ok)
    {
        // A missing field passes; a field that is present must satisfy the check, so an explicit
        // null is rejected.
        return !PyJson.TryGet(obj, name, out var value) || ok(value);
    }
}
