/*
 * Splits a model response into display text and a list of artifact blocks, and supplies the prompt
 * text that asks the model to produce them. Parse first removes complete artifact tags. Only if
 * none exist does it try a single unterminated tag, and only if that also fails does it fall back
 * to html, mermaid and svg fenced blocks through ExtractCodeBlocks. Each pass removes what it
 * extracts, so later passes and the final text never see it. When nothing but artifacts remained,
 * the display text becomes a summary built with GetTypeIcon or from the artifact count.
 */
using System.Text.RegularExpressions;

namespace QuadeNo.AI.Artifact;

/// <summary>
/// Parses AI response text to extract inline Artifact blocks.
/// Supports both &lt;artifact&gt; tags and fenced code blocks (```html, ```mermaid, etc.).
/// </summary>
public static class ArtifactParser
{
    /// <summary>
    /// Lazy content stops at the first closing tag, so two tagged blocks become two matches rather
    /// than one spanning both; type must come before title, and both need double quotes.
    /// </summary>
    private static readonly Regex s_artifactTagRegex = new(
        @"<artifact\s+type=""(?<type>[^""]+)""\s+title=""(?<title>[^""]*)""\s*>\s*(?<content>[\s\S]*?)\s*</artifact>",
        RegexOptions.Compiled);

    /// <summary>
    /// Greedy content anchored at the end of the string takes everything after the opening tag, for
    /// a response cut off before its closing tag.
    /// </summary>
    private static readonly Regex s_artifactUnclosedRegex = new(
        @"<artifact\s+type=""(?<type>[^""]+)""\s+title=""(?<title>[^""]*)""\s*>\s*(?<content>[\s\S]+)$",
        RegexOptions.Compiled);

    // Fallback: detect raw ```html blocks in AI response and convert to Artifacts
    private static readonly Regex s_htmlBlockRegex = new(
        @"```html\s*\n([\s\S]*?)```",
        RegexOptions.Compiled);

    /// <summary>
    /// As with the html pattern, the language word must be followed by optional whitespace and a
    /// newline, and the block ends at the next triple backtick.
    /// </summary>
    private static readonly Regex s_mermaidBlockRegex = new(
        @"```mermaid\s*\n([\s\S]*?)```",
        RegexOptions.Compiled);

    private static readonly Regex s_svgBlockRegex = new(
        @"```svg\s*\n([\s\S]*?)```",
        RegexOptions.Compiled);

    /// <summary>
    /// Extract artifacts from AI response text.
    /// Returns the cleaned display text (artifacts removed) and list of artifacts.
    /// Supports both &lt;artifact&gt; tags and fenced code blocks as fallback.
    /// </summary>
    public static ArtifactParseResult Parse(string content)
    {
        // Null, empty or whitespace input is returned unchanged, with Artifacts left at the result
        // type's default.
        if (string.IsNullOrWhiteSpace(content))
            return new ArtifactParseResult { DisplayText = content };

        var artifacts = new List<ArtifactBlock>();
        var displayText = content;

        // Pass 1: Extract complete <artifact> blocks
        var regionMatches = s_artifactTagRegex.Matches(displayText);
        // Walking matches from last to first keeps each stored Index valid, because removing a
        // later span never shifts an earlier one. Example: matches at 10 and 50 are removed at 50
        // first, then at 10.
        for (int i = regionMatches.Count - 1; i >= 0; i--)
        {
            var match = regionMatches[i];
            // Inserting at the front while walking backwards leaves the list in document order.
            artifacts.Insert(0, new ArtifactBlock
            {
                Type = ParseType(match.Groups["type"].Value),
                Title = match.Groups["title"].Value,
                Content = match.Groups["content"].Value.Trim()
            });
            displayText = displayText.Remove(match.Index, match.Length);
        }

        // Pass 1b: Extract unclosed <artifact> tags (truncated responses)
        if (artifacts.Count == 0)
        {
            // Runs only on text with no complete tag, so a match is an opening tag whose closing
            // tag never arrived; the leftmost such tag wins and its content runs to the end of the
            // text.
            var unclosedMatch = s_artifactUnclosedRegex.Match(displayText);
            if (unclosedMatch.Success)
            {
                artifacts.Add(new ArtifactBlock
                {
                    Type = ParseType(unclosedMatch.Groups["type"].Value),
                    Title = unclosedMatch.Groups["title"].Value,
                    Content = unclosedMatch.Groups["content"].Value.Trim()
                });
                // This drops everything from the opening tag to the end, so no text after a
                // truncated tag reaches the display text.
                displayText = displayText.Remove(unclosedMatch.Index, unclosedMatch.Length);
            }
        }

        // Pass 2: Fallback — extract raw fenced code blocks as Artifacts
        // Only if no <artifact> blocks were found
        if (artifacts.Count == 0)
        {
            // Each call appends after the blocks already found, so the list is grouped by type
            // (html, then mermaid, then svg), with document order kept only within a type.
            displayText = ExtractCodeBlocks(displayText, s_htmlBlockRegex, ArtifactType.Html, "HTML Report", artifacts);
            displayText = ExtractCodeBlocks(displayText, s_mermaidBlockRegex, ArtifactType.Mermaid, "Diagram", artifacts);
            displayText = ExtractCodeBlocks(displayText, s_svgBlockRegex, ArtifactType.Svg, "SVG Image", artifacts);
        }

        // Also clears the blank lines left where blocks were cut out.
        displayText = displayText.Trim();

        // If display text is empty after artifact extraction, generate a summary
        if (string.IsNullOrWhiteSpace(displayText) && artifacts.Count > 0)
        {
            // One artifact yields its type icon and title; two or more yield a fixed Japanese
            // sentence holding the count. Text that is non-empty after trimming is kept as is.
            displayText = artifacts.Count == 1
                ? $"{GetTypeIcon(artifacts[0].Type)} {artifacts[0].Title}"
                : $"{artifacts.Count} 件のドキュメントを作成しました。";
        }

        return new ArtifactParseResult
        {
            DisplayText = displayText,
            Artifacts = artifacts.ToArray()
        };
    }

    /// <summary>
    /// Extract fenced code blocks as artifact blocks (fallback for when AI doesn't use &lt;artifact&gt; tags).
    /// </summary>
    private static string ExtractCodeBlocks(string text, Regex regex, ArtifactType type, string defaultTitle, List<ArtifactBlock> artifacts)
    {
        // Works on the text left by earlier passes, adds its blocks to the shared list and returns
        // the text with those blocks removed.
        var matches = regex.Matches(text);
        // Going backwards lets each Remove use indices from the original match set. Each block is
        // inserted at the same position, so the artifacts keep document order.
        var insertAt = artifacts.Count;
        for (int i = matches.Count - 1; i >= 0; i--)
        {
            var match = matches[i];
            // Group 1 is the body between the opening fence line and the closing fence, stored
            // trimmed.
            var blockContent = match.Groups[1].Value.Trim();

            // Try to extract title from HTML <title> tag
            var title = defaultTitle;
            // A title element is searched for case-insensitively in every block type, not just
            // html. Example: a body holding <TITLE> Q3 Sales </TITLE> gets the title Q3 Sales.
            var titleMatch = Regex.Match(blockContent, @"<title>([^<]+)</title>", RegexOptions.IgnoreCase);
            if (titleMatch.Success)
                title = titleMatch.Groups[1].Value.Trim();
            else if (type == ArtifactType.Html)
            {
                // Try to extract from h1
                var h1Match = Regex.Match(blockContent, @"<h1[^>]*>([^<]+)</h1>", RegexOptions.IgnoreCase);
                // Only reached for html without a title element; [^<]+ rejects an h1 with nested
                // tags, which leaves the default title.
                if (h1Match.Success)
                    title = h1Match.Groups[1].Value.Trim();
            }

            artifacts.Insert(insertAt, new ArtifactBlock
            {
                Type = type,
                Title = title,
                Content = blockContent
            });

            text = text.Remove(match.Index, match.Length);
        }
        return text;
    }

    /// <summary>
    /// Matching ignores case, and any unrecognised type string falls back to Html, so a misspelled
    /// type still yields an artifact.
    /// </summary>
    private static ArtifactType ParseType(string typeStr) => typeStr.ToLowerInvariant() switch
    {
        "html" => ArtifactType.Html,
        "chart" => ArtifactType.Chart,
        "table" => ArtifactType.Table,
        "mermaid" => ArtifactType.Mermaid,
        "markdown" => ArtifactType.Markdown,
        "svg" => ArtifactType.Svg,
        _ => ArtifactType.Html
    };

    /// <summary>
    /// Markdown and any unlisted value share the same icon.
    /// </summary>
    public static string GetTypeIcon(ArtifactType type) => type switch
    {
        ArtifactType.Html => "📊",
        ArtifactType.Chart => "📈",
        ArtifactType.Table => "📋",
        ArtifactType.Mermaid => "🗺",
        ArtifactType.Markdown => "📄",
        ArtifactType.Svg => "🎨",
        _ => "📄"
    };

    /// <summary>
    /// Get the system prompt extension that teaches the AI how to create Artifacts.
    /// </summary>
    public static string GetSystemPromptExtension(string locale = "ja")
    {
        // Only the exact string en selects English; any other value, including other casings or
        // region forms such as en-US, gets the Japanese text.
        if (locale == "en")
            return """
                ## Artifact Output (MANDATORY)

                **CRITICAL RULE**: Whenever the user asks you to summarize, analyze, compare, evaluate, report, explain, or organize information,
                you MUST output an Artifact. Do NOT respond with plain text only. The Artifact is the primary deliverable — your text response is just a brief introduction (2-3 sentences max).

                This is a core product experience. Every knowledge-work request MUST produce a beautifully formatted HTML document.

                Format:
                <artifact type="html" title="Title of the document">
                HTML content here (complete HTML with <html><head><body> tags)
                </artifact>

                Available types: html, chart, table, mermaid, svg

                **When to ALWAYS generate an Artifact** (no exceptions):
                - "Summarize this" / "Summarize the document" → Summary report Artifact
                - "Analyze" / "Evaluate" / "Assess" → Analysis report Artifact
                - "Compare" / "What are the differences" → Comparison table Artifact
                - "Create a report" / "Make a table" → Report/table Artifact
                - "List" / "Organize" / "Categorize" → Structured list Artifact
                - "Explain" / "How does this work" → Explanation document Artifact
                - Any request where the output exceeds 3 paragraphs → Artifact

                **Quality requirements for HTML Artifacts:**
                - Professional, executive-ready design — as if created by a top design agency
                - Brand colors: Gold (#B8942F) for headings/accents, Ivory (#FAF8F5) for backgrounds, White (#FFFFFF) for cards
                - Clean typography: system-ui font stack, generous line-height (1.7), proper heading hierarchy
                - Visual structure: section cards with subtle shadows, colored dividers, key metrics in highlight boxes
                - Data visualization: use tables with alternating row colors, progress bars, or Chart.js charts where appropriate
                - For charts, include Chart.js v4 via CDN: https://cdn.jsdelivr.net/npm/chart.js@4
                - For diagrams, use Mermaid syntax (type="mermaid")
                - Always include complete, self-contained HTML (the file opens standalone in a browser)
                - Mobile-responsive design with max-width container

                **Your text response pattern:**
                1. One sentence acknowledging the request
                2. One sentence with the key insight or conclusion
                3. The Artifact block (this is the main output)
                """;

        // Gives the same tag format and type list as the English text, so either one leads to the
        // tag pattern that Parse tries first.
        return """
            ## Artifact 出力（必須ルール）

            **最重要ルール**: ユーザーが要約・分析・比較・評価・レポート・説明・整理を依頼した場合、
            必ず Artifact を出力してください。テキストだけで回答してはいけません。
            Artifact が本体の成果物であり、テキスト応答は簡潔な導入文（2〜3文）に留めてください。

            これは製品の中核体験です。知的作業の依頼には、必ず美しくフォーマットされた HTML ドキュメントを生成してください。

            形式:
            <artifact type="html" title="ドキュメントのタイトル">
            HTML コンテンツ（<html><head><body> タグを含む完全な HTML）
            </artifact>

            利用可能な type: html, chart, table, mermaid, svg

            **必ず Artifact を生成する場面**（例外なし）:
            - 「要約して」「まとめて」→ 要約レポート Artifact
            - 「分析して」「評価して」「チェックして」→ 分析レポート Artifact
            - 「比較して」「違いは？」→ 比較表 Artifact
            - 「レポート作って」「表にして」→ レポート/表 Artifact
            - 「一覧にして」「整理して」「分類して」→ 構造化リスト Artifact
            - 「説明して」「仕組みは？」→ 解説ドキュメント Artifact
            - 3段落を超える出力 → Artifact

            **HTML Artifact の品質要件:**
            - プロフェッショナルで経営層に見せられるデザイン — トップデザイン会社が作ったかのような品質
            - ブランドカラー: Gold (#B8942F) を見出し・アクセント、Ivory (#FAF8F5) を背景、White (#FFFFFF) をカードに使用
            - 洗練されたタイポグラフィ: system-ui フォント、行間 1.7、見出し階層を明確に
            - 視覚的構造: セクションカードにさりげない影、カラー区切り線、主要指標はハイライトボックスで強調
            - データ可視化: 交互行カラーの表、プログレスバー、Chart.js チャートを適宜使用
            - グラフには Chart.js v4 を CDN で読み込む: https://cdn.jsdelivr.net/npm/chart.js@4
            - 図には Mermaid 記法を使用（type="mermaid"）
            - 必ず単体でブラウザで開ける完全な HTML を出力する
            - モバイルレスポンシブ対応（max-width コンテナ）

            **テキスト応答のパターン:**
            1. リクエストへの簡潔な応答（1文）
            2. 主要な発見・結論の要点（1文）
            3. Artifact ブロック（これが本体の出力）
            """;
    }
}
