using System.Text.Json;
using QuadeNo.AI;

namespace QuadeNo.Tests;

public class AiConfigMigrationTests
{
    private static string ConfigDir(string productCode)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalneDor", productCode);

    [Fact]
    public void LegacySettingsAreMigratedOnce()
    {
        var dir = Directory.CreateDirectory(ConfigDir("MIG1")).FullName;
        File.WriteAllText(Path.Combine(dir, "settings.json"), """{"claudeApiKey":"sk-ant-legacy","modelIndex":1}""");

        Assert.True(AiConfigMigration.MigrateIfNeeded("MIG1"));

        var config = AiProviderConfig.Load("MIG1");
        Assert.Equal("claude", config.Provider);
        Assert.Equal("claude-sonnet-4-6", config.ModelId);
        Assert.Equal("sk-ant-legacy", config.GetApiKey(AiProviderType.Claude));
        Assert.Null(config.GetApiKey(AiProviderType.OpenAi));

        config.SetApiKey(AiProviderType.Claude, "");
        config.Save("MIG1");
        using (var service = new AiService("MIG1"))
        {
            Assert.Null(service.Config.GetApiKey(AiProviderType.Claude));
            Assert.False(service.IsConfigured);
        }

        File.Delete(Path.Combine(dir, "ai_provider.json"));
        Assert.False(AiConfigMigration.MigrateIfNeeded("MIG1"));
        Assert.False(File.Exists(Path.Combine(dir, "ai_provider.json")));
    }

    [Fact]
    public void NothingToMigrateWritesOnlyTheMarker()
    {
        Assert.False(AiConfigMigration.MigrateIfNeeded("MIG2", legacyPersonaId: "manabu"));
        Assert.Equal([".ai_config_migrated"], Directory.GetFiles(ConfigDir("MIG2")).Select(Path.GetFileName));
    }

    [Fact]
    public void ModelIdsResolveToTheNewestOfEachFamily()
    {
        Assert.Equal("claude-3-5-haiku-20241022", AiConfigMigration.ResolveModelId(0));
        Assert.Equal("claude-opus-4-20250514", AiConfigMigration.ResolveModelId(0, "manabu"));
        Assert.Equal("claude-sonnet-4-6", AiConfigMigration.ResolveModelId(7));
    }

    [Fact]
    public void ConfigKeepsPerProviderKeysAndNotTheLegacyKey()
    {
        var config = new AiProviderConfig { Provider = "openai", ModelId = "gpt-4o", ApiKey = "sk-ant-old" };
        config.SetApiKey(AiProviderType.OpenAi, "sk-new");
        config.Save("CFG1");

        var loaded = AiProviderConfig.Load("CFG1");
        Assert.Equal(("openai", "gpt-4o"), (loaded.Provider, loaded.ModelId));
        Assert.Equal("sk-new", loaded.GetApiKey(AiProviderType.OpenAi));
        Assert.Null(loaded.GetApiKey(AiProviderType.Claude));

        File.WriteAllText(Path.Combine(ConfigDir("CFG1"), "ai_provider.json"), "{ broken");
        Assert.Null(AiProviderConfig.Load("CFG1").ModelId);
    }
}

public class AiModelRegistryTests
{
    [Fact]
    public void CostAndDisplayNames()
    {
        var sonnet = AiModelRegistry.GetModel("claude-sonnet-4-6")!;
        Assert.Equal(0.0105m, sonnet.CalculateCost(1000, 500));
        Assert.Equal("Claude Sonnet 4.6 ⭐ ✓", sonnet.DisplayName);
        Assert.Equal("GPT-4o Mini ⚡", AiModelRegistry.GetModel("gpt-4o-mini")!.ShortDisplayName);
        Assert.Contains("\"Provider\":\"OpenAi\"", JsonSerializer.Serialize(AiModelRegistry.GetModel("gpt-4o")));

        var info = ClaudeModels.GetModel("claude-opus-4-20250514")!;
        Assert.Equal((3, "Opus 4", "💎"), (info.Index, info.Label, info.CostIndicator));
        Assert.Null(ClaudeModels.GetModel("gpt-4o"));
    }

    [Fact]
    public void LookupsAndOrder()
    {
        Assert.Null(AiModelRegistry.GetModel(null));
        Assert.Null(AiModelRegistry.GetModel("nope"));
        var entries = AiModelRegistry.GetModelEntries(AiProviderType.Claude);
        Assert.Equal(Enumerable.Range(0, entries.Count), entries.Select(e => e.Index));
        Assert.Equal(["gpt-4o", "gpt-4o-mini"], AiModelRegistry.GetModels(AiProviderType.OpenAi).Select(m => m.Id));
        Assert.Equal(["gpt-4o"], AiModelRegistry.GetModelsWithCapability(AiCapability.DocumentExtraction, AiProviderType.OpenAi).Select(m => m.Id));
        Assert.Equal(2, AiModelRegistry.GetModelsWithCapability(AiCapability.Chat, AiProviderType.Gemini).Count);
    }

    private sealed class Drill : IModelOverridable
    {
        public string CurrentModelId { get; set; } = "claude-sonnet-4-6";
    }

    [Fact]
    public void OverrideScopeSetsAndRestores()
    {
        var drill = new Drill();
        using (new ModelOverrideScope(drill, "gpt-4o"))
            Assert.Equal("gpt-4o", drill.CurrentModelId);
        Assert.Equal("claude-sonnet-4-6", drill.CurrentModelId);

        using (new ModelOverrideScope(drill, null))
            Assert.Equal("claude-sonnet-4-6", drill.CurrentModelId);
    }
}
