/*
 * Sends the license key and this machine's fingerprint as JSON POST requests to three endpoints
 * under BaseUrl and turns each reply into a result object. Each public method builds an anonymous
 * payload and hands the URL and a parser to PostActivationAsync. That method sends the request,
 * reads the body as JSON (an empty or malformed body is treated as an empty object) and calls the
 * parser. Both parsers read the same ok/code/message fields and pass them, with the HTTP status,
 * to MapCode. Any exception on the way, including a timeout or cancellation, becomes a
 * NetworkError result instead of propagating to the caller.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuadeNo.License;

/// <summary>
/// ライセンスサーバ API クライアント (activate / deactivate / heartbeat)。
/// </summary>
public class ActivationApiClient
{
    /// <summary>
    /// One client is shared by every instance. A request that runs past 15 seconds throws, and
    /// PostActivationAsync turns that into NetworkError.
    /// </summary>
    private static readonly HttpClient s_http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>
    /// Web defaults give camelCase property names, so the anonymous payload members go out as
    /// licenseKey, deviceId and so on. Null members are left out of the body.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string BaseUrl { get; }

    public ActivationApiClient(string baseUrl = "https://license.vendor.example")
    {
        // Trailing slashes are trimmed because each endpoint path is appended with its own leading
        // slash. A base ending in '/' would otherwise produce '//api'.
        BaseUrl = baseUrl.TrimEnd('/');
    }

    public async Task<ActivationResult> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        // The device id comes from DeviceFingerprint, which caches it in a static field. Activate,
        // heartbeat and deactivate therefore all send the same id.
        var deviceId = await DeviceFingerprint.GetAsync(ct).ConfigureAwait(false);
        var payload = new
        {
            licenseKey,
            deviceId,
            deviceName = DeviceFingerprint.GetDeviceName(),
            osInfo     = DeviceFingerprint.GetOsInfo(),
        };
        return await PostActivationAsync<ActivationResult>(
            BaseUrl + "/api/license/activate",
            payload,
            ParseActivateResponse,
            ct);
    }

    public async Task<ActivationResult> HeartbeatAsync(string licenseKey, CancellationToken ct = default)
    {
        var deviceId = await DeviceFingerprint.GetAsync(ct).ConfigureAwait(false);
        // Heartbeat and deactivate send only the key and device id. The device name and OS are
        // reported only on activation.
        var payload = new { licenseKey, deviceId };
        return await PostActivationAsync<ActivationResult>(
            BaseUrl + "/api/license/heartbeat",
            payload,
            ParseActivateResponse,   // heartbeat も activate と同じレスポンス構造
            ct);
    }

    public async Task<DeactivationResult> DeactivateAsync(string licenseKey, CancellationToken ct = default)
    {
        var deviceId = await DeviceFingerprint.GetAsync(ct).ConfigureAwait(false);
        var payload = new { licenseKey, deviceId };
        return await PostActivationAsync<DeactivationResult>(
            BaseUrl + "/api/license/deactivate",
            payload,
            ParseDeactivateResponse,
            ct);
    }

    // ===== 内部 =====

    private async Task<T?> PostActivationAsync<T>(
        string url,
        object body,
        Func<HttpResponseMessage, JsonElement, T> parse,
        CancellationToken ct) where T : class
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(body, options: s_json),
            };
            using var res = await s_http.SendAsync(req, ct).ConfigureAwait(false);
            var raw = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonElement root;
            // An empty, whitespace-only or non-JSON body falls back to an empty object. The parser
            // then finds no "code" field, and MapCode decides from the HTTP status alone.
            try { root = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw).RootElement; }
            catch { root = JsonDocument.Parse("{}").RootElement; }
            return parse(res, root);
        }
        catch (Exception)
        {
            // Any exception lands here, including HTTP timeouts, cancellation via ct, and
            // exceptions thrown inside the parser. Callers see a NetworkError result rather than
            // an exception.
            return MakeNetworkError<T>();
        }
    }

    private static T MakeNetworkError<T>() where T : class
    {
        // The result type is chosen at run time because the generic method cannot construct T
        // directly.
        if (typeof(T) == typeof(ActivationResult))
            return new ActivationResult { Code = ActivationResultCode.NetworkError, Message = "サーバーに接続できませんでした" } as T;
        return new DeactivationResult { Code = ActivationResultCode.NetworkError, Message = "サーバーに接続できませんでした" } as T;
    }

    private static ActivationResult ParseActivateResponse(HttpResponseMessage res, JsonElement root)
    {
        // The "ok" flag counts only when it is a JSON true. A missing flag, a string or a 1 all
        // read as false.
        var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
        var code = root.TryGetProperty("code", out var codeEl) ? codeEl.GetString() : null;
        var msg  = root.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : null;
        var mapped = MapCode(ok, code, (int)res.StatusCode);

        DeviceInfo? device = null;
        // The device block is read only when currentDevice is a JSON object. Its two timestamps
        // become null when absent or unparsable.
        if (root.TryGetProperty("currentDevice", out var dev) && dev.ValueKind == JsonValueKind.Object)
        {
            device = new DeviceInfo
            {
                DeviceName  = dev.TryGetProperty("deviceName",  out var dn) ? dn.GetString() : null,
                OsInfo      = dev.TryGetProperty("osInfo",      out var os) ? os.GetString() : null,
                ActivatedAt = dev.TryGetProperty("activatedAt", out var aa)
                    && DateTime.TryParse(aa.GetString(), out var aad) ? aad : null,
                LastSeenAt  = dev.TryGetProperty("lastSeenAt",  out var ls)
                    && DateTime.TryParse(ls.GetString(), out var lsd) ? lsd : null,
            };
        }

        // ExpiresAt is parsed with DateTime.TryParse and kept as parsed, with no conversion to
        // UTC. A non-string or unparsable value leaves it null.
        var result = new ActivationResult
        {
            Code          = mapped,
            Message       = msg,
            ActivationId  = root.TryGetProperty("activationId",  out var aid) ? aid.GetString() : null,
            Plan          = root.TryGetProperty("plan",          out var plan) ? plan.GetString() : null,
            ExpiresAt     = root.TryGetProperty("expiresAt", out var exp) && exp.ValueKind == JsonValueKind.String && DateTime.TryParse(exp.GetString(), out var e) ? e : null,
            OfflineGraceDays = root.TryGetProperty("offlineGraceDays", out var grace) && grace.ValueKind == JsonValueKind.Number ? grace.GetInt32() : null,
            CurrentDevice = device,
        };
        return result;
    }

    private static DeactivationResult ParseDeactivateResponse(HttpResponseMessage res, JsonElement root)
    {
        var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
        var code = root.TryGetProperty("code", out var codeEl) ? codeEl.GetString() : null;
        var msg  = root.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : null;
        var mapped = MapCode(ok, code, (int)res.StatusCode);
        // Unlike ExpiresAt, QuotaResetAt is converted to UTC after parsing. The two numeric quota
        // fields are read only when they are JSON numbers.
        return new DeactivationResult
        {
            Code             = mapped,
            Message          = msg,
            RemainingThisMonth = root.TryGetProperty("remainingThisMonth", out var rm) && rm.ValueKind == JsonValueKind.Number ? rm.GetInt32() : null,
            Quota            = root.TryGetProperty("quota",         out var q)  && q.ValueKind  == JsonValueKind.Number ? q.GetInt32()  : null,
            QuotaResetAt     = root.TryGetProperty("quotaResetAt",  out var qr) && qr.ValueKind == JsonValueKind.String && DateTime.TryParse(qr.GetString(), out var qrd) ? qrd.ToUniversalTime() : null,
        };
    }

    /// <summary>
    /// A recognised "code" string always wins over the HTTP status. "deactivated" and "not_active"
    /// map to Activated, which is the single code DeactivationResult.IsSuccess accepts. Without a
    /// known code, the status decides: 404 gives LicenseNotFound; 200 with ok true gives Activated;
    /// 200 with ok false, or 500, gives Unknown.
    /// </summary>
    private static ActivationResultCode MapCode(bool ok, string? code, int httpStatus) => code switch
    {
        "activated"          => ActivationResultCode.Activated,
        "already_active"     => ActivationResultCode.AlreadyActive,
        "deactivated"        => ActivationResultCode.Activated,   // deactivate 結果は別型だが念のため
        "not_active"         => ActivationResultCode.Activated,
        "other_device"       => ActivationResultCode.OtherDevice,
        "license_not_found"  => ActivationResultCode.LicenseNotFound,
        "revoked"            => ActivationResultCode.Revoked,
        "expired"            => ActivationResultCode.Expired,
        "quota_exceeded"     => ActivationResultCode.QuotaExceeded,
        "activation_missing" => ActivationResultCode.ActivationMissing,
        _ => httpStatus switch
        {
            404 => ActivationResultCode.LicenseNotFound,
            403 => ActivationResultCode.Revoked,
            409 => ActivationResultCode.OtherDevice,
            410 => ActivationResultCode.ActivationMissing,
            429 => ActivationResultCode.QuotaExceeded,
            >= 200 and < 300 when ok => ActivationResultCode.Activated,
            _ => ActivationResultCode.Unknown,
        },
    };
}
