using ClosedXML.Excel;
using QuadeNo.AI.FileGeneration;

namespace QuadeNo.Tests;

public class SpreadsheetRendererTests
{
    [Fact]
    public void RenderWritesTitleHeadersNumbersAndTotals()
    {
        var path = Path.Combine(TestEnvironment.NewFolder(), "out.xlsx");
        var spec = new SpreadsheetStructure
        {
            Sheets =
            [
                new SimpleSheetData
                {
                    Name = "Sales",
                    Headers = ["Item", "Amount"],
                    Rows = [[new string('a', 80), "1,200"], ["Pears", "300"], ["Plums", "n/a"]],
                },
                new SimpleSheetData { Headers = ["A"] },
                new SimpleSheetData { Name = "Sheet1", Headers = ["B"] },
            ],
        };

        Assert.Equal(path, SpreadsheetRendererService.Render(spec, path));

        using var book = new XLWorkbook(path);
        var sheet = book.Worksheet("Sales");
        Assert.Equal("Sales", sheet.Cell(1, 1).GetString());
        Assert.Equal("Amount", sheet.Cell(4, 2).GetString());
        Assert.Equal("FFFFFF", sheet.Cell(4, 2).Style.Font.FontColor.Color.ToArgb().ToString("X8")[2..]);
        Assert.Equal(1200, sheet.Cell(5, 2).GetDouble());
        Assert.Equal("#,##0", sheet.Cell(5, 2).Style.NumberFormat.Format);
        Assert.Equal("n/a", sheet.Cell(7, 2).GetString());
        Assert.Equal("合計", sheet.Cell(8, 1).GetString());
        Assert.Equal("SUM(B5:B7)", sheet.Cell(8, 2).FormulaA1);
        Assert.Equal(1500, sheet.Cell(8, 2).Value.GetNumber());
        Assert.Equal(50, sheet.Column(1).Width);
        Assert.Equal(["Sales", "Sheet1", "Sheet1 (2)"], book.Worksheets.Select(w => w.Name));
    }
}
