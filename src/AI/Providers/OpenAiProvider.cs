/*
 * Implements an AI provider over a chat-completions HTTP endpoint. It turns plain prompts, chat
 * histories and tool-enabled conversations into JSON request bodies, and turns the replies back
 * into strings or AiToolResponse objects. Each public send method checks that an API key is set,
 * builds a message list with an optional leading system message, and passes it to
 * SendChatCompletionAsync, which posts to the base URL plus /chat/completions through one static
 * HttpClient. Tool conversations arrive as text, tool_use and tool_result blocks;
 * ConvertMessageToOpenAi rewrites them into tool_calls and role "tool" messages, and
 * ParseToolResponse maps the reply back into blocks.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuadeNo.AI.Providers;

/// <summary>
/// OpenAI Chat Completions API プロバイダー。
/// 認証: Authorization: Bearer sk-...
/// エンドポイント: https://api.openai.com/v1/chat/completions
/// </summary>
public sealed class OpenAiProvider : IAiProvider
{
    /// <summary>
    /// One client is shared by all instances so connections are reused; its three-minute timeout
    /// surfaces as a TaskCanceledException that SendChatCompletionAsync rewraps.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new() { Timeout = TimeSpan.FromMinutes(3) };

    private string _apiKey = "";
    /// <summary>
    /// Read once per instance from OPENAI_BASE_URL, falling back to the public v1 endpoint; unlike
    /// a value passed to SetBaseUrl, this one is not trimmed of a trailing slash.
    /// </summary>
    private string _baseUrl = Environment.GetEnvironmentVariable("OPENAI_BASE_URL") ?? "https://api.openai.com/v1";

    public AiProviderType ProviderType => AiProviderType.OpenAi;
    /// <summary>
    /// True for any non-empty key; the key's format is not checked.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(_apiKey);
    public string CurrentModel { get; set; } = "gpt-4o";
    public IReadOnlyList<AiModelEntry> AvailableModels => AiModelRegistry.GetModelEntries(AiProviderType.OpenAi);

    public void SetApiKey(string apiKey) => _apiKey = apiKey;
    /// <summary>
    /// Trailing slashes are removed so that appending "/chat/completions" yields a single slash,
    /// e.g. a value ending in "v1//" becomes one ending in "v1".
    /// </summary>
    public void SetBaseUrl(string baseUrl) => _baseUrl = baseUrl.TrimEnd('/');

    /// <summary>
    /// Out-of-range indexes, including negatives, are ignored and leave CurrentModel unchanged.
    /// </summary>
    public void SetModelByIndex(int index)
    {
        if (index >= 0 && index < AvailableModels.Count)
            CurrentModel = AvailableModels[index].Id;
    }

    /// <summary>
    /// Single-turn request without tools: an optional system message, then the user message; the
    /// first choice's text is returned.
    /// </summary>
    public async Task<string> SendMessageAsync(
        string userMessage,
        string? systemPrompt = null,
        CancellationToken ct = default)
    {
        EnsureConfigured();

        var messages = new List<object>();
        if (!string.IsNullOrEmpty(systemPrompt))
            messages.Add(new { role = "system", content = systemPrompt });
        messages.Add(new { role = "user", content = userMessage });

        return ExtractContent(await SendChatCompletionAsync(messages, null, ct));
    }

    public async Task<string> SendChatAsync(
        List<AiMessage> chatHistory,
        string userMessage,
        string? systemPrompt = null,
        CancellationToken ct = default)
    {
        EnsureConfigured();

        var messages = new List<object>();
        if (!string.IsNullOrEmpty(systemPrompt))
            messages.Add(new { role = "system", content = systemPrompt });

        // System entries in the history are skipped so the only system message is the systemPrompt
        // argument; every non-User role is sent as assistant.
        foreach (var msg in chatHistory)
        {
            if (msg.Role == AiMessageRole.System) continue;
            messages.Add(new { role = msg.Role == AiMessageRole.User ? "user" : "assistant", content = msg.Content });
        }

        messages.Add(new { role = "user", content = userMessage });

        return ExtractContent(await SendChatCompletionAsync(messages, null, ct));
    }

    public async Task<AiToolResponse> SendWithToolsAsync(
        List<object> messages,
        List<ToolDefinition> tools,
        string? systemPrompt = null,
        string? toolChoice = null,
        CancellationToken ct = default)
    {
        EnsureConfigured();

        var messagesWithSystem = new List<object>();
        if (!string.IsNullOrEmpty(systemPrompt))
            messagesWithSystem.Add(new { role = "system", content = systemPrompt });

        // A user message holding several tool_result blocks comes back from ConvertMessageToOpenAi
        // as a list and is flattened into separate tool messages; every other result is appended
        // as returned.
        foreach (var msg in messages)
        {
            var converted = ConvertMessageToOpenAi(msg);
            if (converted is List<Dictionary<string, object>> expanded)
            {
                foreach (var em in expanded)
                    messagesWithSystem.Add(em);
            }
            else
            {
                messagesWithSystem.Add(converted);
            }
        }

        // Each ToolDefinition becomes a function tool whose parameters are its InputSchema.
        var toolsForOpenAi = tools.Select(t => new
        {
            type = "function",
            function = new { name = t.Name, description = t.Description, parameters = t.InputSchema }
        }).ToList<object>();

        return ParseToolResponse(await SendChatCompletionAsync(messagesWithSystem, toolsForOpenAi, ct));
    }

    /// <summary>
    /// Prices by CurrentModel's registry entry; a model missing from the registry costs 0.
    /// </summary>
    public decimal CalculateCost(int inputTokens, int outputTokens)
    {
        var model = AiModelRegistry.GetModel(CurrentModel);
        return model?.CalculateCost(inputTokens, outputTokens) ?? 0m;
    }

    // ─── メッセージ変換 ───

    private static object ConvertMessageToOpenAi(object msg)
    {
        // Anything that is not a string-keyed dictionary with a string role is returned untouched.
        if (msg is not Dictionary<string, object> dict) return msg;
        if (!dict.TryGetValue("role", out var roleObj) || roleObj is not string roleStr) return msg;

        // An assistant block list is rebuilt only when it has at least one tool_use block: text
        // blocks are joined with newlines into content and each tool_use becomes a function entry
        // in tool_calls. Without tool calls it falls through and is sent as given.
        if (roleStr == "assistant" && dict.TryGetValue("content", out var content))
        {
            if (content is IEnumerable<object> blocks)
            {
                var textParts = new List<string>();
                var toolCalls = new List<object>();

                foreach (var block in blocks)
                {
                    if (block is not Dictionary<string, object> b)
                        continue;
                    if (b.TryGetValue("type", out var typeObj) &&
                        typeObj is string typeStr)
                    {
                        if (typeStr == "text" && b.TryGetValue("text", out var txtObj))
                        {
                            var txt = txtObj?.ToString();
                            if (!string.IsNullOrEmpty(txt)) textParts.Add(txt);
                        }
                        else if (typeStr == "tool_use")
                        {
                            var toolId = b.TryGetValue("id", out var idObj) ? idObj?.ToString() : "";
                            var toolName = b.TryGetValue("name", out var nameObj) ? nameObj?.ToString() : "";
                            var inputVal = b.TryGetValue("input", out var inputObj) ? inputObj : null;
                            // Only a JsonElement input keeps its raw JSON as the arguments string;
                            // any other type, or a missing input, is sent as "{}".
                            var argsJson = inputVal is JsonElement je ? je.GetRawText() : "{}";

                            toolCalls.Add(new Dictionary<string, object>
                            {
                                ["id"] = toolId ?? "",
                                ["type"] = "function",
                                ["function"] = new Dictionary<string, object> { ["name"] = toolName ?? "", ["arguments"] = argsJson }
                            });
                        }
                    }
                }

                if (toolCalls.Count > 0)
                {
                    var openAiMsg = new Dictionary<string, object> { ["role"] = "assistant" };
                    if (textParts.Count > 0)
                        openAiMsg["content"] = string.Join("\n", textParts);
                    openAiMsg["tool_calls"] = toolCalls;
                    return openAiMsg;
                }
            }
        }

        // Each tool_result block becomes its own role "tool" message keyed by tool_use_id; when at
        // least one exists, other block types in the same message are dropped.
        if (roleStr == "user" && dict.TryGetValue("content", out var userContent))
        {
            if (userContent is IEnumerable<object> blocks)
            {
                var result = new List<Dictionary<string, object>>();
                foreach (var block in blocks)
                {
                    if (block is not IDictionary<string, object> b)
                        continue;
                    if (b.TryGetValue("type", out var typeObj) &&
                        typeObj is string typeStr && typeStr == "tool_result")
                    {
                        var toolCallId = b.TryGetValue("tool_use_id", out var tid) ? tid?.ToString() : "";
                        // Content is converted with ToString, so a non-string content value is
                        // sent as its ToString text.
                        var contentStr = b.TryGetValue("content", out var cObj) ? cObj?.ToString() : "";
                        result.Add(new Dictionary<string, object>
                        {
                            ["role"] = "tool",
                            ["tool_call_id"] = toolCallId ?? "",
                            ["content"] = contentStr ?? ""
                        });
                    }
                }
                // One result is returned as a single dictionary and two or more as a list that
                // SendWithToolsAsync expands; with none, the original message is returned below.
                if (result.Count > 0) return result.Count == 1 ? result[0] : result;
            }
        }

        return msg;
    }

    // ─── 内部ヘルパー ───

    private void EnsureConfigured()
    {
        // Runs before any request is built, so a missing key fails with InvalidOperationException
        // instead of an HTTP error.
        if (string.IsNullOrEmpty(_apiKey))
            throw new InvalidOperationException("APIキーが設定されていません。設定画面からOpenAI APIキーを入力してください。");
    }

    private async Task<string> SendChatCompletionAsync(
        List<object> messages,
        List<object>? tools,
        CancellationToken ct)
    {
        var requestBody = new Dictionary<string, object> { ["model"] = CurrentModel, ["messages"] = messages };
        // The tools field is added only when non-empty, so plain chat requests carry none.
        if (tools is { Count: > 0 }) requestBody["tools"] = tools;

        var json = JsonSerializer.Serialize(requestBody, JsonOptions.IgnoreNull);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        var url = $"{_baseUrl}/chat/completions";

        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Content = content;
        // The key is set per request rather than on the shared client, so that instances holding
        // different keys can share it.
        request.Headers.Add("Authorization", $"Bearer {_apiKey}");

        HttpResponseMessage response;
        try
        {
            // A TaskCanceledException while the caller's token is not cancelled comes from the
            // client timeout and is rethrown as HttpRequestException; caller cancellation
            // propagates unchanged.
            response = await SharedHttpClient.SendAsync(request, ct);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new HttpRequestException("OpenAI API へのリクエストがタイムアウトしました。");
        }
        // The body is read before the status check so that an error response's message can be
        // included.
        var responseBody = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            // Starts with only the status code, e.g. "(429)"; if the body parses as JSON with
            // error.message, that text is appended. Parse failures are swallowed and the bare code
            // message is thrown.
            var errorMsg = $"OpenAI API エラー ({(int)response.StatusCode})";
            try
            {
                using var doc = JsonDocument.Parse(responseBody);
                if (doc.RootElement.TryGetProperty("error", out var error) &&
                    error.TryGetProperty("message", out var msg))
                    errorMsg = $"OpenAI API エラー ({(int)response.StatusCode}): {msg.GetString()}";
            }
            catch { }
            throw new HttpRequestException(errorMsg);
        }

        return responseBody;
    }

    private static string ExtractContent(string responseBody)
    {
        // Returns the first choice's message content. No choices, or content that is missing or
        // non-string as in a tool-call-only reply, yields the empty-reply placeholder; any parsing
        // error yields the parse-failure text instead of throwing.
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            var choices = doc.RootElement.GetProperty("choices");
            if (choices.GetArrayLength() == 0) return "(空の応答)";

            var msg = choices[0].GetProperty("message");
            if (msg.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String)
                return content.GetString() ?? "(空の応答)";

            return "(空の応答)";
        }
        catch (Exception) { return "(応答の解析に失敗しました)"; }
    }

    // ─── Tool Use レスポンス解析 ───

    private static AiToolResponse ParseToolResponse(string responseBody)
    {
        // Unlike ExtractContent, malformed JSON or a missing choices or message property throws
        // here.
        using var doc = JsonDocument.Parse(responseBody);
        var root = doc.RootElement;
        var result = new AiToolResponse();

        // Token counts keep their initial values when usage or either field is absent.
        if (root.TryGetProperty("usage", out var usage))
        {
            if (usage.TryGetProperty("prompt_tokens", out var pt)) result.InputTokens = pt.GetInt32();
            if (usage.TryGetProperty("completion_tokens", out var ct)) result.OutputTokens = ct.GetInt32();
        }

        var choices = root.GetProperty("choices");
        if (choices.GetArrayLength() == 0) return result;

        var choice = choices[0];
        var finishReason = choice.TryGetProperty("finish_reason", out var fr) ? fr.GetString() : "";
        var messageElement = choice.GetProperty("message");

        // "tool_calls" maps to "tool_use"; every other finish_reason, including a missing one,
        // maps to "end_turn".
        result.StopReason = finishReason == "tool_calls" ? "tool_use" : "end_turn";

        if (messageElement.TryGetProperty("content", out var contentElement) &&
            contentElement.ValueKind == JsonValueKind.String)
        {
            var textContent = contentElement.GetString();
            // Empty or null text adds no block, so a tool-only reply holds only tool_use blocks.
            if (!string.IsNullOrEmpty(textContent))
                result.Content.Add(new ContentBlock { Type = "text", Text = textContent });
        }

        if (messageElement.TryGetProperty("tool_calls", out var toolCalls))
        {
            foreach (var tc in toolCalls.EnumerateArray())
            {
                var function = tc.GetProperty("function");
                var argumentsStr = function.TryGetProperty("arguments", out var argsEl) ? argsEl.GetString() : "{}";
                if (argumentsStr == null) argumentsStr = "{}";
                // The arguments string must be valid JSON or Parse throws. The root is cloned
                // because the JsonDocument is disposed at the end of each iteration.
                using var argsDoc = JsonDocument.Parse(argumentsStr);

                // A tool call without an id gets a fresh GUID, so later tool_result blocks still
                // have an id to refer to; a missing function name throws.
                result.Content.Add(new ContentBlock
                {
                    Type = "tool_use",
                    Id = tc.TryGetProperty("id", out var id) ? id.GetString() : Guid.NewGuid().ToString(),
                    Name = function.GetProperty("name").GetString(),
                    Input = argsDoc.RootElement.Clone()
                });
            }
        }

        return result;
    }
}
