/*
 * Describes one report template for a product: its output file format, Japanese and English names,
 * descriptions and structure prompts, and tags. GetName and GetDescription pick the language.
 */
namespace QuadeNo.AI.Report;

/// <summary>レポートの出力形式。</summary>
public enum ReportOutputFormat
{
    Xlsx,
    Pptx,
    Docx
}

/// <summary>
/// 製品別レポートテンプレート 1 件。
/// </summary>
public class ReportTemplate
{
    public string Id { get; init; } = string.Empty;
    public string ProductCode { get; init; } = string.Empty;
    public int Order { get; init; }
    public string NameJa { get; init; } = string.Empty;
    public string NameEn { get; init; } = string.Empty;
    public string DescriptionJa { get; init; } = string.Empty;
    public string DescriptionEn { get; init; } = string.Empty;
    public string Icon { get; init; } = string.Empty;
    public ReportOutputFormat OutputFormat { get; init; }
    public IReadOnlyList<string> Tags { get; init; } = [];
    public bool RequiresContextData { get; init; }
    public string StructurePromptJa { get; init; } = string.Empty;
    public string StructurePromptEn { get; init; } = string.Empty;

    /// <summary>
    /// Only exactly "en" selects English. Any other value, such as "EN" or "en-US", falls back to
    /// Japanese.
    /// </summary>
    public string GetName(string locale = "ja") => locale == "en" ? NameEn : NameJa;
    public string GetDescription(string locale = "ja") => locale == "en" ? DescriptionEn : DescriptionJa;
}
