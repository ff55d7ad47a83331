namespace QuadeNo.AI;

/// <summary>
/// 利用可能な AI モデルの一覧。各 Claude ファミリー（haiku / sonnet / opus）は最新のモデルを先に置く
/// （AiConfigMigration は最初に見つかったものを最新として扱う）。価格は 100 万トークンあたりの USD。
/// </summary>
public static class AiModelRegistry
{
    private const AiCapability ChatAndDocs = AiCapability.Chat | AiCapability.DocumentExtraction;

    private static readonly List<AiModel> s_models =
    [
        new() { Id = "claude-3-5-haiku-20241022", Label = "Haiku 3.5", Provider = AiProviderType.Claude, Family = "haiku",
                InputCostPer1M = 0.80m, OutputCostPer1M = 4m, ContextWindow = 200_000, MaxOutputTokens = 8192,
                Capabilities = AiCapability.Chat, CostTier = AiCostTier.Economy, ReleasedAt = "2024-10-22" },
        new() { Id = "claude-sonnet-4-6", Label = "Sonnet 4.6", Provider = AiProviderType.Claude, Family = "sonnet",
                InputCostPer1M = 3m, OutputCostPer1M = 15m, ContextWindow = 200_000, MaxOutputTokens = 64_000,
                Capabilities = ChatAndDocs, CostTier = AiCostTier.Standard, IsRecommended = true },
        new() { Id = "claude-sonnet-4-20250514", Label = "Sonnet 4", Provider = AiProviderType.Claude, Family = "sonnet",
                InputCostPer1M = 3m, OutputCostPer1M = 15m, ContextWindow = 200_000, MaxOutputTokens = 64_000,
                Capabilities = ChatAndDocs, CostTier = AiCostTier.Standard, ReleasedAt = "2025-05-14" },
        new() { Id = "claude-opus-4-20250514", Label = "Opus 4", Provider = AiProviderType.Claude, Family = "opus",
                InputCostPer1M = 15m, OutputCostPer1M = 75m, ContextWindow = 200_000, MaxOutputTokens = 32_000,
                Capabilities = ChatAndDocs, CostTier = AiCostTier.Premium, ReleasedAt = "2025-05-14" },
        new() { Id = "gpt-4o", Label = "GPT-4o", Provider = AiProviderType.OpenAi, Family = "gpt-4o",
                InputCostPer1M = 2.50m, OutputCostPer1M = 10m, ContextWindow = 128_000, MaxOutputTokens = 16_384,
                Capabilities = ChatAndDocs, CostTier = AiCostTier.Standard },
        new() { Id = "gpt-4o-mini", Label = "GPT-4o Mini", Provider = AiProviderType.OpenAi, Family = "gpt-4o",
                InputCostPer1M = 0.15m, OutputCostPer1M = 0.60m, ContextWindow = 128_000, MaxOutputTokens = 16_384,
                Capabilities = AiCapability.Chat, CostTier = AiCostTier.Economy },
        new() { Id = "gemini-2.5-flash", Label = "2.5 Flash", Provider = AiProviderType.Gemini, Family = "gemini-2",
                InputCostPer1M = 0.30m, OutputCostPer1M = 2.50m, ContextWindow = 1_048_576, MaxOutputTokens = 65_536,
                Capabilities = ChatAndDocs, CostTier = AiCostTier.Standard },
        new() { Id = "gemini-2.0-flash", Label = "2.0 Flash", Provider = AiProviderType.Gemini, Family = "gemini-2",
                InputCostPer1M = 0.10m, OutputCostPer1M = 0.40m, ContextWindow = 1_048_576, MaxOutputTokens = 8192,
                Capabilities = ChatAndDocs, CostTier = AiCostTier.Economy },
    ];

    /// <summary>登録順のモデル一覧（provider を指定するとそのプロバイダーのみ）。</summary>
    public static IReadOnlyList<AiModel> GetModels(AiProviderType? provider = null)
        => provider is null ? s_models : s_models.Where(m => m.Provider == provider).ToList();

    /// <summary>ID が一致するモデル。不明・空の ID は null。</summary>
    public static AiModel? GetModel(string? modelId)
        => s_models.FirstOrDefault(m => m.Id == modelId);

    /// <summary>プロバイダーのモデル一覧。Index はその一覧での位置（SetModelByIndex が使う）。</summary>
    public static IReadOnlyList<AiModelEntry> GetModelEntries(AiProviderType provider)
        => GetModels(provider).Select((m, i) => m.ToModelEntry(i)).ToList();

    /// <summary>指定機能を持つ、利用可能なモデル。</summary>
    public static IReadOnlyList<AiModel> GetModelsWithCapability(AiCapability capability, AiProviderType provider)
        => GetModels(provider).Where(m => m.IsActive && m.HasCapability(capability)).ToList();
}

/// <summary>Claude モデルの表示情報。</summary>
public static class ClaudeModels
{
    /// <summary>Claude モデルの ModelInfo（Index は Claude 一覧での位置）。不明な ID は null。</summary>
    public static ModelInfo? GetModel(string modelId)
    {
        var models = AiModelRegistry.GetModels(AiProviderType.Claude);
        for (int i = 0; i < models.Count; i++)
        {
            if (models[i].Id == modelId) return models[i].ToModelInfo(i);
        }
        return null;
    }
}
