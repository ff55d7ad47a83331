/*
 * Defines the data types for an LLM-based document evaluation. Enums fix the document kind,
 * evaluation depth, grade and suggestion priority. The JSON-mapped classes, DimensionResult,
 * ImprovementSuggestion and EvaluationRawResponse, take the model's reply, and
 * DocumentEvaluationResult holds the final scored result. EvaluationDimension, EvaluationPreset
 * and EvaluationRequestOptions hold the criteria, the per-format settings and the request choices,
 * and the preset getters pick English only for the exact locale "en".
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace QuadeNo.AI;

/// <summary>評価対象のドキュメント形式。</summary>
public enum EvaluationDocumentType
{
    /// <summary>
    /// Unknown is value 0, the default, so a DocumentEvaluationResult whose DocumentType is never
    /// set reads as Unknown.
    /// </summary>
    Unknown,
    Word,
    Excel,
    PowerPoint,
    Pdf,
    Text,
    /// <summary>
    /// These continue the implicit numbering at 6 through 9, so inserting a member above them
    /// shifts every stored integer value.
    /// </summary>
    Slide, Spreadsheet, Document, Video
}

/// <summary>評価の詳細度。</summary>
public enum EvaluationDepth
{
    /// <summary>簡易版: 主要3項目のみ。</summary>
    Quick,
    /// <summary>標準: 推奨5項目 + 重大指摘。</summary>
    Standard,
    /// <summary>詳細: 全項目 + 業界ガイドライン整合性。</summary>
    Thorough
}

/// <summary>評価グレード（総合スコアに応じた相対評価）。</summary>
public enum EvaluationGrade
{
    /// <summary>
    /// Grades run from F = 0 to S = 5, so a higher grade compares greater, and an unset
    /// OverallGrade reads as F.
    /// </summary>
    F,
    D,
    C,
    B,
    A,
    S
}

/// <summary>改善提案の優先度。</summary>
public enum ImprovementPriority
{
    /// <summary>
    /// High is value 0 and so is the enum default, whereas the Priority property maps unrecognized
    /// text to Medium.
    /// </summary>
    High,
    Medium,
    Low
}

/// <summary>
/// 評価基準の単一項目（LLM プロンプトで使用される次元）。
/// ドキュメント形式ごとに <see cref="DocumentEvaluationService"/> で
/// 推奨次元セットと重みが定義される。
/// </summary>
public class EvaluationDimension
{
    /// <summary>次元の一意キー（例: completeness）。</summary>
    public string Key { get; set; } = "";

    /// <summary>英語表示名。</summary>
    public string Name { get; set; } = "";

    /// <summary>日本語表示名。</summary>
    public string NameJa { get; set; } = "";

    /// <summary>英語評価指針。</summary>
    public string Description { get; set; } = "";

    /// <summary>日本語評価指針。</summary>
    public string DescriptionJa { get; set; } = "";

    /// <summary>文書形式ごとの基本重み（0.0〜1.0）。</summary>
    public double Weight { get; set; }
}

/// <summary>
/// 1 次元の評価結果。LLM の Structured Output（JSON）をパースする際の入れ物。
/// JSON プロパティ名は snake_case で受け取る想定。
/// </summary>
public class DimensionResult
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    /// <summary>
    /// The score is not range-checked here, and a fractional JSON number fails to deserialize into
    /// this int.
    /// </summary>
    [JsonPropertyName("score")]
    public int Score { get; set; }

    [JsonPropertyName("feedback")]
    public string Feedback { get; set; } = "";

    /// <summary>
    /// MaxScore is a fixed get-only value, so System.Text.Json writes it when serializing and
    /// ignores it when reading.
    /// </summary>
    public int MaxScore => 5;
}

/// <summary>改善提案の個別項目。</summary>
public class ImprovementSuggestion
{
    /// <summary>
    /// Location is null when the reply omits it.
    /// </summary>
    [JsonPropertyName("location")]
    public string? Location { get; set; }

    /// <summary>
    /// The default "medium" applies when the reply omits priority; an explicit JSON null sets null,
    /// which Priority also maps to Medium.
    /// </summary>
    [JsonPropertyName("priority")]
    public string PriorityText { get; set; } = "medium";

    /// <summary>
    /// This derived enum is kept out of JSON so that only the text round-trips; "HIGH" maps to High
    /// and "urgent" maps to Medium.
    /// </summary>
    [JsonIgnore]
    public ImprovementPriority Priority
        => PriorityText?.ToLowerInvariant() switch
        {
            "high" => ImprovementPriority.High,
            "low" => ImprovementPriority.Low,
            _ => ImprovementPriority.Medium
        };

    [JsonPropertyName("dimension")]
    public string Dimension { get; set; } = "";

    [JsonPropertyName("suggestion")]
    public string Suggestion { get; set; } = "";
}

/// <summary>
/// LLM が返す評価の Raw JSON。<see cref="DocumentEvaluationService.ParseResult"/> がパースして
/// <see cref="DocumentEvaluationResult"/> に変換する。
/// </summary>
public class EvaluationRawResponse
{
    /// <summary>
    /// These initializers leave lists empty rather than null when the reply omits an array,
    /// although an explicit JSON null still sets null.
    /// </summary>
    [JsonPropertyName("dimensions")]
    public List<DimensionResult> Dimensions { get; set; } = new();

    [JsonPropertyName("strengths")]
    public List<string> Strengths { get; set; } = new();

    [JsonPropertyName("improvements")]
    public List<ImprovementSuggestion> Improvements { get; set; } = new();

    [JsonPropertyName("summary")]
    public string Summary { get; set; } = "";
}

/// <summary>
/// 最終的な評価結果。UI バインディング用に
/// 総合スコア・グレード・強み・改善提案を含む。
/// </summary>
public class DocumentEvaluationResult
{
    public string Summary { get; set; } = "";
    /// <summary>
    /// OverallScore and OverallGrade are not computed here and hold whatever value is assigned to
    /// them.
    /// </summary>
    public int OverallScore { get; set; }
    public EvaluationGrade OverallGrade { get; set; }
    public List<DimensionResult> Dimensions { get; set; } = new();
    public List<string> Strengths { get; set; } = new();
    public List<ImprovementSuggestion> Improvements { get; set; } = new();
    public EvaluationDocumentType DocumentType { get; set; }
    /// <summary>
    /// PresetId is null unless it is assigned.
    /// </summary>
    public string? PresetId { get; set; }
    /// <summary>
    /// The default is local time taken when the object is constructed.
    /// </summary>
    public DateTime EvaluatedAt { get; set; } = DateTime.Now;
}

/// <summary>文書形式ごとの評価プリセット。<see cref="DocumentEvaluationService"/> で定義する。</summary>
public class EvaluationPreset
{
    /// <summary>プリセットの一意 ID（word / excel / powerpoint / pdf / text）。</summary>
    public string Id { get; set; } = "";

    /// <summary>対応する文書形式。</summary>
    public EvaluationDocumentType DocType { get; set; }

    /// <summary>英語ラベル。</summary>
    public string LabelEn { get; set; } = "";

    /// <summary>日本語ラベル。</summary>
    public string LabelJa { get; set; } = "";

    /// <summary>英語説明。</summary>
    public string DescriptionEn { get; set; } = "";

    /// <summary>日本語説明。</summary>
    public string DescriptionJa { get; set; } = "";

    /// <summary>UI アイコン（Emoji または ObjectIcon 名）。</summary>
    public string Icon { get; set; } = "";

    /// <summary>ユーザが手動で任意の次元を重み付けしたい場合の上書き。</summary>
    public Dictionary<string, double>? WeightOverrides { get; set; }

    /// <summary>LLM プロンプトに埋め込む追加ガイダンス（英語）。</summary>
    public string? AdditionalGuidanceEn { get; set; }

    /// <summary>LLM プロンプトに埋め込む追加ガイダンス（日本語）。</summary>
    public string? AdditionalGuidanceJa { get; set; }

    /// <summary>ロケールに応じてラベルを返す。</summary>
    public string GetLabel(string locale = "ja") => locale == "en" ? LabelEn : LabelJa;

    /// <summary>ロケールに応じて説明を返す。</summary>
    public string GetDescription(string locale = "ja") => locale == "en" ? DescriptionEn : DescriptionJa;

    /// <summary>ロケールに応じた追加ガイダンスを返す。</summary>
    public string? GetAdditionalGuidance(string locale = "ja") => locale == "en" ? AdditionalGuidanceEn : AdditionalGuidanceJa;
}

/// <summary>
/// <see cref="DocumentEvaluationService.BuildPrompt"/> に渡すリクエストオプション。
/// </summary>
public class EvaluationRequestOptions
{
    /// <summary>用途に応じた評価の重点（例: ["completeness", "features.numericalAccuracy"]）。</summary>
    public List<string>? FocusDimensions { get; set; }

    /// <summary>評価の詳細度（既定は <see cref="EvaluationDepth.Standard"/>）。</summary>
    public EvaluationDepth Depth { get; set; } = EvaluationDepth.Standard;

    /// <summary>プロンプトに用いるロケール（既定は ja）。</summary>
    public string Locale { get; set; } = "ja";

    /// <summary>プリセット ID（word/excel/powerpoint/pdf/text）。null ならヒューリスティック検出。</summary>
    public string? PresetId { get; set; }

    /// <summary>評価目的（例: "製品仕様書"）。LLM に追加文脈として渡す。</summary>
    public string? Purpose { get; set; }
}
