using System.Net;
using System.Security.Cryptography;
using System.Text;
using App.Patterns;
using CaltaRio.Core;
using Onvif;
using Xunit;

namespace Program.Tests;

/// <summary>001's ONVIF client: the WS-Security digest, the prefix/mask helpers and the rules checked before a request goes out.</summary>
public class OnvifTests
{
    /// <summary>Counts what would reach the camera.</summary>
    private sealed class CountingHandler : HttpMessageHandler
    {
        /// <summary>
        /// This is a field so that Interlocked can take it by ref.
        /// </summary>
        public int Sent;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Sent);
            // Any request that got through would fail, but the test relies on the counter, not on
            // the status.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.InternalServerError));
        }
    }

    private static CameraConfig Camera(CameraTransport transport = CameraTransport.OnvifRtsp, string url = "http://127.0.0.1:8080/onvif/device_service") =>
        new() { DeviceUrl = url, Username = "operator", Password = "pässwörd", Transport = transport };

    [Fact]
    public void ComputeDigest_IsBase64OfSha1OverRawNonceCreatedAndPassword()
    {
        // These bytes above 127 would change if the nonce were treated as text, so they check that
        // the raw bytes are hashed.
        byte[] nonce = { 0, 1, 2, 250, 251, 252, 9, 10 };
        const string created = "2026-01-02T03:04:05Z";
        byte[] expected = SHA1.HashData(nonce.Concat(Encoding.UTF8.GetBytes(created + "pässwörd")).ToArray());

        string digest = MediaClient.ComputeDigest(nonce, created, "pässwörd");

        Assert.Equal(Convert.ToBase64String(expected), digest);
        // ComputeDigest must leave the caller's nonce array unchanged.
        Assert.Equal(new byte[] { 0, 1, 2, 250, 251, 252, 9, 10 }, nonce);
    }

    [Fact]
    public void PrefixAndMask_ConvertBothWays_WithClampsAndFallback()
    {
        Assert.Equal("255.255.255.0", MediaClient.PrefixLengthToMask(24));
        Assert.Equal("255.255.240.0", MediaClient.PrefixLengthToMask(20));
        Assert.Equal("0.0.0.0", MediaClient.PrefixLengthToMask(0));
        // Prefix lengths are clamped: negative values act as 0 and values above 32 act as 32.
        Assert.Equal("0.0.0.0", MediaClient.PrefixLengthToMask(-3));
        Assert.Equal("255.255.255.255", MediaClient.PrefixLengthToMask(40));
        for (int prefix = 0; prefix <= 32; prefix++)
        {
            Assert.Equal(prefix, MediaClient.MaskToPrefixLength(MediaClient.PrefixLengthToMask(prefix)));
        }
        // An unparseable mask yields 24.
        Assert.Equal(24, MediaClient.MaskToPrefixLength("not a mask"));
    }

    [Fact]
    public async Task Requests_AreRefusedBeforeAnythingIsSent_ForBadInputOrNoSession()
    {
        var handler = new CountingHandler();
        using var client = new MediaClient(Camera(), handler);
        var now = DateTimeOffset.Now;
        // GetTempFileName creates an empty file, which must be refused just like a missing one.
        string empty = Path.GetTempFileName();
        try
        {
            await Assert.ThrowsAsync<ArgumentException>(() => client.QueryRangeAsync(now, now.AddHours(-1), Array.Empty<int>(), CancellationToken.None));
            await Assert.ThrowsAsync<ArgumentException>(() => client.QueryPeriodsAsync(now, now, new[] { 1 }, CancellationToken.None));
            // The remaining calls need a session, and none was opened.
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.UploadVideoFileAsync(empty, new Progress<int>()));
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.UploadVideoFileAsync(empty + ".missing", new Progress<int>()));
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.ApplySettingsAsync("<a/>", "any", CancellationToken.None, 1));
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.ListPresetsAsync("p", CancellationToken.None));
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.ContinuousMoveAsync("p", 0.5f, 0f, 0f, CancellationToken.None));
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.RecallPresetAsync("p", "1", CancellationToken.None));
            // An async iterator throws only once it is enumerated, so the loop is needed.
            await Assert.ThrowsAsync<InvalidOperationException>(async () => { await foreach (var _ in client.WatchEventsAsync()) { } });
        }
        finally
        {
            File.Delete(empty);
        }
        Assert.Null(client.Session);
        // Every refusal happens before the handler is reached.
        Assert.Equal(0, handler.Sent);
    }

    [Fact]
    public void ControlClient_BuildsTheOnvifClient_AndRefusesSdkTransportsAndUrlsWithCredentials()
    {
        var factory = new ControlClient(new CountingHandler());

        using (var control = factory.CreateControl(Camera(), null))
        {
            Assert.IsType<MediaClient>(control);
            Assert.Null(control.Session);
        }
        // SDK transports cannot be driven through the ONVIF client.
        Assert.Throws<InvalidOperationException>(() => factory.CreateControl(Camera(CameraTransport.HikvisionSdk), null));
        // Credentials in the URL are refused, and so is a non-HTTP scheme.
        Assert.Throws<ArgumentException>(() => factory.CreateControl(Camera(url: "http://user:pw@127.0.0.1/onvif"), null));
        Assert.Throws<ArgumentException>(() => factory.CreateControl(Camera(url: "rtsp://127.0.0.1/onvif"), null));
    }
}
