using QuadeNo.License;

namespace QuadeNo.AI;

/// <summary>
/// AiChatViewModel の設定。ホスト製品が製品情報、言語、システムプロンプト、プリセット、ツールを渡す。
/// </summary>
public class AiChatViewModelOptions
{
    public string ProductCode { get; init; } = "";
    public string ProductName { get; init; } = "";
    public InsightLicenseManager? LicenseManager { get; init; }

    /// <summary>現在の UI 言語（"JA" / "EN"）。</summary>
    public Func<string> GetLanguage { get; init; } = () => "JA";

    /// <summary>言語ごとの基本システムプロンプト。</summary>
    public Func<string, string> GetSystemPrompt { get; init; } = _ => "";

    /// <summary>対応製品なら製品コンシェルジュとして動作する。</summary>
    public bool EnableConcierge { get; init; }
    public bool EnableImageMode { get; init; }

    public Func<IEnumerable<PresetPrompt>>? GetBuiltInPresets { get; init; }
    public Func<PresetPrompt, bool>? FilterPresets { get; init; }

    public Func<List<ToolDefinition>?>? GetToolDefinitions { get; init; }
    public Func<IToolExecutor?>? CreateToolExecutor { get; init; }
    public ISessionCallback? SessionCallback { get; init; }
    public AiMemoryHotCache? MemoryHotCache { get; init; }

    /// <summary>実行完了時（応答テキストと結果）。</summary>
    public Action<string, AgenticResponse>? OnPromptExecuted { get; init; }
}
