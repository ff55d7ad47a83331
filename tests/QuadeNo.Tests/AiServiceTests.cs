using System.Text.Json;
using QuadeNo.AI;
using QuadeNo.AI.Providers;

namespace QuadeNo.Tests;

public class AiServiceTests
{
    [Fact]
    public void TheSavedSettingsPickAndConfigureTheProvider()
    {
        var config = new AiProviderConfig { Provider = "OpenAI", ModelId = "gpt-4o-mini" };
        config.SetApiKey(AiProviderType.OpenAi, "sk-test");
        config.SetApiKey(AiProviderType.Gemini, "AIza-test");
        config.Save("SVC1");

        using var service = new AiService("SVC1");
        Assert.IsType<OpenAiProvider>(service.Provider);
        Assert.True(service.IsConfigured);
        Assert.Equal("GPT-4o Mini", service.CurrentModelInfo!.Label);

        service.SetModel(AiPersona.FindById("megumi")!.ModelId);
        Assert.IsType<OpenAiProvider>(service.Provider);
        Assert.Equal("gpt-4o-mini", service.CurrentModel);

        service.SetModel("gemini-2.0-flash");
        Assert.IsType<GeminiProvider>(service.Provider);
        Assert.Equal("gemini-2.0-flash", service.CurrentModel);
        Assert.True(service.IsConfigured);
    }

    private sealed class PriceTool : IToolExecutor
    {
        public List<string> Inputs { get; } = [];

        public Task<ToolExecutionResult> ExecuteAsync(string toolName, JsonElement input, CancellationToken ct)
        {
            Inputs.Add(toolName + " " + input.GetRawText());
            return Task.FromResult(new ToolExecutionResult { Content = "4.50" });
        }
    }

    private sealed class Recorder : ISessionCallback
    {
        public List<string> Events { get; } = [];
        public void OnToolExecuting(string toolName) => Events.Add("executing " + toolName);
        public void OnToolExecuted(string toolName, bool isError) => Events.Add($"executed {toolName} {isError}");
        public void OnIterationCompleted(int current, int max) => Events.Add($"iteration {current}/{max}");
        public void OnMemoryExtracted(IReadOnlyList<MemoryEntry> entries) => Events.Add("memory " + string.Join(",", entries.Select(e => e.Content)));
    }

    private static AiService ClaudeService(string productCode)
    {
        var config = new AiProviderConfig();
        config.SetApiKey(AiProviderType.Claude, "sk-ant-test");
        config.Save(productCode);
        return new AiService(productCode);
    }

    [Fact]
    public async Task ASessionGivesAPlainReply()
    {
        using var service = ClaudeService("SES1");
        var session = new AgenticSessionManager(service.Provider, new SessionOptions { SystemPrompt = "Be brief." });

        var response = await session.SendAsync("hello");
        Assert.Equal("Echo: hello", response.Text);
        Assert.Equal(1, response.Iterations);
        Assert.True(response.InputTokens > 0 && response.OutputTokens > 0);

        var second = await session.SendAsync("again");
        Assert.Equal("Echo: again", second.Text);
        Assert.True(second.InputTokens > response.InputTokens);
    }

    [Fact]
    public async Task AToolRoundTripReportsCallbacksIterationsAndTokens()
    {
        using var service = ClaudeService("SES2");
        var tool = new PriceTool();
        var recorder = new Recorder();
        var session = new AgenticSessionManager(service.Provider, new SessionOptions
        {
            Tools = [new ToolDefinition { Name = "lookup_price", Description = "Price", InputSchema = new() { ["type"] = "object" } }],
            ToolExecutor = tool,
            Callback = recorder,
        });

        var response = await session.SendAsync("lookup_price {\"item\":\"tea\"}");

        Assert.Equal("Tool result: 4.50", response.Text);
        Assert.Equal(["lookup_price {\"item\":\"tea\"}"], tool.Inputs);
        Assert.Equal(["executing lookup_price", "executed lookup_price False", "iteration 1/10", "iteration 2/10"], recorder.Events);
        Assert.Equal(2, response.Iterations);
        Assert.True(response.InputTokens > 0 && response.OutputTokens > 0);
    }

    [Fact]
    public async Task MemoryTagsAreTakenOutOfTheReplyAndKept()
    {
        using var service = ClaudeService("SES3");
        var cache = new AiMemoryHotCache();
        var recorder = new Recorder();
        var session = new AgenticSessionManager(service.Provider, new SessionOptions { MemoryHotCache = cache, Callback = recorder });

        var response = await session.SendAsync("Noted. <ai_memory>prefers tea</ai_memory>");

        Assert.Equal("Echo: Noted.", response.Text);
        Assert.Equal("prefers tea", Assert.Single(cache.Entries).Content);
        Assert.Contains("memory prefers tea", recorder.Events);
    }

    [Fact]
    public async Task NoKeyGivesTheErrorPath()
    {
        using var service = new AiService("SES4");
        Assert.False(service.IsConfigured);
        var session = new AgenticSessionManager(service.Provider, new SessionOptions());
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.SendAsync("hi"));
    }
}
