/*
 * Builds compact text summaries of large spreadsheets, Word-style documents, slide decks and PDFs,
 * mostly with Japanese labels, and prints exact sub-ranges of the same data on request.
 * EstimateTokens and ShouldCompress decide by size whether to compress. The Compress* methods
 * produce the summaries, GetCompressionNotice supplies the leading note, and
 * GetDrillDownToolDefinition describes a tool whose four target types line up with the four
 * GetDetail* methods. Those methods print the requested range in full from the same input lists
 * that were summarized. Every method is static and keeps no state; each one builds its output in a
 * fresh StringBuilder.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace QuadeNo.AI;

/// <summary>
/// トークン削減用のドキュメント圧縮ロジック。以下の処理を行う:
///   1. トークン数の概算判定
///   2. 文書タイプに応じた構造化要約
///   3. 圧縮済みであることを示す注記と、詳細取得ツール定義の提供
///
/// LLM 呼び出し自体は呼び出し元が行う前提とし、本ヘルパーは
/// 「圧縮結果のフォーマット」「要約トリガ条件」「詳細取得結果の整形」を担当する。
/// </summary>
public static class DocumentCompressor
{
    /// <summary>既定の圧縮しきい値（2,000 トークン）。</summary>
    public const int CompressionThresholdTokens = 2000;

    /// <summary>サンプル表示行数上限（Head の行数、Tail の行数）。</summary>
    public const int HeadSampleRows = 5;
    /// <summary>
    /// Together with HeadSampleRows this caps the sample at 8 rows, so CompressSpreadsheet prints a
    /// sheet of 8 or fewer rows in full.
    /// </summary>
    public const int TailSampleRows = 3;

    /// <summary>
    /// 粗いトークン数概算。厳密なトークナイザーは使わない。
    /// CJK 文字は 1.5 トークン相当として扱い、それ以外は 4 文字 = 1 トークンとする。
    /// </summary>
    public static int EstimateTokens(string text)
    {
        // Null and empty text both count as 0 tokens, so ShouldCompress returns false for them.
        if (string.IsNullOrEmpty(text)) return 0;
        // Despite its name, this sums the weight of every character, CJK or not.
        double cjkWeight = 0;
        foreach (var ch in text)
        {
            // The loop walks UTF-16 chars, so a character outside the Basic Multilingual Plane
            // arrives as two surrogates, falls outside every range below and adds 0.5.
            if (IsCjk(ch)) cjkWeight += 1.5;
            else cjkWeight += 0.25;
        }
        // Math.Round rounds halves to even by default: 10 ASCII chars give 2.5 and round to 2, 6
        // give 1.5 and round to 2, and 3 kana give 4.5 and round to 4.
        return (int)Math.Round(cjkWeight);
    }

    /// <summary>
    /// The ranges are inclusive and hold only single UTF-16 chars; full-width Latin letters and
    /// symbols outside them weigh 0.25 like ASCII.
    /// </summary>
    private static bool IsCjk(char c)
        => (c >= '\u3040' && c <= '\u30FF') ||   // ひらがな・カタカナ
           (c >= '\u4E00' && c <= '\u9FFF') ||   // 漢字
           (c >= '\u3400' && c <= '\u4DBF') ||   // 漢字拡張A
           (c >= '\uAC00' && c <= '\uD7AF') ||   // ハングル
           (c >= '\uFF66' && c <= '\uFF9F');     // 半角カナ

    /// <summary>
    /// 文字列が圧縮しきい値を超えているかを判定する。
    /// </summary>
    public static bool ShouldCompress(string text)
        => EstimateTokens(text) > CompressionThresholdTokens;

    /// <summary>
    /// 圧縮済みドキュメントの表示時に添付する Note ブロックを返す。
    /// </summary>
    public static string GetCompressionNotice(string lang)
    {
        // A null or unrecognized language falls through to the English text, and the
        // case-insensitive match also accepts "JA".
        if (string.Equals(lang, "ja", StringComparison.OrdinalIgnoreCase))
        {
            // Both notices end with a blank line so a summary can be appended directly after them.
            return "※ このドキュメントは大きいため、構造化して圧縮した状態で表示しています。詳細が必要な場合は get_document_detail ツールで範囲を指定して取得してください。\n\n";
        }
        return "Note: This document has been Compressed (structurally summarized) because of its size. Use the get_document_detail tool with a range to retrieve specific regions.\n\n";
    }

    // ------------------------------------------------------------------
    // 文書タイプ別の構造化要約ビルダー
    // ------------------------------------------------------------------

    /// <summary>
    /// Excel/CSV 向けの圧縮（ヘッダー行なし）。
    /// </summary>
    public static string CompressSpreadsheet(
        string sheetName,
        IReadOnlyList<string[]> rows,
        int rowCount,
        int colCount)
        => CompressSpreadsheet(sheetName, rows, rowCount, colCount, null);

    /// <summary>
    /// Excel/CSV 向けの圧縮: シート名、行数、列数、ヘッダー行（あれば）、先頭・末尾のサンプル、統計を返す。
    /// </summary>
    public static string CompressSpreadsheet(
        string sheetName,
        IReadOnlyList<string[]> rows,
        int rowCount,
        int colCount,
        string[]? headerRow)
    {
        // This checks both the real list and the caller's rowCount, and either one being zero
        // gives the one-line marker; otherwise rowCount and colCount are printed as given and are
        // never checked against rows.
        if (rows.Count == 0 || rowCount == 0)
        {
            return $"[{sheetName}] 空のシート\n";
        }

        var sb = new StringBuilder();
        sb.Append("シート: ").Append(sheetName).Append('\n');
        sb.Append("行数: ").Append(rowCount).Append(", 列数: ").Append(colCount).Append('\n');

        // An empty header array is treated the same as null, so no header line and no column
        // statistics are printed.
        if (headerRow is { Length: > 0 })
        {
            // Null header cells are printed as empty strings between the separators.
            sb.Append("ヘッダー: ").Append(string.Join(" | ", headerRow.Select(h => h ?? ""))).Append("\n\n");
        }

        // 列統計（簡易）
        if (headerRow is { Length: > 0 } && rows.Count > 1)
        {
            sb.Append("列統計:\n");
            // The statistics assume rows[0] is the header itself and skip it, but the samples
            // below still start at rows[0].
            var dataRows = rows.Skip(1).ToList();
            for (int i = 0; i < headerRow.Length; i++)
            {
                // The numbered fallback applies only to null; an empty header name is printed as
                // an empty label.
                var name = headerRow[i] ?? $"列{i + 1}";
                // Short rows count as empty for the missing columns, as do whitespace cells; with
                // data rows ["x",""] and ["y"], column 1 shows 2/2 and column 2 shows 0/2.
                int nonEmpty = dataRows.Count(r => i < r.Length && !string.IsNullOrWhiteSpace(r[i]));
                sb.Append("  ").Append(name).Append(": ").Append(nonEmpty).Append('/').Append(dataRows.Count).Append(" 件\n");
            }
            sb.Append('\n');
        }

        // サンプル: 先頭 N 行
        sb.Append("サンプル:\n");
        // Head takes up to 5 rows. The tail starts at the later of the head end and Count - 3, so
        // the two never overlap. With 20 rows, rows 1-5 and 18-20 are printed and 12 are marked as
        // omitted. With 7 rows, tailStart is 5 and rows 6-7 follow with no omission marker.
        var head = Math.Min(HeadSampleRows, rows.Count);
        var tailStart = Math.Max(head, rows.Count - TailSampleRows);
        for (int i = 0; i < head; i++)
        {
            // Row numbers are 1-based positions in rows, so the header row, when it is included in
            // rows, is row 1.
            AppendRow(sb, rows[i], i + 1);
        }
        // The omission marker is printed only when a gap exists (more than 8 rows).
        if (tailStart > head)
        {
            sb.Append("  ... (中間 ").Append(tailStart - head).Append(" 行省略) ...\n");
        }
        for (int i = tailStart; i < rows.Count; i++)
        {
            AppendRow(sb, rows[i], i + 1);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Null cells print as empty and cell text is never shortened, so very wide rows pass through
    /// unchanged.
    /// </summary>
    private static void AppendRow(StringBuilder sb, string[] row, int rowNumber)
    {
        sb.Append("  row ").Append(rowNumber).Append(": ")
          .Append(string.Join(" | ", row.Select(c => c ?? ""))).Append('\n');
    }

    /// <summary>
    /// Word 向けの圧縮: 見出し階層、段落数、主要段落の抜粋を出力する。
    /// </summary>
    public static string CompressDocument(string fileName, IReadOnlyList<DocumentSection> sections, int paragraphCount, int wordCount, int totalPages)
    {
        var sb = new StringBuilder();
        sb.Append("ドキュメント: ").Append(fileName).Append('\n');
        // Pages, paragraphs and words are caller-supplied counts and are not derived from
        // sections.
        sb.Append('全').Append(totalPages).Append("ページ, ")
          .Append(paragraphCount).Append("段落, ")
          .Append(wordCount).Append("語\n\n");

        foreach (var s in sections)
        {
            if (!string.IsNullOrWhiteSpace(s.Heading))
            {
                // A Level of 0 or below still gets one '#', and a Level of 3 gets "###"; sections
                // with a blank heading print only their text.
                sb.Append(new string('#', Math.Max(1, s.Level))).Append(' ').Append(s.Heading).Append('\n');
            }
            if (!string.IsNullOrWhiteSpace(s.TextContent))
            {
                // Text longer than 500 chars keeps its first 500 plus "...", so 501 chars become
                // 503 and exactly 500 stay unchanged.
                var excerpt = s.TextContent.Length > 500 ? s.TextContent[..500] + "..." : s.TextContent;
                sb.Append(excerpt).Append("\n\n");
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// PowerPoint 向けの圧縮: スライド番号、タイトル、本文抜粋、ノート。
    /// </summary>
    public static string CompressPresentation(string fileName, IReadOnlyList<SlideInfo> slides)
    {
        var sb = new StringBuilder();
        sb.Append("プレゼンテーション: ").Append(fileName).Append('\n');
        // The total is the list length, while each slide shows its own Number, so the printed
        // numbers need not run 1..N.
        sb.Append('全').Append(slides.Count).Append("スライド\n\n");
        foreach (var slide in slides)
        {
            var title = string.IsNullOrWhiteSpace(slide.Title) ? "(無題)" : slide.Title;
            sb.Append("スライド ").Append(slide.Number).Append(": ").Append(title).Append('\n');
            if (!string.IsNullOrWhiteSpace(slide.FullText))
            {
                // Slides use a 300-char cut where documents and PDFs use 500; notes below are
                // printed uncut.
                var excerpt = slide.FullText.Length > 300 ? slide.FullText[..300] + "..." : slide.FullText;
                sb.Append(excerpt).Append('\n');
            }
            if (!string.IsNullOrWhiteSpace(slide.Notes))
            {
                sb.Append("[ノート] ").Append(slide.Notes).Append('\n');
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// PDF 向けの圧縮: ページ番号 + 各ページの先頭抜粋。
    /// </summary>
    public static string CompressPdf(string fileName, IReadOnlyList<PageInfo> pages)
    {
        var sb = new StringBuilder();
        sb.Append("PDF: ").Append(fileName).Append('\n');
        sb.Append('全').Append(pages.Count).Append("ページ\n\n");
        foreach (var p in pages)
        {
            sb.Append("ページ ").Append(p.Number).Append(":\n");
            // A null Text is printed as empty, so every page still gets its "ページ n:" header.
            var text = p.Text ?? "";
            if (text.Length > 500) text = text[..500] + "...";
            sb.Append(text).Append("\n\n");
        }
        return sb.ToString();
    }

    // ------------------------------------------------------------------
    // Drill-down: 詳細取得ツール
    // ------------------------------------------------------------------

    /// <summary>
    /// get_document_detail ツールの呼出結果を構成する。
    /// </summary>
    public static string GetDetailRows(IReadOnlyList<string[]> allRows, string[]? headerRow, int startRow, int endRow)
    {
        // startRow is 1-based, and only this start is checked; a start of 12 against 10 rows gives
        // the out-of-range message, while an end past the data is clamped below.
        if (allRows.Count == 0 || startRow > allRows.Count)
        {
            return $"範囲外: 要求された行 {startRow}〜{endRow} はデータ範囲外です（全 {allRows.Count} 行）\n";
        }
        var sb = new StringBuilder();
        // The heading echoes the requested numbers, not the clamped range that is actually
        // printed.
        sb.Append("行 ").Append(startRow).Append('〜').Append(endRow).Append(":\n");
        if (headerRow is { Length: > 0 })
        {
            sb.Append("ヘッダー: ").Append(string.Join(" | ", headerRow)).Append('\n');
        }
        // With 10 rows and a request for 0–15, from is 1 and to is 10; a reversed request such as
        // 5–3 prints the header and no rows.
        var from = Math.Max(1, startRow);
        var to = Math.Min(allRows.Count, endRow);
        for (int i = from; i <= to; i++)
        {
            // i is a 1-based row number, so i - 1 is the list index and i is the printed label.
            AppendRow(sb, allRows[i - 1], i);
        }
        return sb.ToString();
    }

    public static string GetDetailSections(IReadOnlyList<DocumentSection> sections, int startSection, int endSection)
    {
        var sb = new StringBuilder();
        // Sections are addressed by 0-based index and the end is inclusive; with 4 sections a
        // request for 2–10 prints sections[2] and sections[3], and an empty list makes to equal -1
        // so nothing prints.
        var from = Math.Max(0, startSection);
        var to = Math.Min(sections.Count - 1, endSection);
        for (int i = from; i <= to; i++)
        {
            var s = sections[i];
            // Unlike CompressDocument, the heading line is always written, even when blank, and
            // the full text is printed without a cut.
            sb.Append(new string('#', Math.Max(1, s.Level))).Append(' ').Append(s.Heading).Append('\n')
              .Append(s.TextContent).Append("\n\n");
        }
        return sb.ToString();
    }

    public static string GetDetailSlides(IReadOnlyList<SlideInfo> slides, int startSlide, int endSlide)
    {
        var sb = new StringBuilder();
        foreach (var s in slides)
        {
            // Slides are selected by their Number, not by position, in list order and with both
            // ends inclusive; a range that matches nothing returns an empty string.
            if (s.Number < startSlide || s.Number > endSlide) continue;
            sb.Append("--- スライド ").Append(s.Number).Append(": ").Append(s.Title).Append(" ---\n")
              .Append(s.FullText).Append('\n');
            if (!string.IsNullOrWhiteSpace(s.Notes))
            {
                sb.Append("[ノート] ").Append(s.Notes).Append('\n');
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }

    public static string GetDetailPages(IReadOnlyList<PageInfo> pages, int startPage, int endPage)
    {
        var sb = new StringBuilder();
        foreach (var p in pages)
        {
            // Pages are filtered the same way, by Number with both ends inclusive, and their full
            // text is printed uncut.
            if (p.Number < startPage || p.Number > endPage) continue;
            sb.Append("--- ページ ").Append(p.Number).Append(" ---\n").Append(p.Text).Append("\n\n");
        }
        return sb.ToString();
    }

    // ------------------------------------------------------------------
    // LLM へ渡す get_document_detail ツール定義
    // ------------------------------------------------------------------

    /// <summary>
    /// LLM のツール呼び出しに使用する「get_document_detail」ツール定義を返す。
    /// </summary>
    public static ToolDefinition GetDrillDownToolDefinition()
    {
        // A new definition is built on every call, and the schema is parsed from a constant
        // literal whose top level is an object, so AsObject receives a JSON object.
        return new ToolDefinition
        {
            Name = "get_document_detail",
            Description =
                "Fetch the original detail for a specific region of a compressed document " +
                "(rows / sections / slides / pages).",
            InputSchema = JsonNode.Parse("""
            {
                "type": "object",
                "properties": {
                    "target_type": {
                        "type": "string",
                        "enum": ["rows", "sections", "slides", "pages"],
                        "description": "Kind of target region"
                    },
                    "start": {
                        "type": "integer",
                        "description": "Start index / row / page / section number (1-based where applicable)"
                    },
                    "end": {
                        "type": "integer",
                        "description": "End index (inclusive)"
                    },
                    "reason": {
                        "type": "string",
                        "description": "Why this region is needed (for auditability)"
                    }
                },
                "required": ["target_type", "start", "end"]
            }
            """)!.AsObject()
        };
    }

    /// <summary>
    /// Word ドキュメントのセクション情報（Heading / TextContent の最小インタフェース）。
    /// </summary>
    public class DocumentSection
    {
        public string Heading { get; set; } = "";
        public string TextContent { get; set; } = "";
        /// <summary>
        /// Level sets the '#' count in both heading renderers, and values below 1 are drawn as one
        /// '#'.
        /// </summary>
        public int Level { get; set; } = 1;
    }

    /// <summary>プレゼンテーション圧縮用のスライド情報。</summary>
    public class SlideInfo
    {
        /// <summary>
        /// Number is both the displayed slide number and the key that GetDetailSlides filters on;
        /// it defaults to 0.
        /// </summary>
        public int Number { get; set; }
        public string Title { get; set; } = "";
        public string FullText { get; set; } = "";
        public string Notes { get; set; } = "";
    }

    /// <summary>PDF ページ情報。</summary>
    public class PageInfo
    {
        /// <summary>
        /// Number is both the displayed page number and the key that GetDetailPages filters on; it
        /// defaults to 0.
        /// </summary>
        public int Number { get; set; }
        public string Text { get; set; } = "";
    }
}
