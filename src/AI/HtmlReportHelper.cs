/*
 * Pulls the first fenced html code block out of a model reply, writes it to a timestamped HTML
 * file under the temp directory, and returns the surrounding prose for display. ExtractAndSave
 * calls WrapHtmlReport when the block lacks an <html tag, so bare fragments become a full page
 * with shared styling and a footer. OpenInBrowser and SaveTo then act on the FilePath that
 * ExtractAndSave returns. The only shared state is the compiled regex.
 */
using System.Text.RegularExpressions;

namespace QuadeNo.AI;

public sealed class HtmlReportResult
{
    public string DisplayText { get; init; } = "";
    public bool HasHtml { get; init; }
    public string? FilePath { get; init; }
}

public static class HtmlReportHelper
{
    /// <summary>
    /// The lazy match ends at the first closing fence, so only the first html block is captured;
    /// the opening fence must be followed by a newline, with optional whitespace before it.
    /// </summary>
    private static readonly Regex s_htmlBlockRegex = new(
        @"```html\s*\n([\s\S]*?)```",
        RegexOptions.Compiled);

    public static HtmlReportResult ExtractAndSave(
        string content, string productCode, string productName,
        string fallbackText = "Report generated.")
    {
        var htmlMatch = s_htmlBlockRegex.Match(content);
        // With no match the content comes back unchanged, HasHtml is false and no file is written.
        if (!htmlMatch.Success)
            return new HtmlReportResult { HasHtml = false, DisplayText = content };

        var htmlContent = htmlMatch.Groups[1].Value.Trim();

        // Text before and after the block is joined with one newline:
        // "Summary\n```html\n<p>x</p>```\nDone" gives "Summary\nDone".
        var textParts = content[..htmlMatch.Index].TrimEnd();
        if (htmlMatch.Index + htmlMatch.Length < content.Length)
            textParts += "\n" + content[(htmlMatch.Index + htmlMatch.Length)..].TrimStart();
        textParts = textParts.Trim();
        // When the reply held nothing but the block, the caller's fallback text is shown instead
        // of an empty string.
        if (string.IsNullOrEmpty(textParts)) textParts = fallbackText;

        // The check ignores case, so a block that already holds a full document is saved as it
        // stands and not wrapped again.
        if (!htmlContent.Contains("<html", StringComparison.OrdinalIgnoreCase))
            htmlContent = WrapHtmlReport(htmlContent, productName);

        var reportDir = Path.Combine(Path.GetTempPath(), "JalneDor", productCode, "reports");
        Directory.CreateDirectory(reportDir);

        // File names use local time to the second, so a second report for the same product code
        // within the same second replaces the first.
        var fileName = $"report_{DateTime.Now:yyyyMMdd_HHmmss}.html";
        var filePath = Path.Combine(reportDir, fileName);
        File.WriteAllText(filePath, htmlContent, System.Text.Encoding.UTF8);

        return new HtmlReportResult
        {
            HasHtml = true,
            DisplayText = textParts,
            FilePath = filePath
        };
    }

    /// <summary>
    /// Placeholders are filled by Replace after the literal is built; body and product name go in
    /// verbatim with no HTML encoding, and the chart script is loaded from the network.
    /// </summary>
    public static string WrapHtmlReport(string bodyContent, string productName = "Insight")
    {
        // In a .NET custom format the "/" is the culture's date separator, so the footer date may
        // not show slashes.
        var timestamp = DateTime.Now.ToString("yyyy/MM/dd HH:mm");
        return $$"""
            <!DOCTYPE html>
            <html lang="ja">
            <head>
                <meta charset="UTF-8">
                <meta name="viewport" content="width=device-width, initial-scale=1.0">
                <title>Insight Report</title>
                <script src="https://cdn.jsdelivr.net/npm/chart.js@4"></script>
                <style>
                    * { margin: 0; padding: 0; box-sizing: border-box; }
                    body { font-family: 'Yu Gothic UI', 'Meiryo', 'Segoe UI', sans-serif; background: #f8f9fa; color: #1C1917; padding: 24px; line-height: 1.7; }
                    h1 { color: #B8942F; font-size: 1.6em; margin-bottom: 16px; border-bottom: 2px solid #B8942F; padding-bottom: 8px; }
                    h2 { color: #1C1917; font-size: 1.2em; margin: 20px 0 10px; }
                    h3 { color: #57534E; font-size: 1.05em; margin: 14px 0 8px; }
                    table { border-collapse: collapse; width: 100%; margin: 12px 0; background: #fff; border-radius: 8px; overflow: hidden; box-shadow: 0 1px 3px rgba(0,0,0,0.1); }
                    th { background: #B8942F; color: #fff; padding: 10px 14px; text-align: left; font-size: 0.9em; }
                    td { padding: 8px 14px; border-bottom: 1px solid #E7E2DA; font-size: 0.9em; }
                    tr:hover td { background: #FAF8F5; }
                    .card { background: #fff; border-radius: 12px; padding: 20px; margin: 16px 0; box-shadow: 0 2px 8px rgba(0,0,0,0.08); }
                    .kpi { display: inline-block; background: #fff; border-radius: 10px; padding: 16px 24px; margin: 6px; box-shadow: 0 1px 4px rgba(0,0,0,0.1); text-align: center; min-width: 140px; }
                    .kpi-value { font-size: 1.8em; font-weight: bold; color: #B8942F; }
                    .kpi-label { font-size: 0.85em; color: #57534E; margin-top: 4px; }
                    .status-good { color: #16A34A; } .status-warn { color: #CA8A04; } .status-bad { color: #DC2626; }
                    .chart-container { position: relative; max-width: 600px; margin: 16px auto; }
                    .footer { text-align: right; color: #999; font-size: 0.75em; margin-top: 30px; padding-top: 10px; border-top: 1px solid #E7E2DA; }
                    @media print { body { padding: 12px; } .footer { page-break-before: avoid; } }
                </style>
            </head>
            <body>
            <!--BODY_CONTENT-->
            <div class="footer">Generated by <!--PRODUCT_NAME--> — <!--TIMESTAMP--></div>
            </body>
            </html>
            """
            .Replace("<!--BODY_CONTENT-->", bodyContent)
            .Replace("<!--PRODUCT_NAME-->", productName)
            .Replace("<!--TIMESTAMP-->", timestamp);
    }

    public static void OpenInBrowser(string filePath)
    {
        // Empty or missing paths return silently; shell execution hands the file to its associated
        // program, and any launch failure is swallowed.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true
            });
        }
        catch { }
    }

    public static bool SaveTo(string sourcePath, string destinationPath)
    {
        try
        {
            // An existing destination is overwritten; any exception turns into false, so callers
            // cannot tell why the copy failed.
            File.Copy(sourcePath, destinationPath, true);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
