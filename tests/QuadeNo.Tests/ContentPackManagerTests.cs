using System.IO.Compression;
using System.Text.Json;
using QuadeNo.AI;
using QuadeNo.TemplatePack;

namespace QuadeNo.Tests;

public class ContentPackManagerTests
{
    private static string TemplatesDir(string productCode, string packId)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalneDor", productCode, "templates", packId);

    private static void WritePack(string folder, string id, string version, string templateText = "tpl")
    {
        var manifest = new
        {
            id, name = "Sales " + version, nameJa = "営業 " + version, version, type = "SolutionPack",
            templates = new[] { "quote.xlsx" },
            prompts = new[] { new { name = "Follow-up", systemPrompt = "Write a follow-up mail", category = "Sales" } },
        };
        using var zip = ZipFile.Open(Path.Combine(folder, $"{id}-{version}.zip"), ZipArchiveMode.Create);
        using (var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
            writer.Write(JsonSerializer.Serialize(manifest));
        using (var writer = new StreamWriter(zip.CreateEntry("templates/quote.xlsx").Open()))
            writer.Write(templateText);
    }

    [Fact]
    public async Task InstallUpdateAndUninstallFromTheCatalog()
    {
        var catalog = TestEnvironment.NewFolder();
        WritePack(catalog, "sales", "1.0.0");
        var manager = new ContentPackManager("PACK1", catalog);
        Assert.Equal(["sales"], manager.GetAvailablePacks(ContentPackType.SolutionPack).Select(m => m.Id));
        Assert.Empty(manager.GetAvailablePacks(ContentPackType.TemplatePack));

        var installed = await manager.InstallPackAsync("sales");
        Assert.True(installed.Success, installed.GetMessage(false));
        Assert.Equal("「営業 1.0.0」をインストールしました。", installed.GetMessage(true));
        Assert.Equal("1.0.0", Assert.Single(manager.GetInstalledManifests(ContentPackType.SolutionPack)).Version);
        Assert.Empty(manager.GetAvailablePacks(ContentPackType.SolutionPack));
        Assert.Equal("tpl", File.ReadAllText(Path.Combine(TemplatesDir("PACK1", "sales"), "quote.xlsx")));
        Assert.Equal(["Follow-up"], new PromptPresetService("PACK1").LoadAll().Select(p => p.Name));
        Assert.False((await manager.InstallPackAsync("sales")).Success);
        Assert.Empty(manager.GetUpdatablePacks());

        WritePack(catalog, "sales", "1.10.0", "tpl v2");
        Assert.Equal(("1.0.0", "1.10.0"), manager.GetUpdatablePacks().Select(p => (p.Installed.Version, p.Latest.Version)).Single());
        Assert.True((await manager.UpdatePackAsync("sales")).Success);
        Assert.Equal("tpl v2", File.ReadAllText(Path.Combine(TemplatesDir("PACK1", "sales"), "quote.xlsx")));
        Assert.Single(new PromptPresetService("PACK1").LoadAll());
        Assert.False((await manager.UpdatePackAsync("sales")).Success);

        Assert.True((await manager.UninstallPackAsync("sales")).Success);
        Assert.Empty(manager.GetInstalledManifests(ContentPackType.SolutionPack));
        Assert.False(Directory.Exists(TemplatesDir("PACK1", "sales")));
        Assert.Empty(new PromptPresetService("PACK1").LoadAll());

        var reloaded = new ContentPackManager("PACK1", catalog);
        Assert.Equal([PackAction.Uninstall, PackAction.Update, PackAction.Install], reloaded.State.History.Select(h => h.Action));
        Assert.Equal("1.10.0", reloaded.State.History[0].PackVersion);
        Assert.True(DateTime.TryParse(reloaded.State.History[0].Timestamp, out _));
    }

    [Fact]
    public async Task ExportThenImportIntoAnotherProduct()
    {
        var catalog = TestEnvironment.NewFolder();
        WritePack(catalog, "sales", "2.0");
        var source = new ContentPackManager("PACK2", catalog);
        await source.InstallPackAsync("sales");
        var exported = Path.Combine(TestEnvironment.NewFolder(), "sales.zip");

        Assert.True((await source.ExportPackAsync("sales", exported)).Success);
        Assert.Equal(PackAction.Export, source.State.History[0].Action);

        var target = new ContentPackManager("PACK3", TestEnvironment.NewFolder());
        var imported = await target.ImportPackAsync(exported);
        Assert.True(imported.Success);
        Assert.Equal("sales", Assert.Single(target.GetInstalledManifests(ContentPackType.SolutionPack)).Id);
        Assert.True(File.Exists(Path.Combine(TemplatesDir("PACK3", "sales"), "quote.xlsx")));
        Assert.Equal(PackAction.Import, target.State.History[0].Action);
    }

    [Fact]
    public async Task UnknownIdsAndBrokenZipsGiveFailedResults()
    {
        var folder = TestEnvironment.NewFolder();
        var manager = new ContentPackManager("PACK4", folder);
        Assert.False((await manager.InstallPackAsync("missing")).Success);
        Assert.False((await manager.UninstallPackAsync("missing")).Success);
        Assert.False((await manager.ExportPackAsync("missing", Path.Combine(folder, "x.zip"))).Success);

        var notZip = Path.Combine(folder, "broken.zip");
        File.WriteAllText(notZip, "not a zip");
        var noTemplate = Path.Combine(folder, "incomplete.zip");
        using (var zip = ZipFile.Open(noTemplate, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
            writer.Write("""{"id":"x","version":"1","templates":["missing.xlsx"]}""");

        Assert.Equal("Not a valid content pack.", (await manager.ImportPackAsync(notZip)).GetMessage(false));
        Assert.False((await manager.ImportPackAsync(noTemplate)).Success);
        Assert.Empty(manager.GetAvailablePacks(ContentPackType.TemplatePack));
        Assert.Empty(manager.State.History);
    }
}
