/*
 * Uploads a local video file to the camera's recording backend in two steps. First it asks the
 * backend at baseUri to create a file object, which returns an upload URI and an optional retry
 * delay. Then it streams the file by HTTP POST through a separate HttpClient that uses the
 * configured credentials. Progress goes to the caller's sink, and 100 is reported only after a
 * successful response.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Xml;
using System.Xml.Linq;
using App.Devices;
using Core;

namespace Onvif;

public sealed partial class MediaClient : ICameraControl, IDisposable
{
    /// <summary>Uploads a video file to the camera storage backend.</summary>
    /// <param name="filePath">The path of the source file.</param>
    /// <param name="progress">The upload progress sink.</param>
    /// <param name="cancellationToken">The cancellation token to observe.</param>
    public async Task UploadVideoFileAsync(string filePath, IProgress<int> progress, CancellationToken cancellationToken = default)
    {
        FileInfo source = new(filePath);
        // 536870912 bytes is 512 MiB. A missing, empty or larger file is rejected with the same
        // message.
        if (!source.Exists || source.Length == 0 || source.Length > 536870912L)
        {
            throw new InvalidOperationException("Uploaded file is empty or too large.");
        }

        XDocument response;
        response = await SendRequestAsync(
            baseUri,
            new XElement(ListNamespace + "CreateFileObject"),
            cancellationToken);
        XElement result = GetFirstDeviceChild(response);
        Uri uploadUri = ResolveUri(FindDescendantValue(result, "UploadUri")) ?? throw new InvalidOperationException("The recording backend did not return an upload URI.");
        string retry = FindDescendantValue(result, "RetryAfter");
        // RetryAfter is parsed as an XML duration, so "PT30S" becomes 30 seconds. A malformed
        // value makes XmlConvert throw.
        TimeSpan delay = retry is { Length: > 0 } ? XmlConvert.ToTimeSpan(retry) : TimeSpan.Zero;
        if (delay > TimeSpan.Zero)
        {
            // The wait is capped at two minutes, so "PT5M" waits only two minutes.
            await Task.Delay(delay < TimeSpan.FromMinutes(2) ? delay : TimeSpan.FromMinutes(2), cancellationToken);
        }

        // Declared before the StreamContent, so it is disposed after it.
        await using FileContent uploadStream = new(source.OpenRead(), source.Length, progress);
        using StreamContent content = new(uploadStream);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using HttpRequestMessage uploadRequest = new(HttpMethod.Post, uploadUri) { Content = content };
        using CancellationTokenSource uploadTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source cancels on either the caller's token or 30 minutes. The client timeout
        // below is infinite, so this is the only time limit on the upload.
        uploadTimeout.CancelAfter(TimeSpan.FromMinutes(30));
        using HttpClient uploadClient = new(new AuthRetryHandler(config, new HttpClientHandler
        {
            Credentials = new NetworkCredential(config.Username, config.Password),
            UseProxy = false,
            AllowAutoRedirect = false,
        })) { Timeout = Timeout.InfiniteTimeSpan };
        using HttpResponseMessage response2 = await uploadClient.SendAsync(uploadRequest, uploadTimeout.Token);
        if (!response2.IsSuccessStatusCode)
        {
            // The numeric status code goes into the message, and the progress sink never receives
            // 100.
            throw new InvalidOperationException("The recording upload failed with HTTP " + (int)response2.StatusCode);
        }

        progress.Report(100);
    }
}
