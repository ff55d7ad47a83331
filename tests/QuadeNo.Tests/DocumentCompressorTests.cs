using QuadeNo.AI;
using static QuadeNo.AI.DocumentCompressor;

namespace QuadeNo.Tests;

public class DocumentCompressorTests
{
    [Fact]
    public void TokenEstimateWeighsCjkAndDrivesTheThreshold()
    {
        Assert.Equal(1, EstimateTokens("abcd"));
        Assert.Equal(17, EstimateTokens("あいうえおかきくけこabcdefgh"));
        Assert.False(ShouldCompress(new string('a', 8000)));
        Assert.True(ShouldCompress(new string('a', 8004)));
        Assert.StartsWith("※", GetCompressionNotice("JA"));
        Assert.StartsWith("Note:", GetCompressionNotice("en"));
    }

    [Fact]
    public void SpreadsheetSummaryHasStatisticsHeadAndTail()
    {
        var rows = Enumerable.Range(1, 20).Select(i => new[] { $"r{i}", i % 2 == 0 ? "" : "x" }).ToList();
        var text = CompressSpreadsheet("Data", rows, 20, 2, ["Name", "Flag"]);

        Assert.Contains("行数: 20, 列数: 2", text);
        Assert.Contains("  Flag: 9/19 件", text);
        Assert.Contains("  row 5: r5 | x", text);
        Assert.Contains("(中間 12 行省略)", text);
        Assert.Contains("  row 18: r18 | ", text);
        Assert.DoesNotContain("row 6:", text);
        var seven = CompressSpreadsheet("Seven", rows.Take(7).ToList(), 7, 2);
        Assert.Contains("  row 7: r7 | ", seven);
        Assert.DoesNotContain("省略", seven);
        Assert.Equal("[Empty] 空のシート\n", CompressSpreadsheet("Empty", [], 0, 0));
    }

    [Fact]
    public void DocumentPresentationAndPdfSummariesCutLongText()
    {
        var doc = CompressDocument("a.docx", [new DocumentSection { Heading = "Intro", Level = 2, TextContent = new string('d', 600) }], 4, 100, 2);
        Assert.Contains("全2ページ, 4段落, 100語", doc);
        Assert.Contains("## Intro\n" + new string('d', 500) + "...", doc);

        var deck = CompressPresentation("b.pptx", [new SlideInfo { Number = 1, FullText = "body", Notes = "say hi" }]);
        Assert.Contains("スライド 1: (無題)\nbody\n[ノート] say hi", deck);

        var pdf = CompressPdf("c.pdf", [new PageInfo { Number = 3, Text = new string('p', 501) }]);
        Assert.Contains("ページ 3:\n" + new string('p', 500) + "...", pdf);
    }

    [Fact]
    public void DetailLookupsUseTheirOwnIndexRules()
    {
        var rows = new List<string[]> { new[] { "a" }, new[] { "b" } };
        Assert.Equal("行 0〜3:\nヘッダー: H\n  row 1: a\n  row 2: b\n", GetDetailRows(rows, ["H"], 0, 3));
        Assert.StartsWith("範囲外", GetDetailRows(rows, null, 3, 4));

        var sections = new[] { new DocumentSection { Heading = "S0" }, new DocumentSection { Heading = "S1" } };
        Assert.Equal("# S1\n\n\n", GetDetailSections(sections, 1, 9));

        var slides = new[] { new SlideInfo { Number = 2, Title = "T", FullText = "x" }, new SlideInfo { Number = 5 } };
        Assert.Equal("--- スライド 2: T ---\nx\n\n", GetDetailSlides(slides, 1, 3));
        Assert.Equal("", GetDetailPages([new PageInfo { Number = 1 }], 2, 3));
        Assert.Equal("get_document_detail", GetDrillDownToolDefinition().Name);
    }
}
