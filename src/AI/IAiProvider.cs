/*
 * Common contract the AI layer codes against, so that Claude, OpenAI and Gemini backends can be
 * swapped. It covers setting the key and model, sending single or chat messages for text, and
 * sending tool-enabled conversations that return AiToolResponse.
 */
namespace QuadeNo.AI;

/// <summary>
/// AI プロバイダー（Claude / OpenAI / Gemini）の共通インターフェース。
/// </summary>
public interface IAiProvider
{
    AiProviderType ProviderType { get; }
    bool IsConfigured { get; }
    string CurrentModel { get; set; }
    IReadOnlyList<AiModelEntry> AvailableModels { get; }

    void SetApiKey(string apiKey);
    void SetModelByIndex(int index);

    Task<string> SendMessageAsync(string userMessage, string? systemPrompt = null, CancellationToken ct = default);
    Task<string> SendChatAsync(List<AiMessage> chatHistory, string userMessage, string? systemPrompt = null, CancellationToken ct = default);

    /// <summary>
    /// messages は Claude 形式（role と、文字列または text / tool_use / tool_result ブロックの content）。
    /// </summary>
    Task<AiToolResponse> SendWithToolsAsync(
        List<object> messages, List<ToolDefinition> tools, string? systemPrompt = null, string? toolChoice = null, CancellationToken ct = default);

    /// <summary>
    /// Takes no model ID, unlike ClaudeApiClient.CalculateCost, so which model's prices apply is
    /// left to the implementation.
    /// </summary>
    decimal CalculateCost(int inputTokens, int outputTokens);
}
