using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuadeNo.AI;

/// <summary>ツールを実行するホスト側の実装。</summary>
public interface IToolExecutor
{
    Task<ToolExecutionResult> ExecuteAsync(string toolName, JsonElement input, CancellationToken ct);
}

/// <summary>セッションの進行通知（スレッドプールから呼ばれることがある）。</summary>
public interface ISessionCallback
{
    void OnToolExecuting(string toolName);
    void OnToolExecuted(string toolName, bool isError);
    void OnIterationCompleted(int current, int max);
    void OnMemoryExtracted(IReadOnlyList<MemoryEntry> entries);
}

/// <summary>セッションの設定。</summary>
public class SessionOptions
{
    public string SystemPrompt { get; init; } = "";
    public List<ToolDefinition>? Tools { get; init; }
    public IToolExecutor? ToolExecutor { get; init; }
    public ISessionCallback? Callback { get; init; }
    public AiMemoryHotCache? MemoryHotCache { get; init; }
    /// <summary>"ja" / "en"。</summary>
    public string Locale { get; init; } = "ja";
}

/// <summary>SendAsync の結果。Iterations は API 呼び出し回数。</summary>
public class AgenticResponse
{
    public string Text { get; init; } = "";
    public int Iterations { get; init; }
    public int InputTokens { get; init; }
    public int OutputTokens { get; init; }
}

/// <summary>
/// 会話履歴を保持し、ツールの呼び出しと結果の返送を繰り返してプロバイダーと対話する。
/// </summary>
public class AgenticSessionManager
{
    /// <summary>1 回の SendAsync での API 呼び出しの上限。</summary>
    public const int MaxIterations = 10;

    private static readonly JsonElement s_emptyInput = JsonDocument.Parse("{}").RootElement;
    private static readonly Regex s_memoryTag = new(@"<ai_memory>([\s\S]*?)</ai_memory>", RegexOptions.Compiled);

    private readonly IAiProvider _provider;
    private readonly SessionOptions _options;
    private readonly List<AiMessage> _history = [];

    public AgenticSessionManager(IAiProvider provider, SessionOptions options)
    {
        _provider = provider;
        _options = options;
    }

    public async Task<AgenticResponse> SendAsync(string userMessage, CancellationToken ct = default)
    {
        _history.Add(new AiMessage { Role = AiMessageRole.User, Content = userMessage });
        var messages = _history
            .Select(m => (object)new Dictionary<string, object> { ["role"] = m.Role == AiMessageRole.User ? "user" : "assistant", ["content"] = m.Content })
            .ToList();
        var systemPrompt = BuildSystemPrompt();
        int iterations = 0, inputTokens = 0, outputTokens = 0;
        AiToolResponse response;

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            response = await _provider.SendWithToolsAsync(messages, _options.Tools ?? [], systemPrompt, null, ct);
            iterations++;
            inputTokens += response.InputTokens;
            outputTokens += response.OutputTokens;

            var toolUses = response.Content.Where(b => b.Type == "tool_use").ToList();
            bool runTools = response.StopReason == "tool_use" && toolUses.Count > 0
                && _options.ToolExecutor != null && iterations < MaxIterations;
            if (runTools)
            {
                messages.Add(new Dictionary<string, object> { ["role"] = "assistant", ["content"] = response.Content.Select(ToBlock).ToList() });
                var results = new List<object>();
                foreach (var use in toolUses)
                {
                    _options.Callback?.OnToolExecuting(use.Name ?? "");
                    var input = use.Input ?? s_emptyInput;
                    var result = await _options.ToolExecutor!.ExecuteAsync(use.Name ?? "", input, ct);
                    _options.Callback?.OnToolExecuted(use.Name ?? "", result.IsError);
                    results.Add(new Dictionary<string, object>
                    {
                        ["type"] = "tool_result", ["tool_use_id"] = use.Id ?? "", ["content"] = result.Content, ["is_error"] = result.IsError,
                    });
                }
                messages.Add(new Dictionary<string, object> { ["role"] = "user", ["content"] = results });
            }
            _options.Callback?.OnIterationCompleted(iterations, MaxIterations);
            if (!runTools) break;
        }

        var text = string.Join("\n", response.Content.Where(b => b.Type == "text" && !string.IsNullOrEmpty(b.Text)).Select(b => b.Text));
        var memory = ExtractMemories(text);
        if (memory.ExtractedEntries.Count > 0)
        {
            foreach (var entry in memory.ExtractedEntries) _options.MemoryHotCache?.Add(entry);
            _options.Callback?.OnMemoryExtracted(memory.ExtractedEntries);
        }
        _history.Add(new AiMessage { Role = AiMessageRole.Assistant, Content = memory.CleanText });

        return new AgenticResponse { Text = memory.CleanText, Iterations = iterations, InputTokens = inputTokens, OutputTokens = outputTokens };
    }

    public void ClearHistory() => _history.Clear();

    /// <summary>応答から &lt;ai_memory&gt; タグを取り除き、その中身を記憶として取り出す。</summary>
    internal static MemoryExtractionResult ExtractMemories(string text) => new()
    {
        CleanText = s_memoryTag.Replace(text, "").Trim(),
        ExtractedEntries = s_memoryTag.Matches(text)
            .Select(m => m.Groups[1].Value.Trim())
            .Where(c => c.Length > 0)
            .Select(c => new MemoryEntry { Content = c })
            .ToList(),
    };

    private string BuildSystemPrompt()
    {
        bool isEn = _options.Locale == "en";
        var sb = new StringBuilder(_options.SystemPrompt);
        sb.Append("\n\n").Append(isEn
            ? "When the user tells you something worth remembering for later conversations, write it once as <ai_memory>the fact</ai_memory> in your reply."
            : "ユーザーが今後の会話でも覚えておくべき情報を伝えたときは、応答の中に <ai_memory>その内容</ai_memory> の形で一度だけ書いてください。");
        var entries = _options.MemoryHotCache?.Entries ?? [];
        if (entries.Count > 0)
        {
            sb.Append("\n\n").Append(isEn ? "## What you remember about the user" : "## ユーザーについて記憶している情報");
            foreach (var entry in entries) sb.Append("\n- ").Append(entry.Content);
        }
        return sb.ToString();
    }

    private static object ToBlock(ContentBlock block) => block.Type == "tool_use"
        ? new Dictionary<string, object> { ["type"] = "tool_use", ["id"] = block.Id ?? "", ["name"] = block.Name ?? "", ["input"] = block.Input ?? s_emptyInput }
        : new Dictionary<string, object> { ["type"] = "text", ["text"] = block.Text ?? "" };
}
