using System.Net.Http.Headers;
using System.Text;

namespace BRABENO.Licensing;

/// <summary>HTTP to the licence server: one request, a reply as status and body, or null when the
/// server can't be reached in time.</summary>
internal static class Transport
{
    /// <summary>Cap on one request, whatever the caller's token.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    public static HttpClient NewClient(HttpMessageHandler? handler) =>
        handler == null ? new HttpClient { Timeout = Timeout } : new HttpClient(handler, disposeHandler: false) { Timeout = Timeout };

    public static async Task<(int Status, byte[] Body)?> SendAsync(HttpClient http, HttpMethod method, string url,
        string? jsonBody, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeout);
        using var req = new HttpRequestMessage(method, url);
        if (jsonBody != null)
        {
            req.Content = new StringContent(jsonBody, Encoding.UTF8);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        req.Headers.UserAgent.ParseAdd("brabeno-licensing-dotnet/1");
        try
        {
            using var resp = await http.SendAsync(req, cts.Token).ConfigureAwait(false);
            return ((int)resp.StatusCode, await resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false));
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }
}
