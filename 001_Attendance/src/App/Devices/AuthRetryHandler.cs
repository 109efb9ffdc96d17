using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CamDiscovery;

namespace App.Devices;

/// <summary>
/// Decorator bao mọi HTTP call ra camera: giữ cổng của camera trong lúc gửi, chặn nếu camera
/// đang bị từ chối đăng nhập, và ghi nhận kết quả khi camera trả 401 hoặc báo sai tài khoản.
/// </summary>
public sealed class AuthRetryHandler : DelegatingHandler
{
    private readonly CaltaRio.Core.CameraConfig _camera;

    public AuthRetryHandler(CaltaRio.Core.CameraConfig camera, HttpMessageHandler inner)
        : base(inner)
    {
        _camera = camera;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // This throws while the camera is refused, so no request is sent. The gate is held until
        // this method returns.
        using var verificationGate = await AuthRefusalGuard.AcquireGateAsync(_camera, cancellationToken);

        var response = await base.SendAsync(request, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // No cause is passed, so a 401 is always recorded as an indefinite refusal and
            // persisted.
            AuthRefusalGuard.RecordFailure(_camera);
            return response;
        }

        // Một số camera trả 2xx kèm body JSON báo sai tài khoản (vd "e_account_invalid"): coi như bị từ chối.
        if (response.Content.Headers.ContentType?.MediaType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // Both checks must pass, and IsAuthRefusal needs one of its own phrases or codes in
            // the body.
            if (body.Contains("e_account_invalid", StringComparison.Ordinal)
                && AuthRefusalGuard.IsAuthRefusal(new InvalidOperationException(body)))
            {
                AuthRefusalGuard.RecordFailure(_camera);
                return response;
            }
        }

        if (response.IsSuccessStatusCode)
        {
            // A success lets later calls skip the gate until a refusal is recorded.
            AuthRefusalGuard.MarkVerified(_camera);
        }

        return response;
    }
}
