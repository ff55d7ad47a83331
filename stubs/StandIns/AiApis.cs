// Stand-in for the Anthropic Messages, OpenAI Chat Completions and Gemini generateContent APIs.
// An LLM cannot be rebuilt: the answer echoes the last user text, answers a tool result with its
// content, and returns a tool call when tools are offered and the text names one (with optional
// JSON arguments). Token counts are computed from the text. Keys are checked for the provider's
// prefix, and a missing or malformed key gets the API's own 401 error shape.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIns;

public static class AiApis
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/messages", Anthropic);
        app.MapPost("/v1/chat/completions", OpenAi);
        app.MapPost("/v1beta/models/{modelAction}", (HttpRequest request, string modelAction)
            => modelAction.EndsWith(":predict") ? ImageApis.Imagen(request) : Gemini(request, modelAction));
    }

    /// <summary>What the stand-in model answers: text, or one tool call.</summary>
    private sealed record Reply(string? Text, string? ToolName, JsonObject? ToolInput);

    private static async Task<IResult> Anthropic(HttpRequest request)
    {
        if (!HasKey(request.Headers["x-api-key"], "sk-ant-"))
            return Results.Json(new { type = "error", error = new { type = "authentication_error", message = "invalid x-api-key" } }, statusCode: 401);
        var body = await ReadBody(request);
        if (body["max_tokens"] is null || request.Headers["anthropic-version"].Count == 0)
            return Results.Json(new { type = "error", error = new { type = "invalid_request_error", message = "max_tokens and anthropic-version are required" } }, statusCode: 400);

        var messages = body["messages"]!.AsArray();
        var last = messages[^1]!;
        var toolResult = Blocks(last["content"]).FirstOrDefault(b => (string?)b["type"] == "tool_result");
        var tools = Names(body["tools"], t => t["name"]);
        var reply = toolResult is not null
            ? new Reply("Tool result: " + TextOf(toolResult["content"]), null, null)
            : Answer(TextOf(last["content"]), tools);

        var content = new JsonArray();
        if (reply.Text is not null) content.Add(new JsonObject { ["type"] = "text", ["text"] = reply.Text });
        if (reply.ToolName is not null)
            content.Add(new JsonObject { ["type"] = "tool_use", ["id"] = "toolu_" + Guid.NewGuid().ToString("N")[..12], ["name"] = reply.ToolName, ["input"] = reply.ToolInput });
        return Results.Json(new
        {
            id = "msg_" + Guid.NewGuid().ToString("N")[..12],
            type = "message",
            role = "assistant",
            model = (string?)body["model"],
            content,
            stop_reason = reply.ToolName is null ? "end_turn" : "tool_use",
            usage = new { input_tokens = Tokens((string?)body["system"]) + Tokens(messages.ToJsonString()), output_tokens = Tokens(content.ToJsonString()) },
        });
    }

    private static async Task<IResult> OpenAi(HttpRequest request)
    {
        var auth = request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ") || !HasKey(auth["Bearer ".Length..], "sk-"))
            return Results.Json(new { error = new { message = "Incorrect API key provided.", type = "invalid_request_error", param = (string?)null, code = "invalid_api_key" } }, statusCode: 401);
        var body = await ReadBody(request);

        var messages = body["messages"]!.AsArray();
        var last = messages[^1]!;
        var tools = Names(body["tools"], t => t["function"]?["name"]);
        var reply = (string?)last["role"] == "tool"
            ? new Reply("Tool result: " + (string?)last["content"], null, null)
            : Answer(TextOf(last["content"]), tools);

        var message = new JsonObject { ["role"] = "assistant", ["content"] = reply.Text };
        if (reply.ToolName is not null)
            message["tool_calls"] = new JsonArray(new JsonObject
            {
                ["id"] = "call_" + Guid.NewGuid().ToString("N")[..12],
                ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = reply.ToolName, ["arguments"] = reply.ToolInput!.ToJsonString() },
            });
        int prompt = Tokens(messages.ToJsonString()), completion = Tokens(message.ToJsonString());
        return Results.Json(new
        {
            id = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12],
            @object = "chat.completion",
            model = (string?)body["model"],
            choices = new[] { new { index = 0, message, finish_reason = reply.ToolName is null ? "stop" : "tool_calls" } },
            usage = new { prompt_tokens = prompt, completion_tokens = completion, total_tokens = prompt + completion },
        });
    }

    private static async Task<IResult> Gemini(HttpRequest request, string modelAction)
    {
        if (!modelAction.EndsWith(":generateContent")) return Results.NotFound();
        var key = request.Query["key"].ToString();
        if (key.Length == 0) key = request.Headers["x-goog-api-key"].ToString();
        if (!HasKey(key, "AIza"))
            return Results.Json(new { error = new { code = 401, message = "Request had invalid authentication credentials.", status = "UNAUTHENTICATED" } }, statusCode: 401);
        var body = await ReadBody(request);

        var contents = body["contents"]!.AsArray();
        var parts = contents[^1]!["parts"]!.AsArray();
        var functionResponse = parts.FirstOrDefault(p => p?["functionResponse"] is not null)?["functionResponse"];
        var tools = Names(body["tools"]?[0]?["functionDeclarations"], t => t["name"]);
        var reply = functionResponse is not null
            ? new Reply("Tool result: " + TextOf(functionResponse["response"]?["result"]), null, null)
            : Answer(string.Join("\n", parts.Select(p => (string?)p?["text"]).Where(t => t is not null)), tools);

        var replyParts = new JsonArray();
        if (reply.Text is not null) replyParts.Add(new JsonObject { ["text"] = reply.Text });
        if (reply.ToolName is not null)
            replyParts.Add(new JsonObject { ["functionCall"] = new JsonObject { ["name"] = reply.ToolName, ["args"] = reply.ToolInput } });
        int prompt = Tokens((string?)body["systemInstruction"]?.ToJsonString()) + Tokens(contents.ToJsonString());
        int candidates = Tokens(replyParts.ToJsonString());
        return Results.Json(new
        {
            candidates = new[] { new { content = new { role = "model", parts = replyParts }, finishReason = "STOP" } },
            usageMetadata = new { promptTokenCount = prompt, candidatesTokenCount = candidates, totalTokenCount = prompt + candidates },
        });
    }

    /// <summary>
    /// A tool call when an offered tool is named in the text (arguments: the JSON object in the
    /// text, or none); otherwise an echo of the text.
    /// </summary>
    private static Reply Answer(string userText, IReadOnlyList<string> tools)
    {
        var tool = tools.FirstOrDefault(userText.Contains);
        if (tool is null) return new Reply("Echo: " + userText, null, null);

        JsonObject input = [];
        int start = userText.IndexOf('{'), end = userText.LastIndexOf('}');
        if (start >= 0 && end > start)
        {
            try { input = JsonNode.Parse(userText[start..(end + 1)]) as JsonObject ?? []; }
            catch (JsonException) { }
        }
        return new Reply(null, tool, input);
    }

    private static bool HasKey(string? key, string prefix) => key is not null && key.StartsWith(prefix) && key.Length > prefix.Length;

    private static async Task<JsonObject> ReadBody(HttpRequest request)
        => (await JsonNode.ParseAsync(request.Body))!.AsObject();

    private static IEnumerable<JsonNode> Blocks(JsonNode? content)
        => content is JsonArray array ? array.OfType<JsonNode>() : [];

    /// <summary>A string, or the text of its text blocks.</summary>
    private static string TextOf(JsonNode? content) => content switch
    {
        JsonValue value => value.ToString(),
        JsonArray => string.Join("\n", Blocks(content).Where(b => (string?)b["type"] == "text").Select(b => (string?)b["text"])),
        null => "",
        _ => content.ToJsonString(),
    };

    private static List<string> Names(JsonNode? tools, Func<JsonNode, JsonNode?> name)
        => tools is JsonArray array ? array.OfType<JsonNode>().Select(t => (string?)name(t)).OfType<string>().ToList() : [];

    /// <summary>About four characters a token.</summary>
    private static int Tokens(string? text) => string.IsNullOrEmpty(text) ? 0 : (text.Length + 3) / 4;
}
