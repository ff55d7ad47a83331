using QuadeNo.AI;
using QuadeNo.AI.FileGeneration;
using QuadeNo.AI.Report;
using QuadeNo.UI;

namespace QuadeNo.Tests;

public class ContentTests
{
    [Fact]
    public void PlaceholdersResolveByRole()
    {
        var files = new[]
        {
            new RoleTaggedFile { FileName = "a.xlsx", Role = FileRole.Target },
            new RoleTaggedFile { FileName = "b.xlsx", Role = FileRole.Target },
            new RoleTaggedFile { FileName = "t.xlsx", Role = FileRole.Template },
        };
        var text = PromptPlaceholderResolver.Resolve("{TARGET_FILES}|{template_file}|{source_files}|{all_files}", files);

        Assert.Equal("- a.xlsx\n- b.xlsx|- t.xlsx|(なし)|- a.xlsx\n- b.xlsx\n- t.xlsx", text);
        Assert.Equal("{all_files}", PromptPlaceholderResolver.Resolve("{all_files}", []));
        Assert.True(PromptPlaceholderResolver.HasPlaceholders("x {Source_Files}"));
        Assert.Equal("Template", PromptPlaceholderResolver.GetRoleOptions("EN")[2].DisplayName);
    }

    [Fact]
    public void ReportTemplatesAreLookedUpByProductIdAndTag()
    {
        var iosh = ReportTemplateRegistry.GetByProduct("iosh");
        Assert.Equal("monthly-report", iosh[0].Id);
        Assert.Equal("free-form", iosh[^1].Id);
        Assert.Equal(ReportOutputFormat.Xlsx, ReportTemplateRegistry.GetById("IOSH", "monthly-report")!.OutputFormat);
        Assert.Null(ReportTemplateRegistry.GetById("IOSH", "Free-Form"));
        Assert.Equal(["monthly-report", "budget-variance"], ReportTemplateRegistry.GetByTag("IOSH", "finance").Select(t => t.Id));
        Assert.Equal(("monthly-report", "Monthly Report"), (ReportTemplateRegistry.GetForUi("IOSH", "en")[0].Id, ReportTemplateRegistry.GetForUi("IOSH", "en")[0].Name));
        Assert.Equal("月次報告書", ReportTemplateRegistry.GetForUi("IOSH")[0].Name);
        Assert.Equal(["IOSH", "INSS", "IOSD", "INMV", "IAOF"], ReportTemplateRegistry.GetSupportedProducts());
    }

    [Fact]
    public void ConciergeTitleAndPromptTexts()
    {
        Assert.Equal("AI Concierge — Presentation Coach", AiConciergeConfig.GetPanelTitle("INSS", "en-US"));
        Assert.Equal("AI コンシェルジュ", AiConciergeConfig.GetPanelTitle("inss", "ja"));
        Assert.StartsWith("You are the AI Concierge \"Data Scientist\"", AiConciergeConfig.GetSystemPromptExtension("INPY", "en"));
        Assert.Equal("", AiConciergeConfig.GetSystemPromptExtension("XXXX", "en"));
        Assert.Equal("", AiConciergeConfig.GetWelcomeMessage("XXXX", "ja"));
    }

    [Fact]
    public void HelpCssFollowsTheTheme()
    {
        Assert.Contains("background: #FAF8F5;", HelpStyles.GetCss());
        var blue = HelpStyles.GetCss(HelpStyles.Theme.CoolBlueSlate);
        Assert.Contains("background: #F8FAFC;", blue);
        Assert.DoesNotContain("#FAF8F5", blue);
    }

    [Fact]
    public void TwoStepToolsMatchTheirNames()
    {
        var tools = TwoStepToolDefinitions.GetAll();
        Assert.Equal(TwoStepToolDefinitions.GenerationToolNames.Order(), tools.Select(t => t.Name).Order());
        Assert.All(tools, t => Assert.Equal("object", (string?)t.InputSchema["type"]));
    }
}
