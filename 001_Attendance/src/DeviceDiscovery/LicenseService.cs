using BRABENO.Licensing;
using System.Text.Json;
using License = BRABENO.Licensing.License;

namespace DeviceDiscovery;

/// <summary>Wraps the licensing client and turns its results into the app's license standing.
/// The underlying client is disposed when the service is disposed.</summary>
public sealed class LicenseService : IDisposable
{
    /// <summary>
    /// The service owns this client: it is created here from the options and disposed along with
    /// the service.
    /// </summary>
    private readonly LicenseClient _client;
    private readonly LicenseClientOptions _options;

    public LicenseService(LicenseClientOptions options)
    {
        _options = options;
        _client = new LicenseClient(options);
    }

    /// <summary>Folder where the license files and state are stored.</summary>
    public string StoreDir => _client.StoreDir;

    /// <summary>Offline evaluation of the installed license.</summary>
    public LicenseStanding Evaluate()
    {
        // The online hint is discarded here. Callers that need it use EvaluateNeedsOnline.
        return EvaluateNeedsOnline(out _);
    }

    /// <summary>
    /// Variant of Evaluate that also reports whether the local check was inconclusive and the
    /// server should be consulted online.
    /// </summary>
    public LicenseStanding EvaluateNeedsOnline(out bool needsOnline)
    {
        var result = _client.Evaluate();
        needsOnline = result.NeedsOnline;
        return FromClientResult(result);
    }

    /// <summary>Installs a pasted license.</summary>
    public LicenseResult Activate(string input)
    {
        var result = _client.Install(input);
        return ToResult(result);
    }

    /// <summary>Activates a license through the licensing client's activation endpoint.</summary>
    public async Task<LicenseResult> ActivateAsync(string input, CancellationToken cancel = default)
    {
        var result = await _client.ActivateAsync(input, cancel).ConfigureAwait(false);
        return ToResult(result);
    }

    /// <summary>Claims a license for this installation.</summary>
    public async Task<LicenseResult> ClaimAsync(CancellationToken cancel = default)
    {
        var result = await _client.ClaimAsync(cancel).ConfigureAwait(false);
        return ToResult(result);
    }

    /// <summary>Explicit trial request.</summary>
    public async Task<LicenseResult> StartTrialAsync(CancellationToken cancel = default)
    {
        var result = await _client.StartTrialAsync(cancel).ConfigureAwait(false);
        return ToResult(result);
    }

    /// <summary>Online re-check of the installed license.</summary>
    public async Task<LicenseResult> CheckOnlineAsync(bool adminCommand = false, CancellationToken cancel = default)
    {
        var result = await _client.CheckOnlineAsync(adminCommand, cancel).ConfigureAwait(false);
        return ToResult(result);
    }

    /// <summary>Checks whether the license server is reachable.</summary>
    public Task<ApiResult> PingAsync(bool adminCommand = false, CancellationToken cancel = default)
    {
        return _client.PingAsync(adminCommand, cancel);
    }

    /// <summary>Builds the client request code.</summary>
    public string RequestCode()
    {
        return _client.RequestCode(null, null);
    }

    public void Dispose()
    {
        _client.Dispose();
    }

    /// <summary>
    /// Every operation is followed by a fresh offline evaluation, so the standing shows what is
    /// installed afterwards, while the code is the operation's own.
    /// </summary>
    private LicenseResult ToResult(ClientResult r)
    {
        return new LicenseResult(r.Code, Evaluate());
    }

    private LicenseStanding FromClientResult(ClientResult r)
    {
        // Read up front so that every branch, including the failing ones, reports the last check.
        var lastCheck = ReadLastCheck();
        if (r.Ok)
        {
            return LicenseStanding.FromLicense(r.Code, r.License, null, lastCheck) with
            {
                RevokedPlan = ReadRevokedPlan(r.License.Lid),
            };
        }

        var revokedReason = r.RevokedReason?.Trim() ?? "";
        // On failure the active license file is preferred, then the revoked one, so the license
        // details can still be shown.
        var path = File.Exists(_client.LicensePath)
            ? _client.LicensePath
            : File.Exists(_client.RevokedLicensePath) ? _client.RevokedLicensePath : null;
        // With neither file present, only the code, the last check and the reason are reported.
        if (path == null)
            return new LicenseStanding { Code = r.Code, LastCheck = lastCheck, RevokedReason = revokedReason };

        string armored;
        try
        {
            // Read or format errors fall back to the same bare standing. Other exceptions
            // propagate.
            armored = Armor.Normalize(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            return new LicenseStanding { Code = r.Code, LastCheck = lastCheck, RevokedReason = revokedReason };
        }

        // A Clock in the options replaces the current time, in Unix seconds, for verification.
        var now = (_options.Clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds()))();
        // Verification is repeated only to fill the out license. Its return value is ignored, so a
        // failing license still yields its details.
        LicenseVerifier.VerifyLicenseDetailed(armored, _client.Product, _options.Roots, now, _options.RevokedKids,
            null, _options.BuildTime, _client.Fingerprint, _options.InstallId, out License license);
        // When the license came from the revoked path, code aEH becomes aEI. Any other code passes
        // through unchanged.
        var code = path == _client.RevokedLicensePath && r.Code == Resources.Messages.aEH()
            ? Resources.Messages.aEI()
            : r.Code;
        // The revoked reason is kept only when the final code is aEI.
        return LicenseStanding.FromLicense(code, license, _client.Fingerprint, lastCheck) with
        {
            RevokedReason = code == Resources.Messages.aEI() ? revokedReason : "",
        };
    }

    /// <summary>Plan of a recently revoked license that differs from the current one, or empty.</summary>
    private string ReadRevokedPlan(string lid)
    {
        try
        {
            // A revoked file last written more than 30 days ago is ignored.
            if (!File.Exists(_client.RevokedLicensePath) ||
                DateTime.UtcNow - File.GetLastWriteTimeUtc(_client.RevokedLicensePath) > TimeSpan.FromDays(30))
                return "";
            var armored = Armor.Normalize(File.ReadAllText(_client.RevokedLicensePath));
            var now = (_options.Clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds()))();
            LicenseVerifier.VerifyLicenseDetailed(armored, _client.Product, _options.Roots, now, _options.RevokedKids,
                null, _options.BuildTime, _client.Fingerprint, _options.InstallId, out License revoked);
            // A revoked license with the same Lid as the current one yields no plan.
            return revoked != null && revoked.Lid != lid ? revoked.Plan : "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            return "";
        }
    }

    /// <summary>Reads the last-check timestamp from the state file.</summary>
    private DateTimeOffset? ReadLastCheck()
    {
        try
        {
            // A missing state file, an unreadable one or invalid JSON all give null.
            if (!File.Exists(_client.StatePath))
                return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(_client.StatePath));
            // Only a positive integer counts. A last_check of zero or below means never checked and
            // gives null.
            return doc.RootElement.TryGetProperty("last_check", out var lcEl) && lcEl.TryGetInt64(out var lc) && lc > 0
                ? DateTimeOffset.FromUnixTimeSeconds(lc)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
