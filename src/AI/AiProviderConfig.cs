using System.Text.Json;

namespace QuadeNo.AI;

/// <summary>
/// 製品ごとの AI プロバイダー設定。ApplicationData/JalneDor/&lt;productCode&gt;/ai_provider.json に保存する。
/// </summary>
public class AiProviderConfig
{
    private const string FileName = "ai_provider.json";
    private static readonly JsonSerializerOptions s_jsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>"claude" / "openai" / "gemini"。</summary>
    public string Provider { get; set; } = "claude";
    public string? ModelId { get; set; }

    /// <summary>旧形式の単一キー（Claude 用）。</summary>
    public string? ApiKey { get; set; }

    /// <summary>プロバイダー別の API キー（キーは "claude" / "openai" / "gemini"）。</summary>
    public Dictionary<string, string> ApiKeys { get; set; } = [];

    /// <summary>プロバイダーの API キー（プロバイダー別の枠だけを見る）。</summary>
    public string? GetApiKey(AiProviderType provider)
        => ApiKeys.TryGetValue(KeyName(provider), out var key) && !string.IsNullOrEmpty(key) ? key : null;

    public void SetApiKey(AiProviderType provider, string apiKey) => ApiKeys[KeyName(provider)] = apiKey;

    public void Save(string productCode)
    {
        var dir = AiConfigMigration.GetConfigDir(productCode);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, FileName), JsonSerializer.Serialize(this, s_jsonOptions));
    }

    /// <summary>保存済みの設定。ファイルがない・壊れている場合は既定（Claude、キーなし）。</summary>
    public static AiProviderConfig Load(string productCode)
    {
        try
        {
            var path = Path.Combine(AiConfigMigration.GetConfigDir(productCode), FileName);
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AiProviderConfig>(File.ReadAllText(path), s_jsonOptions) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return new();
    }

    private static string KeyName(AiProviderType provider) => provider.ToString().ToLowerInvariant();
}
