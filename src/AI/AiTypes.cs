/*
 * Shared enums and data types for the AI layer. They cover the provider backend, model
 * capabilities as combinable flags, cost tiers, message roles and the shape of a tool-capable
 * response split into text and tool_use blocks. JsonOptions.IgnoreNull is the serializer setting
 * ClaudeApiClient uses so that null members are left out of request JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuadeNo.AI;

/// <summary>AI API のバックエンド。</summary>
public enum AiProviderType
{
    Claude,
    OpenAi,
    Gemini
}

/// <summary>モデルの機能（ビットフラグ）。</summary>
[Flags]
public enum AiCapability
{
    /// <summary>
    /// None is 0, so a value with no bits set means no capability. Chat and DocumentExtraction are
    /// separate bits and combine to 3.
    /// </summary>
    None = 0,
    /// <summary>チャット（テキスト生成・ツール呼び出し）。</summary>
    Chat = 1,
    /// <summary>ドキュメント（画像・PDF 等）からの抽出。</summary>
    DocumentExtraction = 2
}

/// <summary>コスト帯。</summary>
public enum AiCostTier
{
    Economy,
    Standard,
    Premium
}

/// <summary>会話メッセージの役割。</summary>
public enum AiMessageRole
{
    User,
    Assistant,
    System
}

/// <summary>ツール対応応答のコンテンツブロック（text / tool_use）。</summary>
public class ContentBlock
{
    /// <summary>
    /// ClaudeApiClient sets Type to "text" or "tool_use". Text is filled for text blocks, while Id,
    /// Name and Input are filled for tool_use blocks.
    /// </summary>
    public string Type { get; set; } = "";
    public string? Text { get; set; }
    public string? Id { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// ClaudeApiClient stores a cloned element here, so it stays usable after the parsed
    /// JsonDocument is disposed.
    /// </summary>
    public JsonElement? Input { get; set; }
}

/// <summary>Claude Messages API のツール対応応答。</summary>
public class ClaudeToolResponse
{
    public List<ContentBlock> Content { get; set; } = [];
    public string StopReason { get; set; } = "";
    /// <summary>
    /// Both counts come from the response's usage object and stay 0 when it or its fields are
    /// absent.
    /// </summary>
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
}

/// <summary>共通の JSON シリアライズ設定。</summary>
public static class JsonOptions
{
    /// <summary>null のプロパティを出力しない。</summary>
    public static readonly JsonSerializerOptions IgnoreNull = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
}

/// <summary>UI 表示用のモデル情報。</summary>
public record ModelInfo(
    int Index, string Id, string Label, string Family, string CostIndicator,
    decimal InputCostPer1M, decimal OutputCostPer1M, string Tier, bool IsActive);

/// <summary>AI が記憶した 1 件の情報（システムプロンプトに差し込まれる）。</summary>
public class MemoryEntry
{
    public string Content { get; set; } = "";
}

/// <summary>モデルを一時的に上書きできるドリル/関数。</summary>
public interface IModelOverridable
{
    string CurrentModelId { get; set; }
}
