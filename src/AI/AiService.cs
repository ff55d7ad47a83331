using QuadeNo.AI.Providers;

namespace QuadeNo.AI;

/// <summary>
/// 製品の AI 設定（ai_provider.json）を読み込み、設定されたプロバイダーを API キーとモデル付きで用意する。
/// 旧形式の設定があれば先に移行する。
/// </summary>
public sealed partial class AiService : IDisposable
{
    private readonly string _productCode;

    public AiService(string productCode)
    {
        _productCode = productCode;
        AiConfigMigration.MigrateIfNeeded(productCode);
        Config = AiProviderConfig.Load(productCode);
        Provider = CreateProvider(ParseProvider(Config.Provider), Config.ModelId);
    }

    public AiProviderConfig Config { get; private set; }
    public IAiProvider Provider { get; private set; }

    public bool IsConfigured => Provider.IsConfigured;
    public string CurrentModel => Provider.CurrentModel;
    public AiModel? CurrentModelInfo => AiModelRegistry.GetModel(CurrentModel);

    /// <summary>
    /// モデルを切り替える。別プロバイダーのモデルならプロバイダーも切り替える（設定は保存しない）。
    /// そのプロバイダーの API キーが設定にない場合は、プロバイダーもモデルも変えない。
    /// </summary>
    public void SetModel(string modelId)
    {
        var model = AiModelRegistry.GetModel(modelId);
        if (model != null && model.Provider != Provider.ProviderType)
        {
            if (string.IsNullOrEmpty(Config.GetApiKey(model.Provider))) return;
            (Provider as IDisposable)?.Dispose();
            Provider = CreateProvider(model.Provider, modelId);
        }
        Provider.CurrentModel = modelId;
    }

    public void Dispose() => (Provider as IDisposable)?.Dispose();

    /// <summary>設定を読み直してプロバイダーを作り直す（設定ダイアログの保存後）。</summary>
    private void Reload()
    {
        (Provider as IDisposable)?.Dispose();
        Config = AiProviderConfig.Load(_productCode);
        Provider = CreateProvider(ParseProvider(Config.Provider), Config.ModelId);
    }

    /// <summary>"claude" / "openai" / "gemini"（大文字小文字を区別しない）。不明な値は Claude。</summary>
    internal static AiProviderType ParseProvider(string? provider)
        => Enum.TryParse<AiProviderType>(provider, true, out var type) ? type : AiProviderType.Claude;

    private IAiProvider CreateProvider(AiProviderType type, string? modelId)
    {
        IAiProvider provider = type switch
        {
            AiProviderType.OpenAi => new OpenAiProvider(),
            AiProviderType.Gemini => new GeminiProvider(),
            _ => new ClaudeProvider(),
        };
        var key = Config.GetApiKey(type);
        if (!string.IsNullOrEmpty(key)) provider.SetApiKey(key);
        // A saved model of another provider is not applied; the provider keeps its own default.
        if (AiModelRegistry.GetModel(modelId)?.Provider == type) provider.CurrentModel = modelId!;
        return provider;
    }
}
