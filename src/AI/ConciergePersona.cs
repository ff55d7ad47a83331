using System;

namespace QuadeNo.AI;

/// <summary>
/// コンシェルジュキャラクター定義 — 各製品のAIコンシェルジュが共有する型
///
/// プレイスホルダパターン:
/// 各製品の DefaultBehaviorPrompt には {SYSTEM_PROMPT_EXTENSION} プレースホルダを配置し、
/// GetSystemPromptExtension() の結果で置換する。
///
/// 初期化パターン:
///   var persona = AiConciergeConfig.GetPersona(ProductCode);
///   if (persona != null) {
///       PanelTitle = AiConciergeConfig.GetPanelTitle(ProductCode, locale);
///       DefaultBehaviorPrompt = defaultPromptTemplate.Replace(
///           "{SYSTEM_PROMPT_EXTENSION}",
///           AiConciergeConfig.GetSystemPromptExtension(ProductCode, locale));
///   }
/// </summary>
public sealed class ConciergePersona
{
    /// <summary>製品コード (e.g. "IAOF", "INSS")</summary>
    public required string ProductCode { get; init; }

    /// <summary>キャラクターの役割名 (日本語)</summary>
    public required string RoleJa { get; init; }

    /// <summary>キャラクターの役割名 (英語)</summary>
    public required string RoleEn { get; init; }

    /// <summary>ウェルカムメッセージ (日本語)</summary>
    public required string WelcomeMessageJa { get; init; }

    /// <summary>ウェルカムメッセージ (英語)</summary>
    public required string WelcomeMessageEn { get; init; }

    /// <summary>
    /// システムプロンプト拡張 (日本語) — 製品固有の専門知識・ペルソナ指示
    /// DefaultBehaviorPrompt の {SYSTEM_PROMPT_EXTENSION} を置換する。
    /// </summary>
    public required string SystemPromptExtensionJa { get; init; }

    /// <summary>
    /// システムプロンプト拡張 (英語) — 製品固有の専門知識・ペルソナ指示
    /// DefaultBehaviorPrompt の {SYSTEM_PROMPT_EXTENSION} を置換する。
    /// </summary>
    public required string SystemPromptExtensionEn { get; init; }

    /// <summary>ロケールに応じた役割名を返す</summary>
    public string GetRole(string locale) => locale.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? RoleEn : RoleJa;

    /// <summary>ロケールに応じたウェルカムメッセージを返す</summary>
    public string GetWelcomeMessage(string locale) => locale.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? WelcomeMessageEn : WelcomeMessageJa;

    /// <summary>ロケールに応じたシステムプロンプト拡張を返す</summary>
    public string GetSystemPromptExtension(string locale) => locale.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? SystemPromptExtensionEn : SystemPromptExtensionJa;
}
