/*
 * Tracks one product's license on this device. The constructor reads the stored key and email from
 * license.json. When a license server URL is given, it also builds a DeviceActivationService whose
 * cached activation can supply plan and expiry; without one, a stored key always stays unverified.
 * VerifyOnStartupAsync checks the key with the server and replaces CurrentLicense, and Deactivate
 * deletes the file and cache and resets to a keyless license. IsValid and Plan are never read from
 * the file.
 */
using System.Text.Json;

namespace QuadeNo.License;

/// <summary>
/// 製品のライセンス状態。登録済みのライセンスキー（データフォルダの license.json）を持ち、
/// プランと期限はライセンスサーバで照合済みの結果（端末認証キャッシュ）から得る。
/// ライセンスサーバの URL を渡したときだけオンライン照合が有効になる。
/// </summary>
public class InsightLicenseManager
{
    private const string LicenseFileName = "license.json";
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching when reading license.json.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new(JsonSerializerDefaults.Web);

    private readonly string _productCode;
    private readonly string _licenseFile;
    private readonly DeviceActivationService? _activation;

    public InsightLicenseManager(string productCode, string dataFolder, string? licenseServerBaseUrl = null)
    {
        _productCode = productCode;
        _licenseFile = Path.Combine(dataFolder, LicenseFileName);
        if (!string.IsNullOrEmpty(licenseServerBaseUrl))
            _activation = new DeviceActivationService(dataFolder, licenseServerBaseUrl);
        // This runs after _activation is set, because LoadLicense reads the activation cache.
        CurrentLicense = LoadLicense();
    }

    /// <summary>現在のライセンス（null にはならない。未登録なら Free・無効）。</summary>
    public LicenseInfo CurrentLicense { get; private set; }

    public bool IsOnlineActivationEnabled => _activation != null;

    /// <summary>
    /// 登録済みキーをライセンスサーバで照合する。成功（オンライン、またはオフライン猶予内のキャッシュ）は OK、
    /// 照合するものがなければ NotConfigured、それ以外（拒否・通信エラー）はサーバの結果をそのまま返し、
    /// 現在のライセンスは登録済みキーの未照合の状態（Free・無効）に戻す。
    /// </summary>
    public async Task<ActivationResult> VerifyOnStartupAsync(CancellationToken ct = default)
    {
        var license = CurrentLicense;
        // With no server or no stored key, CurrentLicense is left unchanged and NotConfigured is
        // returned.
        if (_activation == null || string.IsNullOrEmpty(license.Key))
            return new ActivationResult { Code = ActivationResultCode.NotConfigured };

        // ConfigureAwait(false) means the CurrentLicense assignments below may run on a
        // thread-pool thread.
        var result = await _activation.VerifyOrHeartbeatAsync(license.Key, ct).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            // On failure the key and email are kept, but IsValid becomes false and the plan
            // becomes Free.
            CurrentLicense = Unverified(license.Key, license.Email);
            return result;
        }

        CurrentLicense = Verified(license.Key, license.Email, result.Plan, result.ExpiresAt);
        // A new result is built so that Code is always OK for any successful verification,
        // whatever code the server result carried.
        return new ActivationResult
        {
            Code = ActivationResultCode.OK,
            Message = result.Message,
            ActivationId = result.ActivationId,
            ExpiresAt = result.ExpiresAt,
            Plan = result.Plan,
            CurrentDevice = result.CurrentDevice,
            OfflineGraceDays = result.OfflineGraceDays,
        };
    }

    /// <summary>この端末のライセンスを破棄する（ローカルのみ。UI には触れない）。</summary>
    public void Deactivate()
    {
        // Errors deleting the file are ignored; the cache is still cleared and the license reset.
        try { File.Delete(_licenseFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        _activation?.ClearLocalCache();
        // The reset license has no key, so a later VerifyOnStartupAsync returns NotConfigured.
        CurrentLicense = new LicenseInfo { ProductCode = _productCode };
    }

    private LicenseInfo LoadLicense()
    {
        StoredLicense? stored = null;
        try
        {
            if (File.Exists(_licenseFile))
                stored = JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(_licenseFile), s_json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        // A missing, unreadable or malformed file, or an empty key, gives a keyless Free license.
        if (string.IsNullOrEmpty(stored?.Key))
            return new LicenseInfo { ProductCode = _productCode };

        // Plan and expiry come only from a server-verified activation of this key that is still
        // within the offline grace period.
        var cached = _activation?.CachedActivation;
        // The cache counts only if it is for this same key and still within grace. A cache for
        // another key leaves the license unverified.
        if (cached != null && cached.LicenseKey == stored.Key && DeviceActivationCache.IsWithinGrace(cached))
            return Verified(stored.Key, stored.Email, cached.Plan, cached.ExpiresAt);
        return Unverified(stored.Key, stored.Email);
    }

    /// <summary>登録済みキーの未照合の状態（Free・無効）。</summary>
    private LicenseInfo Unverified(string key, string? email)
        => new() { ProductCode = _productCode, Key = key, Email = email ?? "" };

    private LicenseInfo Verified(string key, string? email, string? plan, DateTime? expiresAt) => new()
    {
        IsValid = true,
        ProductCode = _productCode,
        Key = key,
        Email = email ?? "",
        Plan = Enum.TryParse<PlanCode>(plan, true, out var code) ? code : PlanCode.Free,
        ExpiresAt = expiresAt,
    };

    private sealed class StoredLicense
    {
        public string? Key { get; set; }
        public string? Email { get; set; }
    }
}
