/*
 * Data passed from ArtifactParser to ArtifactManager: the artifact kind, one extracted block, and
 * the parse result that pairs display text with the blocks.
 */
namespace QuadeNo.AI.Artifact;

/// <summary>Artifact の種別。</summary>
public enum ArtifactType
{
    Html,
    Chart,
    Table,
    Mermaid,
    Markdown,
    Svg
}

/// <summary>AI 応答から抽出した Artifact 1 件。</summary>
public class ArtifactBlock
{
    /// <summary>
    /// Type decides how ArtifactManager.ToHtml renders Content; only Mermaid and Markdown get their
    /// own page layout.
    /// </summary>
    public ArtifactType Type { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}

/// <summary>ArtifactParser.Parse の結果（表示用テキストと抽出した Artifact）。</summary>
public class ArtifactParseResult
{
    public string DisplayText { get; set; } = string.Empty;
    public ArtifactBlock[] Artifacts { get; set; } = [];
}
