using System.Net;
using System.Text;

namespace CaltaRio.Sdk;

/// <summary>
/// The device's XML web pages over HTTP (CameraSession2): GET a page, PUT it back; the device's
/// sign-in (Basic or Digest) with the logon's user and password.
/// </summary>
internal sealed class XmlApiClient : IDisposable
{
    private readonly HttpClient client;

    public XmlApiClient(string host, int port, string user, string password)
    {
        var handler = new HttpClientHandler { Credentials = new NetworkCredential(user, password), PreAuthenticate = false };
        client = new HttpClient(handler) { BaseAddress = new UriBuilder(Uri.UriSchemeHttp, host, port, "/").Uri, Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>The page text, or null when the device refused it or did not answer.</summary>
    public string? Get(string path)
    {
        try
        {
            using HttpResponseMessage response = client.Send(new HttpRequestMessage(HttpMethod.Get, path));
            return response.IsSuccessStatusCode ? response.Content.ReadAsStringAsync().GetAwaiter().GetResult() : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    public bool Put(string path, string xml)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Put, path) { Content = new StringContent(xml, Encoding.UTF8, "application/xml") };
            using HttpResponseMessage response = client.Send(request);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    public void Dispose() => client.Dispose();
}
