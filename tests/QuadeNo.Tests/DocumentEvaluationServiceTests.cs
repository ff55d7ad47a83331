using QuadeNo.AI;

namespace QuadeNo.Tests;

public class DocumentEvaluationServiceTests
{
    private readonly DocumentEvaluationService _service = new();

    [Fact]
    public void BuildPromptForAProductUsesItsTypeDepthAndPreset()
    {
        var docType = DocumentEvaluationService.GetDocumentType("inss")!.Value;
        Assert.Equal(EvaluationDocumentType.Slide, docType);

        var prompt = _service.BuildPrompt(docType, new EvaluationRequestOptions
        {
            Locale = "en",
            Depth = EvaluationDepth.Thorough,
            PresetId = "board_report",
        });

        Assert.Contains("[Target Document: PowerPoint Presentation]", prompt);
        Assert.Contains("[Evaluation Depth: Thorough]", prompt);
        Assert.Contains("## Document Purpose: Board Report", prompt);
        Assert.Contains("(key: \"evidence_persuasion\", weight: 25%)", prompt);
        Assert.Null(DocumentEvaluationService.GetDocumentType("XXXX"));
    }

    [Fact]
    public void ParseResultOfAFencedReplyGivesScoreAndGrade()
    {
        var reply = """
            Here you go:
            ```json
            {"dimensions":[
              {"key":"story_design","score":4},{"key":"message_clarity","score":4},
              {"key":"text_density","score":3},{"key":"evidence_persuasion","score":9},
              {"key":"audience_fit","score":2}],
             "summary":"ok"}
            ```
            """;
        var result = _service.ParseResult(reply, EvaluationDocumentType.Slide);

        Assert.NotNull(result);
        Assert.Equal(5, result.Dimensions.Single(d => d.Key == "evidence_persuasion").Score);
        Assert.Equal(66, result.OverallScore);
        Assert.Equal(EvaluationGrade.B, result.OverallGrade);
        Assert.Equal("ok", result.Summary);
    }

    [Theory]
    [InlineData("no json here")]
    [InlineData("{\"dimensions\":[]}")]
    public void UnusableRepliesGiveNull(string reply)
        => Assert.Null(_service.ParseResult(reply, EvaluationDocumentType.Document));

    [Fact]
    public void PresetOverridesReplaceOnlyKnownWeights()
    {
        var weights = _service.GetEffectiveWeights(EvaluationDocumentType.Spreadsheet, "budget_actual");
        Assert.Equal(0.25, weights["calculation_integrity"]);
        Assert.Equal(0.10, weights["operability"]);
        Assert.Equal(0.20, weights["data_architecture"]);
        Assert.Equal(_service.GetEffectiveWeights(EvaluationDocumentType.Spreadsheet),
            _service.GetEffectiveWeights(EvaluationDocumentType.Spreadsheet, "board_report"));
    }

    [Fact]
    public void GradesAndPlans()
    {
        Assert.Equal(EvaluationGrade.S, DocumentEvaluationService.ScoreToGrade(90));
        Assert.Equal(EvaluationGrade.A, DocumentEvaluationService.ScoreToGrade(89));
        Assert.Equal(EvaluationGrade.D, DocumentEvaluationService.ScoreToGrade(-5));
        Assert.True(DocumentEvaluationService.CanUse("biz"));
        Assert.False(DocumentEvaluationService.CanUse("PRO"));
    }
}
