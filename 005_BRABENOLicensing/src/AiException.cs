using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BRABENO.Licensing;

/// <summary>
/// Lỗi cổng AI đã phân loại (HTTP ≥ 400). Ứng dụng <c>switch</c> trên
/// <see cref="Error.Type"/>.
/// </summary>
public sealed class AiException(AiError error) : Exception(error.Message)
{
    public AiError Error { get; } = error;


    /// <summary>
    /// Dựng <see cref="AiException"/> từ <c>HttpResponseMessage</c> body JSON envelope
    /// <c>{"type":"error","error":{"type":"X","message":"..."}}</c>.
    /// </summary>
    internal static async Task<AiException> FromAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            // The response body is read once here, and a fallback of type api_error with the HTTP
            // code is used whenever the body is not a usable envelope, so the result is never
            // null.
            var err = await AiError.ReadAsync(resp, ct).ConfigureAwait(false)
                      ?? new AiError
                      {
                          Type = "api_error",
                          Message = $"Cổng AI trả về lỗi HTTP {(int)resp.StatusCode}.",
                          HttpStatus = (int)resp.StatusCode,
                      };
            // The finally block disposes the response in every case, so callers must not touch it
            // after this call.
            return new AiException(err);
        }
        finally { resp.Dispose(); }
    }
}
