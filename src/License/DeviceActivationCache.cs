/*
 * Keeps a local record of the last successful activation so the application can keep running
 * without the server. It also holds the result types and the service that ties the API client to
 * that record. DeviceActivationService calls the server first, then updates, clears or falls back
 * to the cache depending on the result code. The cache is written only after a successful activate
 * or heartbeat, and its LastVerifiedAt starts the 14-day offline window. DeviceFingerprint derives
 * the device id, sent with every request, from a SHA-256 hash of the Windows machine GUID.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuadeNo.License;

/// <summary>
/// デバイス認証キャッシュ (DPAPI 暗号化 on Windows)。
/// オフラインモード対応: サーバ到達不能でも最大 OfflineGraceDays 経過するまで動作継続。
/// </summary>
public class DeviceActivationCache
{
    /// <summary>
    /// The offline window is measured from LastVerifiedAt, not from activation. A successful
    /// heartbeat restarts it.
    /// </summary>
    public const int OfflineGraceDays = 14;
    private const string CacheFileName = "activation-cache.bin";

    private readonly string _cacheFile;

    public DeviceActivationCache(string configDir)
    {
        // The config directory is created up front so that Save can write the file without
        // checking for it.
        Directory.CreateDirectory(configDir);
        _cacheFile = Path.Combine(configDir, CacheFileName);
    }

    public void Save(CacheEntry entry)
    {
        var json = JsonSerializer.Serialize(entry);
        var raw  = Encoding.UTF8.GetBytes(json);
        // On Windows the bytes are encrypted with DPAPI for the current user. On other platforms,
        // or if encryption throws, the JSON is written as plain UTF-8.
        var enc  = ProtectIfPossible(raw);
        File.WriteAllBytes(_cacheFile, enc);
    }

    public CacheEntry? Load()
    {
        if (!File.Exists(_cacheFile)) return null;
        try
        {
            var raw = File.ReadAllBytes(_cacheFile);
            // If DPAPI decryption fails, the bytes are treated as plain JSON. A file written
            // unencrypted by Save is therefore still readable.
            var dec = UnprotectIfPossible(raw);
            return JsonSerializer.Deserialize<CacheEntry>(Encoding.UTF8.GetString(dec));
        }
        catch
        {
            // Any read, decrypt or JSON failure is reported as "no cache", the same as a missing
            // file.
            return null;
        }
    }

    public void Clear()
    {
        if (File.Exists(_cacheFile))
        {
            // A failed delete is ignored, so the old cache file may remain on disk.
            try { File.Delete(_cacheFile); } catch { /* ignore */ }
        }
    }

    public static bool IsWithinGrace(CacheEntry entry)
    {
        // The age is compared in fractional days. For example, a value verified 13.5 days ago
        // gives 13.5 < 14, so it is within grace; at exactly 14.0 days it is not.
        var age = DateTime.UtcNow - entry.LastVerifiedAt.ToUniversalTime();
        return age.TotalDays < OfflineGraceDays;
    }

    private static byte[] ProtectIfPossible(byte[] data)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return data;
        try { return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser); }
        catch { return data; }
    }

    private static byte[] UnprotectIfPossible(byte[] data)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return data;
        try { return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser); }
        catch { return data; }
    }

    public class CacheEntry
    {
        public string LicenseKey { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string? ActivationId { get; set; }
        public string? Plan { get; set; }
        public DateTime? ExpiresAt { get; set; }
        /// <summary>
        /// Written as DateTime.UtcNow by the service. IsWithinGrace converts it to UTC before
        /// comparing, so a value read back with a local or unspecified kind is still handled.
        /// </summary>
        public DateTime LastVerifiedAt { get; set; }
    }
}

/// <summary>結果コード (整数/enum)。</summary>
public enum ActivationResultCode
{
    Activated        = 0,
    AlreadyActive    = 1,
    /// <summary>未アクティベート (別デバイスを解除した直後など)。</summary>
    NotActive        = 2,
    OtherDevice      = 3,
    LicenseNotFound  = 4,
    Revoked          = 5,
    Expired          = 6,
    QuotaExceeded    = 7,
    ActivationMissing = 8,
    NetworkError     = 9,
    /// <summary>起動時の照合に成功した (オンライン、またはオフライン猶予内のキャッシュ)。</summary>
    OK               = 10,
    /// <summary>照合するものがない (ライセンスサーバ未設定、またはキー未登録)。</summary>
    NotConfigured    = 11,
    Unknown          = 99,
}

public class ActivationResult
{
    /// <summary>結果コード。</summary>
    public ActivationResultCode Code { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Only Activated and AlreadyActive count as success. OK and NotConfigured do not.
    /// </summary>
    public bool IsSuccess => Code == ActivationResultCode.Activated || Code == ActivationResultCode.AlreadyActive;

    public string? ActivationId { get; init; }
    public DateTime? ExpiresAt { get; init; }
    public string? Plan { get; init; }

    public DeviceInfo? CurrentDevice { get; init; }
    public int? OfflineGraceDays { get; init; }
}

public class DeactivationResult
{
    public ActivationResultCode Code { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Deactivation succeeds only on Activated, which MapCode returns for the "deactivated" and
    /// "not_active" codes.
    /// </summary>
    public bool IsSuccess => Code == ActivationResultCode.Activated;

    public int? RemainingThisMonth { get; init; }
    public int? Quota { get; init; }
    public DateTime? QuotaResetAt { get; init; }
}

public class DeviceInfo
{
    public string? DeviceName { get; init; }
    public string? OsInfo { get; init; }
    public DateTime? ActivatedAt { get; init; }
    public DateTime? LastSeenAt { get; init; }
}

public class DeviceActivationService
{
    private readonly DeviceActivationCache _cache;
    private readonly ActivationApiClient _api;

    public DeviceActivationService(string configDir, string baseUrl = "https://license.vendor.example")
    {
        _cache = new DeviceActivationCache(configDir);
        _api = new ActivationApiClient(baseUrl);
    }

    /// <summary>
    /// Each access reads and decrypts the file again; nothing is held in memory.
    /// </summary>
    public DeviceActivationCache.CacheEntry? CachedActivation => _cache.Load();

    public async Task<ActivationResult> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        var result = await _api.ActivateAsync(licenseKey, ct).ConfigureAwait(false);
        // The cache is written only on success. Its LastVerifiedAt of now starts the offline grace
        // window.
        if (result.IsSuccess)
        {
            var deviceId = await DeviceFingerprint.GetAsync(ct).ConfigureAwait(false);
            _cache.Save(new DeviceActivationCache.CacheEntry
            {
                LicenseKey = licenseKey,
                DeviceId = deviceId,
                ActivationId = result.ActivationId,
                Plan = result.Plan,
                ExpiresAt = result.ExpiresAt,
                LastVerifiedAt = DateTime.UtcNow,
            });
        }
        return result;
    }

    public async Task<DeactivationResult> SignOutAsync(string licenseKey, CancellationToken ct = default)
    {
        var result = await _api.DeactivateAsync(licenseKey, ct).ConfigureAwait(false);
        // The cache is cleared only on confirmed deactivation. After a NetworkError it is kept, so
        // offline fallback still works.
        if (result.IsSuccess)
            _cache.Clear();
        return result;
    }

    public async Task<ActivationResult> VerifyOrHeartbeatAsync(string licenseKey, CancellationToken ct = default)
    {
        // The cache is loaded before the heartbeat, so the offline fallback below can use it even
        // after the server call fails.
        var cached = _cache.Load();

        var serverResult = await _api.HeartbeatAsync(licenseKey, ct).ConfigureAwait(false);

        switch (serverResult.Code)
        {
            case ActivationResultCode.Activated:
            case ActivationResultCode.AlreadyActive:
                // The cache is refreshed only if it already exists; a successful heartbeat does
                // not create one. A missing expiry in the reply keeps the cached value.
                if (cached != null)
                {
                    cached.LastVerifiedAt = DateTime.UtcNow;
                    cached.ExpiresAt = serverResult.ExpiresAt ?? cached.ExpiresAt;
                    _cache.Save(cached);
                }
                return serverResult;

            // Only a network failure falls through to the offline check below. Every other code
            // returns from inside the switch.
            case ActivationResultCode.NetworkError:
                break;

            case ActivationResultCode.ActivationMissing:
                // サーバ側で activation が消えている → キャッシュ破棄 + 再 activate 要求
                _cache.Clear();
                return await ActivateAsync(licenseKey, ct).ConfigureAwait(false);

            default:
                // Every other code clears the cache, including Unknown (for example, an HTTP 500
                // with no code). Offline fallback will then be unavailable.
                _cache.Clear();
                return serverResult;
        }

        // オフラインフォールバック
        if (cached != null && DeviceActivationCache.IsWithinGrace(cached))
        {
            // The offline result reuses AlreadyActive, so IsSuccess is true. ActivationId and
            // CurrentDevice are left null.
            return new ActivationResult
            {
                Code = ActivationResultCode.AlreadyActive,
                Message = "オフラインモード (キャッシュ済みライセンスで起動)",
                Plan = cached.Plan,
                ExpiresAt = cached.ExpiresAt,
            };
        }

        // The cache is missing or older than the grace window, so the NetworkError result is
        // returned as is.
        return serverResult;
    }

    public void ClearLocalCache() => _cache.Clear();
}

public static class DeviceFingerprint
{
    /// <summary>
    /// The fingerprint is computed on first use and reused for the life of the process.
    /// </summary>
    private static string? _cached;

    /// <summary>簡易ハードウェアフィンガープリント (Machine GUID の SHA256 先頭 32 文字)。</summary>
    public static string Get()
    {
        if (_cached != null) return _cached;

        var raw = ReadMachineGuid() + "|no-cpu-id";
        // Only the first 32 of the 64 hex characters of the SHA-256 digest are kept, in lowercase.
        // If the registry value cannot be read, a fixed fallback string is hashed, so every such
        // machine gets the same id.
        return _cached = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0, 32).ToLowerInvariant();
    }

    /// <summary>async ヘルパー (ActivateAsync から利用)。</summary>
    public static Task<string> GetAsync(CancellationToken ct = default) => Task.FromResult(Get());

    public static string GetDeviceName()
    {
        // Failures fall back to "Unknown" so that building the activate payload never throws here.
        try { return Environment.MachineName; } catch { return "Unknown"; }
    }

    public static string GetOsInfo()
    {
        try { return $"{Environment.OSVersion.Platform} {Environment.OSVersion.Version}"; }
        catch { return "Unknown"; }
    }

    private static string ReadMachineGuid()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // Uses the Windows registry. A missing key, a missing value or a thrown exception all
            // return the same fallback string.
            return key?.GetValue("MachineGuid")?.ToString() ?? "no-machine-guid";
        }
        catch
        {
            return "no-machine-guid";
        }
    }
}
