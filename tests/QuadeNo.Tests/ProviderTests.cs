using System.Text.Json;
using QuadeNo.AI;
using QuadeNo.AI.Providers;

namespace QuadeNo.Tests;

public class ProviderTests
{
    public static TheoryData<AiProviderType> Providers => [AiProviderType.Claude, AiProviderType.OpenAi, AiProviderType.Gemini];

    internal static IAiProvider Create(AiProviderType type, string? key = null)
    {
        IAiProvider provider = type switch
        {
            AiProviderType.Claude => new ClaudeProvider(),
            AiProviderType.OpenAi => new OpenAiProvider(),
            _ => new GeminiProvider(),
        };
        provider.SetApiKey(key ?? ValidKey(type));
        return provider;
    }

    internal static string ValidKey(AiProviderType type) => type switch
    {
        AiProviderType.Claude => "sk-ant-test",
        AiProviderType.OpenAi => "sk-test",
        _ => "AIza-test",
    };

    private static readonly ToolDefinition s_lookup = new()
    {
        Name = "lookup_price",
        Description = "Looks up a price",
        InputSchema = new() { ["type"] = "object", ["properties"] = new System.Text.Json.Nodes.JsonObject() },
    };

    [Theory, MemberData(nameof(Providers))]
    public async Task SendMessageAndChatGetTheModelsAnswer(AiProviderType type)
    {
        var provider = Create(type);
        Assert.True(provider.IsConfigured);
        Assert.Equal("Echo: hello", await provider.SendMessageAsync("hello", "Be brief."));

        var history = new List<AiMessage>
        {
            new() { Role = AiMessageRole.User, Content = "first" },
            new() { Role = AiMessageRole.Assistant, Content = "Echo: first" },
        };
        Assert.Equal("Echo: second", await provider.SendChatAsync(history, "second"));
    }

    [Theory, MemberData(nameof(Providers))]
    public async Task AToolRoundTripEndsInText(AiProviderType type)
    {
        var provider = Create(type);
        var messages = new List<object> { new Dictionary<string, object> { ["role"] = "user", ["content"] = "Please lookup_price {\"item\":\"tea\"}" } };

        var first = await provider.SendWithToolsAsync(messages, [s_lookup]);
        Assert.Equal("tool_use", first.StopReason);
        var call = Assert.Single(first.Content, b => b.Type == "tool_use");
        Assert.Equal("lookup_price", call.Name);
        Assert.Equal("tea", call.Input!.Value.GetProperty("item").GetString());
        Assert.True(first.InputTokens > 0 && first.OutputTokens > 0);

        messages.Add(new Dictionary<string, object>
        {
            ["role"] = "assistant",
            ["content"] = new List<object> { new Dictionary<string, object> { ["type"] = "tool_use", ["id"] = call.Id!, ["name"] = call.Name!, ["input"] = call.Input!.Value } },
        });
        messages.Add(new Dictionary<string, object>
        {
            ["role"] = "user",
            ["content"] = new List<object> { new Dictionary<string, object> { ["type"] = "tool_result", ["tool_use_id"] = call.Id!, ["content"] = "4.50" } },
        });
        var second = await provider.SendWithToolsAsync(messages, [s_lookup]);
        Assert.Equal("end_turn", second.StopReason);
        Assert.Equal("Tool result: 4.50", Assert.Single(second.Content).Text);
    }

    [Theory, MemberData(nameof(Providers))]
    public async Task ABadKeyBecomesTheKeyMessage(AiProviderType type)
    {
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => Create(type, "wrong").SendMessageAsync("hi"));
        Assert.Contains("401", ex.Message);
        Assert.Equal("❌ Invalid API key. Please check your API key in settings.", AiErrorHelper.BuildFriendlyMessage(ex.Message, false));
    }

    [Theory, MemberData(nameof(Providers))]
    public async Task NoKeyFailsBeforeAnyRequest(AiProviderType type)
    {
        var provider = Create(type, "");
        Assert.False(provider.IsConfigured);
        await Assert.ThrowsAsync<InvalidOperationException>(() => provider.SendMessageAsync("hi"));
    }

    [Fact]
    public void ModelSelectionAndCostFollowTheRegistry()
    {
        var claude = Create(AiProviderType.Claude);
        claude.SetModelByIndex(3);
        Assert.Equal("claude-opus-4-20250514", claude.CurrentModel);
        claude.SetModelByIndex(99);
        Assert.Equal("claude-opus-4-20250514", claude.CurrentModel);
        Assert.Equal(0.0525m, claude.CalculateCost(1000, 500));

        claude.CurrentModel = "claude-haiku-9";
        Assert.Equal(0.0028m, claude.CalculateCost(1000, 500));

        var gemini = Create(AiProviderType.Gemini);
        gemini.CurrentModel = "unknown";
        Assert.Equal(0m, gemini.CalculateCost(1000, 500));
        Assert.Equal(["gemini-2.5-flash", "gemini-2.0-flash"], gemini.AvailableModels.Select(m => m.Id));
    }
}
