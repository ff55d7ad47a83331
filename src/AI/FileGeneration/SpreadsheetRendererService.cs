/*
 * Turns a SpreadsheetStructure into a styled .xlsx file with ClosedXML, writing one worksheet per
 * entry in spec.Sheets and saving it to outputPath. Every sheet gets the same layout: a merged
 * title in row 1, a generation-date line in row 2, a short spacer in row 3, headers in row 4 and
 * data from row 5. Cell text that parses as a number is stored as a number, and the columns
 * holding such cells can get a SUM total row under the data. Colors and fonts come from the
 * DocumentTheme, or from DocumentTheme.Default when none is passed.
 */
using ClosedXML.Excel;

namespace QuadeNo.AI.FileGeneration;

/// <summary>
/// Generates a polished .xlsx spreadsheet from a structured JSON definition.
/// </summary>
public static class SpreadsheetRendererService
{
    /// <summary>
    /// Returns outputPath unchanged once the file is saved; the workbook is disposed when the
    /// method ends, so only the file on disk outlives the call.
    /// </summary>
    public static string Render(SpreadsheetStructure spec, string outputPath, DocumentTheme? theme = null)
    {
        theme ??= DocumentTheme.Default;

        using var workbook = new XLWorkbook();

        foreach (var sheetData in spec.Sheets)
        {
            // Blank names become "Sheet1". ClosedXML rejects duplicate sheet names, so a name
            // already in the workbook gets a " (2)", " (3)", ... suffix.
            var baseName = string.IsNullOrWhiteSpace(sheetData.Name) ? "Sheet1" : sheetData.Name;
            var sheetName = baseName;
            for (int n = 2; workbook.Worksheets.Contains(sheetName); n++) sheetName = $"{baseName} ({n})";
            var worksheet = workbook.Worksheets.Add(sheetName);

            // The headers decide the column count; the first row's length is used only when there
            // are no headers. Cells past colCount are dropped, so with 3 headers a 5-cell row
            // writes only its first 3 cells.
            var colCount = sheetData.Headers.Count;
            if (colCount == 0 && sheetData.Rows.Count > 0) colCount = sheetData.Rows[0].Count;
            // A sheet with neither headers nor rows is skipped after its tab was added, so it
            // stays in the saved workbook as an empty tab.
            if (colCount == 0) continue;

            // Row 1: Title (merged)
            int headerRow = 4;
            // These two rows are fixed, and the total row, the border range and the frozen pane
            // are all computed from them.
            int dataStartRow = 5;

            worksheet.Range(1, 1, 1, colCount).Merge();
            var titleCell = worksheet.Cell(1, 1);
            // The title shows the resolved sheet name, including any " (n)" suffix, not
            // spec.Title.
            titleCell.Value = sheetName;
            titleCell.Style.Font.Bold = true;
            titleCell.Style.Font.FontSize = 14;
            titleCell.Style.Font.FontName = theme.HeadingFont;
            // Theme colors are stored without the leading '#', which is added here and at every
            // other FromHtml call.
            titleCell.Style.Font.FontColor = XLColor.FromHtml("#" + theme.PrimaryColor);
            titleCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            titleCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            worksheet.Row(1).Height = 32;

            // Row 2: Date subtitle
            worksheet.Range(2, 1, 2, colCount).Merge();
            var dateCell = worksheet.Cell(2, 1);
            // DateTime.Now reads the local clock of the machine that renders the file.
            dateCell.Value = $"Generated: {DateTime.Now:yyyy/MM/dd}　　Insight AI";
            dateCell.Style.Font.FontSize = 9;
            dateCell.Style.Font.FontName = theme.HeadingFont;
            dateCell.Style.Font.FontColor = XLColor.FromHtml("#" + theme.TextSecondaryColor);
            worksheet.Range(2, 1, 2, colCount).Style.Border.BottomBorder = XLBorderStyleValues.Medium;
            worksheet.Range(2, 1, 2, colCount).Style.Border.BottomBorderColor = XLColor.FromHtml("#" + theme.AccentColor);

            // Row 3: empty spacer
            worksheet.Row(3).Height = 6;

            // Header row
            for (int col = 0; col < sheetData.Headers.Count; col++)
            {
                var cell = worksheet.Cell(headerRow, col + 1);
                cell.Value = sheetData.Headers[col];
                cell.Style.Font.Bold = true;
                cell.Style.Font.FontSize = 10;
                cell.Style.Font.FontName = theme.HeadingFont;
                cell.Style.Font.FontColor = XLColor.FromHtml("#" + theme.TextOnPrimaryColor);
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#" + theme.PrimaryColor);
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                cell.Style.Alignment.WrapText = true;
            }
            // With an empty Headers list the header loop writes nothing, but this row still gets
            // its height.
            worksheet.Row(headerRow).Height = 28;

            // Detect numeric columns
            var isNumericCol = new bool[colCount];

            // Data rows
            for (int rowIdx = 0; rowIdx < sheetData.Rows.Count; rowIdx++)
            {
                var row = sheetData.Rows[rowIdx];
                for (int colIdx = 0; colIdx < row.Count && colIdx < colCount; colIdx++)
                {
                    var value = row[colIdx];
                    var cell = worksheet.Cell(dataStartRow + rowIdx, colIdx + 1);

                    // Commas are stripped first, so "1,234" parses to 1234 under the invariant
                    // culture, and text that fails to parse is stored as plain text. A single
                    // parsed cell is enough to mark its whole column as numeric for the total row.
                    if (double.TryParse(value.Replace(",", ""), System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var numVal))
                    {
                        cell.Value = numVal;
                        isNumericCol[colIdx] = true;

                        // Only values written with a comma and at least 100 get the thousands
                        // format: "1,234" shows as 1,234, while "1234" or "50" keep the default
                        // format.
                        if (value.Contains(',') && numVal >= 100)
                            cell.Style.NumberFormat.Format = "#,##0";
                    }
                    else
                    {
                        cell.Value = value;
                    }

                    cell.Style.Font.FontSize = 10;
                    cell.Style.Font.FontName = theme.BodyFont;
                    cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                    // Zebra striping
                    if (rowIdx % 2 == 1)
                        cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#" + theme.BackgroundAltColor);
                }
                worksheet.Row(dataStartRow + rowIdx).Height = 22;
            }

            // With no rows this equals headerRow (4), which is why the border block below checks
            // Rows.Count.
            var lastDataRow = dataStartRow + sheetData.Rows.Count - 1;

            // SUM formulas if 2+ data rows
            var hasNumeric = isNumericCol.Any(x => x);
            var totalRow = lastDataRow + 1;

            // A total row needs at least one numeric column and at least two data rows. For
            // example, three rows fill sheet rows 5–7, so the total lands in row 8 and column
            // index 1 gets SUM(B5:B7).
            if (hasNumeric && sheetData.Rows.Count >= 2)
            {
                for (int col = 0; col < colCount; col++)
                {
                    var cell = worksheet.Cell(totalRow, col + 1);
                    // The first column always carries the total label, even when its own values
                    // are numeric, so it never gets a SUM.
                    if (col == 0)
                    {
                        cell.Value = "合計";
                        cell.Style.Font.Bold = true;
                    }
                    else if (isNumericCol[col] && col < 26)
                    {
                        // A single letter counted from 'A' covers only indexes 0–25, which is why
                        // the condition above leaves columns past Z without a formula.
                        var colLetter = (char)('A' + col);
                        cell.FormulaA1 = $"SUM({colLetter}{dataStartRow}:{colLetter}{lastDataRow})";
                        // The total always shows thousands separators, whatever format the cells
                        // above it use.
                        cell.Style.NumberFormat.Format = "#,##0";
                    }
                    cell.Style.Font.FontSize = 10;
                    cell.Style.Font.FontName = theme.HeadingFont;
                    cell.Style.Font.Bold = true;
                    cell.Style.Font.FontColor = XLColor.FromHtml("#" + theme.PrimaryColor);
                    cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#" + theme.BackgroundAltColor);
                    cell.Style.Border.TopBorder = XLBorderStyleValues.Double;
                    cell.Style.Border.TopBorderColor = XLColor.FromHtml("#" + theme.AccentColor);
                }
                worksheet.Row(totalRow).Height = 26;
            }

            // Borders for data + header
            var bottomRow = hasNumeric && sheetData.Rows.Count >= 2 ? totalRow : lastDataRow;
            if (sheetData.Rows.Count > 0)
            {
                // The range ends at the total row when one was written, and at the last data row
                // otherwise. The header's medium bottom border is set after the thin inside
                // borders, so it replaces the thin line under row 4.
                var tableRange = worksheet.Range(headerRow, 1, bottomRow, colCount);
                tableRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                tableRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#" + theme.BorderColor);
                tableRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                tableRange.Style.Border.InsideBorderColor = XLColor.FromHtml("#" + theme.BorderColor);

                var headerRange = worksheet.Range(headerRow, 1, headerRow, colCount);
                headerRange.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
                headerRange.Style.Border.BottomBorderColor = XLColor.FromHtml("#" + theme.AccentColor);
            }

            // Column widths
            worksheet.Columns(1, colCount).AdjustToContents(8.0, 50.0);
            for (int col = 1; col <= colCount; col++)
            {
                // AdjustToContents keeps widths between 8 and 50, and this loop then raises
                // anything under 12, so final widths fall between 12 and 50.
                if (worksheet.Column(col).Width < 12) worksheet.Column(col).Width = 12;
            }

            // Print setup
            worksheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            // The sheet prints one page wide, and the 0 lets it run as many pages tall as the
            // content needs. Freezing at headerRow keeps rows 1–4 on screen while scrolling.
            worksheet.PageSetup.FitToPages(1, 0);

            // Freeze header
            worksheet.SheetView.FreezeRows(headerRow);
        }

        // The save happens once, after every sheet is built, so an exception on any sheet means
        // this call writes no file.
        workbook.SaveAs(outputPath);
        return outputPath;
    }
}
