/*
 * Implements IAiProvider by forwarding every call to a ClaudeApiClient, which is either created
 * here or passed in by the caller. The client keeps the API key and the current model, so this
 * class holds no state of its own. Only two members add logic: tool-call replies are converted
 * into the shared AiToolResponse shape, and cost is taken from the model registry before falling
 * back to the client.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeNo.AI.Providers;

/// <summary>Claude プロバイダー。既存の ClaudeApiClient をラップ。</summary>
public sealed class ClaudeProvider : IAiProvider, IDisposable
{
    private readonly ClaudeApiClient _client;

    public ClaudeProvider() { _client = new ClaudeApiClient(); }
    /// <summary>
    /// A client passed in here is owned by this provider, because Dispose disposes it.
    /// </summary>
    public ClaudeProvider(ClaudeApiClient client) { _client = client; }

    public AiProviderType ProviderType => AiProviderType.Claude;
    public bool IsConfigured => _client.IsConfigured;

    public string CurrentModel
    {
        get => _client.CurrentModel;
        set => _client.CurrentModel = value;
    }

    public IReadOnlyList<AiModelEntry> AvailableModels => AiModelRegistry.GetModelEntries(AiProviderType.Claude);

    public void SetApiKey(string apiKey) => _client.SetApiKey(apiKey);

    public void SetModelByIndex(int index) => _client.SetModelByIndex(index);

    public Task<string> SendMessageAsync(string userMessage, string? systemPrompt = null, CancellationToken ct = default)
        => _client.SendMessageAsync(userMessage, systemPrompt, ct);

    public Task<string> SendChatAsync(List<AiMessage> chatHistory, string userMessage, string? systemPrompt = null, CancellationToken ct = default)
        => _client.SendChatAsync(chatHistory, userMessage, systemPrompt, ct);

    /// <summary>
    /// The client returns a Claude-specific reply, and FromClaudeToolResponse converts it into the
    /// AiToolResponse shape that the other providers also return.
    /// </summary>
    public async Task<AiToolResponse> SendWithToolsAsync(
        List<object> messages, List<ToolDefinition> tools, string? systemPrompt = null, string? toolChoice = null, CancellationToken ct = default)
    {
        var raw = await _client.SendMessageWithToolsAsync(messages, tools, systemPrompt, toolChoice, ct);
        return AiToolResponse.FromClaudeToolResponse(raw);
    }

    /// <summary>
    /// The registry entry for the current model is used first. If the model is not in the registry,
    /// ClaudeApiClient's static calculation for that model id is used instead.
    /// </summary>
    public decimal CalculateCost(int inputTokens, int outputTokens)
        => AiModelRegistry.GetModel(_client.CurrentModel)?.CalculateCost(inputTokens, outputTokens)
           ?? ClaudeApiClient.CalculateCost(inputTokens, outputTokens, _client.CurrentModel);

    public void Dispose() => _client.Dispose();
}
