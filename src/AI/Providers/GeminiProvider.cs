/*
 * Talks to the Gemini generateContent REST endpoint through one static HttpClient that every
 * instance shares. Each public send method checks for an API key, builds a "contents" list of
 * role/parts objects and passes it to SendGenerateContentAsync. That method adds the system
 * instruction, tools and output limit, posts the request, and either returns the raw JSON body or
 * throws HttpRequestException. Plain text calls reduce the body with ExtractText. The tool path
 * first rewrites Claude/OpenAI-style messages with ConvertAllMessagesToGemini and then maps the
 * reply back into tool_use blocks. The API key and CurrentModel are per-instance state, and every
 * request reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeNo.AI.Providers;

/// <summary>Google Gemini プロバイダー。</summary>
public sealed class GeminiProvider : IAiProvider
{
    /// <summary>
    /// Read once, when the type is initialized, so changing the environment variable later has no
    /// effect on this process.
    /// </summary>
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("GEMINI_BASE_URL") ?? "https://generativelanguage.googleapis.com/v1beta";
    /// <summary>
    /// One client is shared by all instances, and its 3-minute limit applies to every request;
    /// SendGenerateContentAsync turns a timeout into HttpRequestException.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new() { Timeout = TimeSpan.FromMinutes(3) };

    private string? _apiKey;
    /// <summary>
    /// Goes into the request URL as-is and is also the key for registry lookups of the output limit
    /// and cost, so ids missing from the registry still work but get defaults.
    /// </summary>
    public string CurrentModel { get; set; } = "gemini-2.5-flash";

    public AiProviderType ProviderType => AiProviderType.Gemini;
    /// <summary>
    /// Only checks that a key is present; whether it is valid shows up only when a request fails.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(_apiKey);

    public IReadOnlyList<AiModelEntry> AvailableModels => AiModelRegistry.GetModelEntries(AiProviderType.Gemini);

    public void SetApiKey(string apiKey) => _apiKey = apiKey;

    /// <summary>
    /// An out-of-range index is ignored and leaves CurrentModel unchanged; with 3 registered
    /// models, both -1 and 3 do nothing.
    /// </summary>
    public void SetModelByIndex(int index)
    {
        if (index >= 0 && index < AvailableModels.Count)
            CurrentModel = AvailableModels[index].Id;
    }

    public async Task<string> SendMessageAsync(string userMessage, string? systemPrompt = null, CancellationToken ct = default)
    {
        EnsureConfigured();
        var contents = new List<object> { new { role = "user", parts = new[] { new { text = userMessage } } } };
        var body = await SendGenerateContentAsync(contents, systemPrompt, null, ct);
        return ExtractText(body);
    }

    public async Task<string> SendChatAsync(List<AiMessage> chatHistory, string userMessage, string? systemPrompt = null, CancellationToken ct = default)
    {
        EnsureConfigured();
        var contents = new List<object>();
        foreach (var msg in chatHistory)
        {
            // System messages are dropped because the system prompt travels separately as
            // systemInstruction; every role other than User becomes "model".
            if (msg.Role == AiMessageRole.System) continue;
            contents.Add(new { role = msg.Role == AiMessageRole.User ? "user" : "model", parts = new[] { new { text = msg.Content } } });
        }
        // The new message is always appended last, so the request ends with a user turn.
        contents.Add(new { role = "user", parts = new[] { new { text = userMessage } } });
        var body = await SendGenerateContentAsync(contents, systemPrompt, null, ct);
        return ExtractText(body);
    }

    public async Task<AiToolResponse> SendWithToolsAsync(
        List<object> messages, List<ToolDefinition> tools, string? systemPrompt = null, string? toolChoice = null, CancellationToken ct = default)
    {
        EnsureConfigured();

        // messages は Claude/OpenAI 形式で渡ってくるため Gemini 形式に変換する
        var contents = ConvertAllMessagesToGemini(messages);

        // All tools go into one tools entry as functionDeclarations, with InputSchema passed
        // through as parameters; with no tools the field is left out, and toolChoice is not used
        // here.
        object? geminiTools = tools.Count > 0
            ? new[] { new { functionDeclarations = tools.Select(t => new { name = t.Name, description = t.Description, parameters = t.InputSchema }).ToArray() } }
            : null;

        var body = await SendGenerateContentAsync(contents, systemPrompt, geminiTools, ct);
        return ParseToolResponse(body);
    }

    /// <summary>
    /// An unregistered model costs 0, because there is no fallback calculation here.
    /// </summary>
    public decimal CalculateCost(int inputTokens, int outputTokens)
        => AiModelRegistry.GetModel(CurrentModel)?.CalculateCost(inputTokens, outputTokens) ?? 0m;

    // ---- Claude/OpenAI 形式 → Gemini 形式変換 ----
    private static List<object> ConvertAllMessagesToGemini(List<object> messages)
    {
        // 第1パス: tool_use の id → name 対応表を構築（functionResponse の name 補正用）
        var toolUseNames = new Dictionary<string, string>();
        // Only Dictionary<string, object> messages whose content is a sequence are scanned; if an
        // id appears twice, the later name wins.
        foreach (var msg in messages)
        {
            if (msg is not Dictionary<string, object> dict || !dict.TryGetValue("content", out var cObj)) continue;
            if (cObj is not IEnumerable<object> ie) continue;
            foreach (var block in ie)
            {
                var d = block as IDictionary<string, object>;
                if (d == null) continue;
                var type = d.TryGetValue("type", out var tv) ? tv as string : null;
                if (type == "tool_use")
                {
                    var id = d.TryGetValue("id", out var iv) ? iv?.ToString() : null;
                    var n = d.TryGetValue("name", out var nv) ? nv?.ToString() : null;
                    if (id != null && n != null) toolUseNames[id] = n;
                }
            }
        }

        // Second pass: each input message yields exactly one output entry, in the same order.
        var result = new List<object>();
        foreach (var msg in messages)
        {
            // Messages that are not this dictionary type, have no role, or already have parts
            // (already in Gemini shape) pass through unchanged.
            if (msg is not Dictionary<string, object> dict) { result.Add(msg); continue; }
            var role = dict.TryGetValue("role", out var rv) ? rv as string : null;
            if (role == null) { result.Add(msg); continue; }
            if (dict.ContainsKey("parts")) { result.Add(msg); continue; }

            // Only "assistant" maps to "model"; every other role, including "tool", becomes
            // "user".
            var geminiRole = role == "assistant" ? "model" : "user";

            if (dict.TryGetValue("content", out var contentObj))
            {
                // Plain string content becomes a single text part.
                if (contentObj is string textContent)
                {
                    result.Add(new Dictionary<string, object>
                    {
                        ["role"] = geminiRole,
                        ["parts"] = new List<object> { new Dictionary<string, object> { ["text"] = textContent } },
                    });
                    continue;
                }

                if (contentObj is IEnumerable<object> ie)
                {
                    var parts = new List<object>();
                    foreach (var block in ie)
                    {
                        var d = block as IDictionary<string, object>;
                        if (d == null) continue;
                        var type = d.TryGetValue("type", out var tv) ? tv as string : null;

                        // Blocks of any other type, and text blocks with no text key, add no part.
                        if (type == "text" && d.TryGetValue("text", out var textVal))
                            parts.Add(new Dictionary<string, object> { ["text"] = textVal?.ToString() ?? "" });
                        else if (type == "tool_use")
                        {
                            // The block's id is not carried into the functionCall part; the
                            // first-pass id→name table is what lets the matching tool_result
                            // recover the name.
                            var name = d.TryGetValue("name", out var nv) ? nv?.ToString() : "";
                            var input = d.TryGetValue("input", out var iv) ? iv : null;
                            Dictionary<string, object> args;
                            // Only JsonElement input is turned into args; input of any other type,
                            // such as a dictionary, sends an empty args object.
                            if (input is JsonElement jsonEl)
                                args = JsonSerializer.Deserialize<Dictionary<string, object>>(jsonEl.GetRawText()) ?? new Dictionary<string, object>();
                            else
                                args = new Dictionary<string, object>();
                            parts.Add(new Dictionary<string, object>
                            {
                                ["functionCall"] = new Dictionary<string, object> { ["name"] = name ?? "", ["args"] = args },
                            });
                        }
                        else if (type == "tool_result")
                        {
                            var toolUseId = d.TryGetValue("tool_use_id", out var tuid) ? tuid?.ToString() : "";
                            // Content is converted with ToString, so structured content is not
                            // serialized as JSON.
                            var resultContent = d.TryGetValue("content", out var rc) ? rc?.ToString() : "";
                            // If the tool_use_id was never seen in the first pass, the id itself
                            // is used as the function name.
                            var functionName = toolUseId != null && toolUseNames.TryGetValue(toolUseId, out var fn) ? fn : (toolUseId ?? "");
                            parts.Add(new Dictionary<string, object>
                            {
                                ["functionResponse"] = new Dictionary<string, object>
                                {
                                    ["name"] = functionName,
                                    ["response"] = new Dictionary<string, object> { ["result"] = resultContent ?? "" },
                                },
                            });
                        }
                    }
                    // If no block produced a part, execution falls through and the original
                    // message is added unchanged.
                    if (parts.Count > 0)
                    {
                        result.Add(new Dictionary<string, object> { ["role"] = geminiRole, ["parts"] = parts });
                        continue;
                    }
                }
            }

            // Also reached when content is missing or is neither a string nor a sequence.
            result.Add(msg);
        }
        return result;
    }

    private void EnsureConfigured()
    {
        // Thrown before any request is built, so no network call is made without a key.
        if (string.IsNullOrEmpty(_apiKey))
            throw new InvalidOperationException("APIキーが設定されていません。設定画面からGemini APIキーを入力してください。");
    }

    private async Task<string> SendGenerateContentAsync(object contents, string? systemPrompt, object? tools, CancellationToken ct)
    {
        var body = new Dictionary<string, object?> { ["contents"] = contents };
        if (!string.IsNullOrEmpty(systemPrompt))
            body["systemInstruction"] = new { parts = new[] { new { text = systemPrompt } } };
        if (tools != null)
            body["tools"] = tools;
        // The registry's MaxOutputTokens is used when it is positive; otherwise the limit is 8192,
        // for example for an unregistered model or an entry with 0.
        var maxOut = AiModelRegistry.GetModel(CurrentModel)?.MaxOutputTokens ?? 0;
        body["generationConfig"] = new { maxOutputTokens = maxOut > 0 ? maxOut : 8192 };

        using var content = new StringContent(JsonSerializer.Serialize(body, JsonOptions.IgnoreNull), Encoding.UTF8, "application/json");
        // The key goes in the query string rather than a header, and the model id is inserted
        // without escaping.
        var url = $"{BaseUrl}/models/{CurrentModel}:generateContent?key={_apiKey}";
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };

        HttpResponseMessage response;
        try
        {
            response = await SharedHttpClient.SendAsync(request, ct);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation while the caller's token is not cancelled comes from the HttpClient
            // timeout; cancellation requested by the caller propagates unchanged.
            throw new HttpRequestException("Gemini API へのリクエストがタイムアウトしました。");
        }

        // The body is read before the status check so that an error reply's text can be used in
        // the exception.
        var responseBody = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // The default message carries only the status code; if the body is JSON with
            // error.message, that text is appended, and any parse failure keeps the default.
            var msg = $"Gemini API エラー ({(int)response.StatusCode})";
            try
            {
                using var doc = JsonDocument.Parse(responseBody);
                if (doc.RootElement.TryGetProperty("error", out var err) && err.TryGetProperty("message", out var em))
                    msg = $"Gemini API エラー ({(int)response.StatusCode}): " + em.GetString();
            }
            catch { /* 既定メッセージ */ }
            throw new HttpRequestException(msg);
        }
        return responseBody;
    }

    /// <summary>
    /// Joins the text of every text part of the first candidate with newlines and ignores other
    /// parts; it never throws, and returns placeholder text on an empty reply or a missing
    /// property, such as a candidate without content.
    /// </summary>
    private static string ExtractText(string responseBody)
    {
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;
            var candidates = root.GetProperty("candidates");
            if (candidates.GetArrayLength() == 0) return "(空の応答)";
            var content = candidates[0].GetProperty("content");
            var parts = content.GetProperty("parts");
            var sb = new StringBuilder();
            foreach (var part in parts.EnumerateArray())
            {
                if (part.TryGetProperty("text", out var t))
                {
                    if (sb.Length > 0) sb.AppendLine();
                    sb.Append(t.GetString());
                }
            }
            return sb.Length > 0 ? sb.ToString() : "(空の応答)";
        }
        catch (Exception)
        {
            return "(応答の解析に失敗しました)";
        }
    }

    /// <summary>
    /// Unlike ExtractText this is not wrapped in try, so malformed JSON or a missing candidates
    /// array throws to the caller.
    /// </summary>
    private static AiToolResponse ParseToolResponse(string responseBody)
    {
        using var doc = JsonDocument.Parse(responseBody);
        var root = doc.RootElement;
        var result = new AiToolResponse();

        // Token counts stay at their defaults when usageMetadata or either field is absent.
        if (root.TryGetProperty("usageMetadata", out var usage))
        {
            if (usage.TryGetProperty("promptTokenCount", out var p)) result.InputTokens = p.GetInt32();
            if (usage.TryGetProperty("candidatesTokenCount", out var c)) result.OutputTokens = c.GetInt32();
        }

        var candidates = root.GetProperty("candidates");
        // An empty candidates list returns a result with no content and StopReason left unset.
        if (candidates.GetArrayLength() == 0) return result;

        // A candidate without content or parts (blocked output, token limit reached) is treated the
        // same way.
        if (!candidates[0].TryGetProperty("content", out var content) || !content.TryGetProperty("parts", out var parts))
            return result;
        var hasToolCall = false;

        foreach (var part in parts.EnumerateArray())
        {
            if (part.TryGetProperty("text", out var textProp))
            {
                result.Content.Add(new ContentBlock { Type = "text", Text = textProp.GetString() });
            }
            else if (part.TryGetProperty("functionCall", out var fc))
            {
                hasToolCall = true;
                // Clone detaches args from doc, which is disposed when the method returns; a call
                // without args gets an empty object.
                var args = fc.TryGetProperty("args", out var a) ? a.Clone() : JsonDocument.Parse("{}").RootElement;
                var name = fc.GetProperty("name").GetString();
                // The reply carries no call id here, so a new 8-character id is generated. A later
                // tool_result refers to the call by this id, and ConvertAllMessagesToGemini maps
                // it back to the name.
                result.Content.Add(new ContentBlock
                {
                    Type = "tool_use",
                    Id = Guid.NewGuid().ToString("N")[..8],
                    Name = name,
                    Input = args,
                });
            }
        }

        // Decided only by whether any functionCall part was seen; the candidate's finish reason is
        // not read.
        result.StopReason = hasToolCall ? "tool_use" : "end_turn";
        return result;
    }
}
