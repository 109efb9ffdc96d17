/*
 * Makes sure the device is enrolled through the license client, signs each request, and sends it
 * on. A non-null enrollment result is returned in place of a network response. When the gateway
 * answers 401 with error type device_unknown, the handler drops the enrollment, enrolls again
 * (passing true), and resends a clone once.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace BRABENO.Licensing;

/// <summary>
/// Handler của HttpClient AI: đảm bảo thiết bị đã enroll trước khi gửi và ký mọi yêu cầu
/// (header <c>Authorization</c>). 401 <c>device_unknown</c> → quên enroll → enroll lại
/// một lần → gửi lại.
/// </summary>
internal sealed class AiSigningHandler : DelegatingHandler
{
    private readonly LicenseClient _client;

    internal AiSigningHandler(LicenseClient client)
    {
        _client = client;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read once, before Prepare replaces Content, so both attempts sign and send
        // the same bytes. Null content yields an empty array.
        var body = request.Content == null
            ? []
            : await request.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);

        var enrolled = await _client.EnsureAiEnrolledAsync(false, ct).ConfigureAwait(false);
        if (enrolled != null) return enrolled;

        var resp = await base.SendAsync(Prepare(request, body), ct).ConfigureAwait(false);
        // Chỉ gửi lại khi cổng trả 401 `device_unknown`.
        if (resp.StatusCode != HttpStatusCode.Unauthorized ||
            (await AiError.ReadKeepingAsync(resp, ct, keep: true).ConfigureAwait(false))?.Type
                != "device_unknown")
            return resp;
        // This point is reached only for 401 device_unknown. Other responses were returned above
        // with their body still readable, because keep: true re-buffered it.
        resp.Dispose();
        _client.ForgetAiEnrollment();

        var recovered = await _client.EnsureAiEnrolledAsync(true, ct).ConfigureAwait(false);
        if (recovered != null) return recovered;
        // A message already sent cannot be sent again, so a clone is signed and sent. A second 401
        // is returned unchanged.
        return await base.SendAsync(Prepare(Clone(request), body), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps the bytes in fresh content with the original content headers, defaulting to JSON. It
    /// then replaces any Authorization with SignAi over method, absolute path (no query) and body.
    /// </summary>
    private HttpRequestMessage Prepare(HttpRequestMessage req, byte[] body)
    {
        var content = new ByteArrayContent(body);
        if (req.Content != null)
            foreach (var h in req.Content.Headers)
                content.Headers.TryAddWithoutValidation(h.Key, h.Value);
        if (content.Headers.ContentType == null)
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        req.Content = content;
        if (req.Headers.UserAgent.Count == 0)
            req.Headers.UserAgent.ParseAdd("brabeno-licensing-dotnet/1");

        req.Headers.Remove("Authorization");
        req.Headers.TryAddWithoutValidation(
            "Authorization",
            _client.SignAi(req.Method.Method, req.RequestUri!.AbsolutePath, body));
        return req;
    }

    private static HttpRequestMessage Clone(HttpRequestMessage src)
    {
        // The clone shares Content, which Prepare replaces anyway.
        var c = new HttpRequestMessage(src.Method, src.RequestUri)
        {
            Version = src.Version,
            Content = src.Content,
        };
        foreach (var h in src.Headers)
            c.Headers.TryAddWithoutValidation(h.Key, h.Value);
        return c;
    }
}
