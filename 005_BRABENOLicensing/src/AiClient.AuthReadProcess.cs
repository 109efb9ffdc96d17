using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BRABENO.Licensing;

/// <summary>
/// Lỗi cổng AI đã phân loại. Ứng dụng quyết định theo <see cref="Type"/>.
/// </summary>
public sealed class AiError
{
    /// <summary>
    /// Mã lỗi từ cổng, vd <c>device_unknown</c>, <c>api_error</c>.
    /// </summary>
    public required string Type { get; init; }

    public required string Message { get; init; }
    public int HttpStatus { get; init; }

    /// <summary>Mã HTTP gốc từ upstream (nếu có).</summary>
    public int? UpstreamStatus { get; init; }

    /// <summary>Tên hạn mức (nếu có).</summary>
    public string? Limit { get; init; }

    /// <summary>Header <c>Retry-After</c> theo giây, nếu có.</summary>
    public int? RetryAfter { get; init; }

    /// <summary>Số dư hiện có.</summary>
    public long? Balance { get; init; }

    /// <summary>Giá yêu cầu.</summary>
    public long? Price { get; init; }

    /// <summary>
    /// Đọc response không-2xx thành <see cref="AiError"/>
    /// (envelope JSON <c>{"type":"error","error":{"type":"X","message":"..."}}</c>).
    /// </summary>
    public static async Task<AiError?> ReadAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken = default)
    {
        return await ReadKeepingAsync(response, cancellationToken, false).ConfigureAwait(false);
    }

    /// <summary>
    /// Giống <see cref="ReadAsync"/>; khi <paramref name="keep"/> thì thay <c>response.Content</c>
    /// bằng bản sao để content vẫn đọc lại được sau lời gọi.
    /// </summary>
    internal static async Task<AiError?> ReadKeepingAsync(
        HttpResponseMessage response, CancellationToken ct, bool keep)
    {
        // Success responses and responses without content give null; callers supply their own
        // fallback.
        if (response.IsSuccessStatusCode || response.Content == null)
            return null;

        byte[] raw;
        try
        {
            raw = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }

        // With keep set, the body is swapped for a buffered copy so a caller receiving this
        // response can still read the body after it has been consumed here.
        if (keep)
        {
            var clone = new ByteArrayContent(raw);
            foreach (var h in response.Content.Headers) clone.Headers.TryAddWithoutValidation(h.Key, h.Value);
            response.Content = clone;
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (!root.TryGetProperty("error", out var err) || err.ValueKind != JsonValueKind.Object)
                return null;

            // type phải là string thật, không suy diễn từ lỗi HTTP/message.
            var type = err.TryGetProperty("type", out var terr) && terr.ValueKind == JsonValueKind.String
                ? terr.GetString()!
                : null;
            // When there is no string type the result is null rather than a guessed type, so the
            // retry check never matches by accident.
            if (type == null) return null;

            // Only the delta form of Retry-After is used; a date value leaves this null.
            // Fractional seconds are truncated, so 1.9 s becomes 1.
            var retryAfterHeader = response.Headers.RetryAfter?.Delta;
            var ra = retryAfterHeader == null
                ? (int?)null
                : (int)retryAfterHeader.Value.TotalSeconds;

            return new AiError
            {
                Type = type,
                Message = err.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String
                    ? msg.GetString()!
                    : type,
                HttpStatus = (int)response.StatusCode,
                UpstreamStatus = err.TryGetProperty("upstream_status", out var us) && us.ValueKind == JsonValueKind.Number
                    ? us.GetInt32()
                    : null,
                Limit = err.TryGetProperty("limit", out var lim) && lim.ValueKind == JsonValueKind.String
                    ? lim.GetString()
                    : null,
                RetryAfter = ra,
                Balance = err.TryGetProperty("balance", out var bal) && bal.ValueKind == JsonValueKind.Number
                    ? bal.GetInt64()
                    : null,
                Price = err.TryGetProperty("price", out var p) && p.ValueKind == JsonValueKind.Number
                    ? p.GetInt64()
                    : null,
            };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Dựng <c>HttpResponseMessage</c> lỗi theo envelope chuẩn của cổng AI
    /// (<c>type=error</c> + <c>message</c>).
    /// </summary>
    internal static HttpResponseMessage Synthesize(HttpStatusCode status, string type, string message)
    {
        // Serialize escapes quotes and control characters, so any type or message text yields
        // valid JSON.
        var json = "{\"type\":\"error\",\"error\":{\"type\":" + JsonSerializer.Serialize(type) +
                   ",\"message\":" + JsonSerializer.Serialize(message) + "}}";
        return new HttpResponseMessage(status)
        {
            Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json"),
        };
    }
}
