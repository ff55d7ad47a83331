/*
 * Calls the Claude Messages API over HTTP. The three send methods build a message list and go
 * through SendAsync, which assembles the JSON body for CurrentModel and posts it with the key
 * headers. SendAsync either returns the raw response body or throws HttpRequestException, and each
 * caller then parses the body into plain text or a ClaudeToolResponse. SetApiKey must be given a
 * non-empty key before any send, otherwise SendAsync throws InvalidOperationException. One
 * HttpClient is reused for every request and released by Dispose.
 */
using System.Text;
using System.Text.Json;

namespace QuadeNo.AI;

/// <summary>
/// Anthropic Messages API クライアント。
/// 認証: x-api-key / anthropic-version ヘッダー。
/// エンドポイント: {ANTHROPIC_BASE_URL または https://api.anthropic.com}/v1/messages
/// </summary>
public sealed class ClaudeApiClient : IDisposable
{
    private const string AnthropicVersion = "2023-06-01";

    /// <summary>
    /// The 3-minute limit applies to each request. When it trips, SendAsync turns the resulting
    /// cancellation into a timeout HttpRequestException.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(3) };
    /// <summary>
    /// Read once at construction. A trailing slash is trimmed when the endpoint is built, so both
    /// forms of the variable work.
    /// </summary>
    private readonly string _baseUrl = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL") ?? "https://api.anthropic.com";
    private string _apiKey = "";

    public bool IsConfigured => !string.IsNullOrEmpty(_apiKey);

    /// <summary>既定は最新の Sonnet。</summary>
    public string CurrentModel { get; set; } = AiConfigMigration.ResolveModelId();

    public void SetApiKey(string apiKey) => _apiKey = apiKey;

    /// <summary>レジストリの Claude 一覧での位置でモデルを選ぶ。範囲外は無視する。</summary>
    public void SetModelByIndex(int index)
    {
        var models = AiModelRegistry.GetModelEntries(AiProviderType.Claude);
        // Index is the position in the registry's Claude list; any negative or too-large value
        // leaves CurrentModel unchanged.
        if (index >= 0 && index < models.Count)
            CurrentModel = models[index].Id;
    }

    public async Task<string> SendMessageAsync(string userMessage, string? systemPrompt = null, CancellationToken ct = default)
        => ExtractText(await SendAsync([new { role = "user", content = userMessage }], systemPrompt, null, null, ct));

    public async Task<string> SendChatAsync(List<AiMessage> history, string userMessage, string? systemPrompt = null, CancellationToken ct = default)
    {
        // System entries are dropped; only systemPrompt sets the system text.
        var messages = history
            .Where(m => m.Role != AiMessageRole.System)
            .Select(m => (object)new { role = m.Role == AiMessageRole.User ? "user" : "assistant", content = m.Content })
            .ToList();
        // The new user message always goes last, after the history in its original order.
        messages.Add(new { role = "user", content = userMessage });
        return ExtractText(await SendAsync(messages, systemPrompt, null, null, ct));
    }

    public async Task<ClaudeToolResponse> SendMessageWithToolsAsync(
        List<object> messages, List<ToolDefinition> tools, string? systemPrompt, string? toolChoice, CancellationToken ct = default)
        => ParseToolResponse(await SendAsync(messages, systemPrompt, tools, toolChoice, ct));

    /// <summary>
    /// 価格表にないモデルの概算コスト（USD）。ID に含まれるファミリー名で単価を選ぶ。
    /// </summary>
    public static decimal CalculateCost(int inputTokens, int outputTokens, string modelId)
    {
        // Rates are USD per million tokens, and "opus" is checked before "haiku", with any other
        // ID getting the middle rate. For example, 1,000 input and 500 output tokens on a haiku ID
        // give (1000×0.80 + 500×4) / 1,000,000 = 0.0028.
        var (inRate, outRate) = modelId.Contains("opus", StringComparison.OrdinalIgnoreCase) ? (15m, 75m)
            : modelId.Contains("haiku", StringComparison.OrdinalIgnoreCase) ? (0.80m, 4m)
            : (3m, 15m);
        return (inputTokens * inRate + outputTokens * outRate) / 1_000_000m;
    }

    public void Dispose() => _http.Dispose();

    private async Task<string> SendAsync(List<object> messages, string? systemPrompt, List<ToolDefinition>? tools, string? toolChoice, CancellationToken ct)
    {
        if (!IsConfigured)
            throw new InvalidOperationException("APIキーが設定されていません。設定画面からClaude APIキーを入力してください。");

        // A model missing from the registry, or one with a maximum of 0 or less, gets max_tokens
        // 8192.
        var maxOut = AiModelRegistry.GetModel(CurrentModel)?.MaxOutputTokens ?? 0;
        var body = new Dictionary<string, object>
        {
            ["model"] = CurrentModel,
            ["max_tokens"] = maxOut > 0 ? maxOut : 8192,
            ["messages"] = messages,
        };
        // A null or empty system prompt is left out of the body entirely.
        if (!string.IsNullOrEmpty(systemPrompt)) body["system"] = systemPrompt;
        if (tools is { Count: > 0 })
            body["tools"] = tools.Select(t => new { name = t.Name, description = t.Description, input_schema = t.InputSchema }).ToList();
        if (!string.IsNullOrEmpty(toolChoice))
            body["tool_choice"] = toolChoice is "auto" or "any" or "none" ? new { type = toolChoice } : new { type = "tool", name = toolChoice };

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl.TrimEnd('/')}/v1/messages")
        {
            Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions.IgnoreNull), Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("x-api-key", _apiKey);
        request.Headers.Add("anthropic-version", AnthropicVersion);

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, ct);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new HttpRequestException("Claude API へのリクエストがタイムアウトしました。");
        }
        using (response)
        {
            // The body is read before the status check, so an error body can be parsed below.
            var responseBody = await response.Content.ReadAsStringAsync(ct);
            if (response.IsSuccessStatusCode) return responseBody;

            // The numeric status and the API's error type stay in the message; AiErrorHelper reads them.
            var status = (int)response.StatusCode;
            var errorMsg = $"Claude API エラー ({status})";
            // If the error body is not JSON or has no error object, the message keeps only the
            // status number.
            try
            {
                using var doc = JsonDocument.Parse(responseBody);
                if (doc.RootElement.TryGetProperty("error", out var error))
                {
                    var type = error.TryGetProperty("type", out var t) ? t.GetString() : null;
                    var message = error.TryGetProperty("message", out var m) ? m.GetString() : null;
                    errorMsg = $"Claude API エラー ({status} {type}): {message}";
                }
            }
            catch (JsonException) { }
            // The status code is also set on the exception's StatusCode property.
            throw new HttpRequestException(errorMsg, null, response.StatusCode);
        }
    }

    private static string ExtractText(string responseBody)
    {
        try
        {
            // Text blocks are joined with newlines and tool_use blocks are ignored. No text gives
            // one placeholder string, and any parse failure gives another, so this method never
            // throws.
            var texts = ParseToolResponse(responseBody).Content.Where(b => b.Type == "text").Select(b => b.Text).ToList();
            return texts.Count > 0 ? string.Join("\n", texts) : "(空の応答)";
        }
        catch (Exception) { return "(応答の解析に失敗しました)"; }
    }

    private static ClaudeToolResponse ParseToolResponse(string responseBody)
    {
        using var doc = JsonDocument.Parse(responseBody);
        var root = doc.RootElement;
        var result = new ClaudeToolResponse
        {
            StopReason = root.TryGetProperty("stop_reason", out var sr) ? sr.GetString() ?? "" : "",
        };
        if (root.TryGetProperty("usage", out var usage))
        {
            if (usage.TryGetProperty("input_tokens", out var it)) result.InputTokens = it.GetInt32();
            if (usage.TryGetProperty("output_tokens", out var ot)) result.OutputTokens = ot.GetInt32();
        }
        // GetProperty throws if "content" is missing. SendMessageWithToolsAsync passes that
        // exception on, while ExtractText turns it into its placeholder. Block types other than
        // text and tool_use are skipped.
        foreach (var block in root.GetProperty("content").EnumerateArray())
        {
            var type = block.GetProperty("type").GetString();
            if (type == "text")
                result.Content.Add(new ContentBlock { Type = "text", Text = block.GetProperty("text").GetString() });
            else if (type == "tool_use")
                result.Content.Add(new ContentBlock
                {
                    Type = "tool_use",
                    Id = block.GetProperty("id").GetString(),
                    Name = block.GetProperty("name").GetString(),
                    Input = block.GetProperty("input").Clone(),
                });
        }
        return result;
    }
}
