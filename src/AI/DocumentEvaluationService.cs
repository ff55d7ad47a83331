/*
 * Builds the prompt text for an AI review of a business document and turns the model's JSON reply
 * into a scored, graded result; it makes no network calls itself. Product codes map
 * case-insensitively to one of four document types. Each type has a fixed list of five weighted
 * dimensions, and optional per-type presets add weight overrides and extra checklist text.
 * BuildPrompt and ParseResult both call GetEffectiveWeights with the document type and preset id,
 * so the weights shown to the model match the ones used for scoring when both receive the same
 * preset id. ParseResult extracts the JSON, clamps each 1-5 score, maps the weighted mean onto
 * 0-100 and converts that to a grade through GradeThresholds, while the remaining static helpers
 * supply localized labels, colors, menu text, depth options and a plan check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuadeNo.AI
{
    /// <summary>
    /// ドキュメント評価のプロンプト構築・レスポンス解析ロジックを提供するサービス。
    /// HTTP 呼出はこのサービスでは行わない。
    /// </summary>
    public class DocumentEvaluationService
    {
        public const string FeatureKey = "document_evaluation";
        public const string RecommendedTier = "premium";
        public const int CreditsPerEvaluation = 1;
        public const int MaxOutputTokens = 8192;

        // ── Grade Thresholds (0-100 scale) ─────────────────

        public static readonly IReadOnlyDictionary<EvaluationGrade, int> GradeThresholds =
            new Dictionary<EvaluationGrade, int>
            {
                [EvaluationGrade.S] = 90,
                [EvaluationGrade.A] = 75,
                [EvaluationGrade.B] = 60,
                [EvaluationGrade.C] = 40,
                [EvaluationGrade.D] = 0,
            };

        /// <summary>
        /// Hex color per grade, read through GetGradeColor; a grade value without an entry here
        /// gets that method's fallback color instead of an exception.
        /// </summary>
        public static readonly IReadOnlyDictionary<EvaluationGrade, string> GradeColors =
            new Dictionary<EvaluationGrade, string>
            {
                [EvaluationGrade.S] = "#B8942F", // gold
                [EvaluationGrade.A] = "#16A34A", // green
                [EvaluationGrade.B] = "#2563EB", // blue
                [EvaluationGrade.C] = "#CA8A04", // amber
                [EvaluationGrade.D] = "#DC2626", // red
            };

        // ── Product Code → Document Type Mapping ───────────

        private static readonly Dictionary<string, EvaluationDocumentType> s_productMap =
            new Dictionary<string, EvaluationDocumentType>(StringComparer.OrdinalIgnoreCase)
            {
                ["INSS"] = EvaluationDocumentType.Slide,
                ["IOSH"] = EvaluationDocumentType.Spreadsheet,
                ["IOSD"] = EvaluationDocumentType.Document,
                ["INMV"] = EvaluationDocumentType.Video,
                ["IAOF"] = EvaluationDocumentType.Document,
            };

        /// <summary>プロダクトコードからドキュメント種別を解決する。対応外は null。</summary>
        public static EvaluationDocumentType? GetDocumentType(string productCode)
        {
            // The lookup ignores case because s_productMap uses OrdinalIgnoreCase, so "inss" and
            // "INSS" both resolve to Slide. An unknown code yields null rather than a default enum
            // value, so "unsupported" stays distinguishable from a real type.
            return s_productMap.TryGetValue(productCode, out var docType) ? docType : (EvaluationDocumentType?)null;
        }

        /// <summary>プロダクトコードが評価機能の対象か判定する。</summary>
        public static bool IsSupported(string productCode)
        {
            // Uses the same case-insensitive key test as GetDocumentType, so IsSupported is true
            // exactly when GetDocumentType returns a value.
            return s_productMap.ContainsKey(productCode);
        }

        // ── Evaluation Dimensions ──────────────────────────

        private static readonly Dictionary<EvaluationDocumentType, List<EvaluationDimension>> s_dimensions =
            new Dictionary<EvaluationDocumentType, List<EvaluationDimension>>
            {
                [EvaluationDocumentType.Slide] = new List<EvaluationDimension>
                {
                    new EvaluationDimension { Key = "story_design", Name = "Story Design", NameJa = "ストーリー設計", Description = "Overall narrative structure (situation → problem → solution), MECE structure of key points", DescriptionJa = "プレゼン全体の物語構成（状況→課題→解決策）、キーポイントのMECE構成", Weight = 0.25 },
                    new EvaluationDimension { Key = "message_clarity", Name = "Message Clarity", NameJa = "メッセージの明確さ", Description = "One slide = one message, concise title, focused content", DescriptionJa = "1スライド1メッセージ、タイトルの簡潔さ、内容の焦点", Weight = 0.25 },
                    new EvaluationDimension { Key = "text_density", Name = "Text Density & Readability", NameJa = "文字量と可読性", Description = "Appropriate text volume, font size, bullet hierarchy", DescriptionJa = "適切な文字量、フォントサイズ、箇条書き階層", Weight = 0.20 },
                    new EvaluationDimension { Key = "evidence_persuasion", Name = "Evidence & Persuasion", NameJa = "根拠と説得力", Description = "Data-backed claims, chart usage, source citations", DescriptionJa = "データに基づく主張、グラフ活用、出典明示", Weight = 0.15 },
                    new EvaluationDimension { Key = "audience_fit", Name = "Audience Fit", NameJa = "対象者への適合", Description = "Terminology level, assumptions, tone matching target audience", DescriptionJa = "用語レベル、前提知識、対象者に合ったトーン", Weight = 0.15 },
                },
                [EvaluationDocumentType.Spreadsheet] = new List<EvaluationDimension>
                {
                    new EvaluationDimension { Key = "data_architecture", Name = "Data Architecture", NameJa = "データ設計", Description = "Sheet structure, naming, header clarity, data types", DescriptionJa = "シート構成、命名規則、ヘッダー明確性、データ型", Weight = 0.20 },
                    new EvaluationDimension { Key = "calculation_integrity", Name = "Calculation Integrity", NameJa = "計算の整合性", Description = "Formula correctness, cross-reference consistency, edge cases", DescriptionJa = "数式の正確性、相互参照の一貫性、エッジケース", Weight = 0.20 },
                    new EvaluationDimension { Key = "business_insight", Name = "Business Insight", NameJa = "ビジネス洞察", Description = "KPI selection, trend analysis, anomaly detection", DescriptionJa = "KPI選定、トレンド分析、異常値検出", Weight = 0.25 },
                    new EvaluationDimension { Key = "decision_support", Name = "Decision Support", NameJa = "意思決定支援", Description = "Actionable conclusions, scenario analysis, clear recommendations", DescriptionJa = "実行可能な結論、シナリオ分析、明確な推奨", Weight = 0.20 },
                    new EvaluationDimension { Key = "operability", Name = "Operability", NameJa = "運用性", Description = "Input validation, protection, documentation, maintainability", DescriptionJa = "入力検証、保護設定、ドキュメント化、保守性", Weight = 0.15 },
                },
                [EvaluationDocumentType.Document] = new List<EvaluationDimension>
                {
                    new EvaluationDimension { Key = "structure_flow", Name = "Structure & Flow", NameJa = "構成と流れ", Description = "Logical section order, heading hierarchy, transitions", DescriptionJa = "論理的なセクション順序、見出し階層、接続", Weight = 0.20 },
                    new EvaluationDimension { Key = "writing_precision", Name = "Writing Precision", NameJa = "文章の正確さ", Description = "Grammar, terminology consistency, conciseness", DescriptionJa = "文法、用語の一貫性、簡潔さ", Weight = 0.20 },
                    new EvaluationDimension { Key = "argumentation", Name = "Argumentation", NameJa = "論証力", Description = "Evidence support, logical flow, counterargument handling", DescriptionJa = "根拠の裏付け、論理展開、反論への対応", Weight = 0.25 },
                    new EvaluationDimension { Key = "reader_fit", Name = "Reader Fit", NameJa = "読者への適合", Description = "Tone, assumed knowledge level, formatting for audience", DescriptionJa = "トーン、前提知識レベル、対象者向けフォーマット", Weight = 0.15 },
                    new EvaluationDimension { Key = "actionability", Name = "Actionability", NameJa = "実行可能性", Description = "Clear next steps, responsibilities, deadlines", DescriptionJa = "明確な次ステップ、責任者、期限", Weight = 0.20 },
                },
                [EvaluationDocumentType.Video] = new List<EvaluationDimension>
                {
                    new EvaluationDimension { Key = "content_structure", Name = "Content Structure", NameJa = "コンテンツ構成", Description = "Opening hook, logical flow, chapter breaks, conclusion", DescriptionJa = "冒頭の引き、論理的な流れ、チャプター分割、まとめ", Weight = 0.25 },
                    new EvaluationDimension { Key = "narration_quality", Name = "Narration Quality", NameJa = "ナレーション品質", Description = "Script clarity, pacing, terminology explanation", DescriptionJa = "台本の明確さ、テンポ、用語説明", Weight = 0.25 },
                    new EvaluationDimension { Key = "visual_narrative", Name = "Visual Narrative", NameJa = "視覚的ストーリー", Description = "Image-text sync, visual cue effectiveness", DescriptionJa = "画像とテキストの同期、視覚的手がかりの有効性", Weight = 0.20 },
                    new EvaluationDimension { Key = "audience_engagement", Name = "Audience Engagement", NameJa = "視聴者エンゲージメント", Description = "Attention retention, interactivity cues, call to action", DescriptionJa = "注意の維持、インタラクティブ要素、行動喚起", Weight = 0.15 },
                    new EvaluationDimension { Key = "production_quality", Name = "Production Quality", NameJa = "制作品質", Description = "Transitions, timing, subtitle accuracy", DescriptionJa = "トランジション、タイミング、字幕精度", Weight = 0.15 },
                },
            };

        /// <summary>ドキュメント種別に対応する評価観点一覧を取得する。</summary>
        public List<EvaluationDimension> GetDimensions(EvaluationDocumentType docType)
        {
            // Returns the list stored in s_dimensions itself, not a copy, so a caller that adds,
            // removes or edits entries changes the dimensions seen by every later prompt and
            // score. A type with no entry gets a fresh empty list.
            return s_dimensions.TryGetValue(docType, out var dims) ? dims : new List<EvaluationDimension>();
        }

        /// <summary>プロダクトコードから評価観点を取得する。</summary>
        public List<EvaluationDimension> GetDimensionsForProduct(string productCode)
        {
            // Chains the product-code lookup; an unsupported code gives an empty list rather than
            // null, so callers can iterate without a null check.
            var docType = GetDocumentType(productCode);
            return docType.HasValue ? GetDimensions(docType.Value) : new List<EvaluationDimension>();
        }

        // ── Document Presets ───────────────────────────────

        private static readonly List<EvaluationPreset> s_presets = new List<EvaluationPreset>
        {
            // ── Slide Presets ──
            new EvaluationPreset
            {
                // Presets are matched by DocType plus an exact, case-sensitive Id. WeightOverrides
                // replace only the keys they name, and the others keep their dimension defaults.
                // Here the three overrides plus the unchanged story_design and message_clarity
                // (0.25 each) give 0.25+0.25+0.15+0.25+0.10 = 1.0. Presets without WeightOverrides
                // score with the defaults.
                Id = "board_report", DocType = EvaluationDocumentType.Slide,
                LabelJa = "経営報告", LabelEn = "Board Report", Icon = "presentation",
                DescriptionJa = "取締役会・経営会議向け報告資料", DescriptionEn = "Board meeting presentation",
                WeightOverrides = new Dictionary<string, double> { ["evidence_persuasion"] = 0.25, ["audience_fit"] = 0.10, ["text_density"] = 0.15 },
                AdditionalGuidanceJa = "経営報告の追加チェックポイント:\n- エグゼクティブサマリー（1枚目）だけで報告の要旨が伝わるか\n- 数値にはすべて前期比・予算比の比較があるか\n- ネガティブ情報（課題・リスク）が隠されず正直に提示されているか\n- 意思決定を求める場合、選択肢と推奨案が明示されているか\n- 所要時間に対してスライド枚数が適切か（目安: 1枚/2分）",
                AdditionalGuidanceEn = "Board report checklist:\n- Executive summary (slide 1) conveys the gist\n- All figures include YoY / budget comparison\n- Negative info (issues/risks) presented honestly\n- Decision requests include options and recommendations\n- Slide count appropriate for presentation time (~1 slide/2 min)",
            },
            new EvaluationPreset
            {
                Id = "sales_proposal", DocType = EvaluationDocumentType.Slide,
                LabelJa = "営業提案", LabelEn = "Sales Proposal", Icon = "handshake",
                DescriptionJa = "顧客向け提案・営業資料", DescriptionEn = "Customer-facing sales proposal",
                WeightOverrides = new Dictionary<string, double> { ["evidence_persuasion"] = 0.25, ["audience_fit"] = 0.20, ["text_density"] = 0.10 },
                AdditionalGuidanceJa = "営業提案の追加チェックポイント:\n- 顧客の課題が冒頭3枚以内に明示されているか\n- 競合との差別化が具体的に示されているか\n- ROI/導入効果が定量的に示されているか\n- 導入ステップが明確か\n- CTA（次のアクション）が明示されているか",
                AdditionalGuidanceEn = "Sales proposal checklist:\n- Customer pain points in first 3 slides\n- Competitive differentiation shown concretely\n- ROI/benefits quantified\n- Implementation steps clear\n- CTA (next action) explicit",
            },
            new EvaluationPreset
            {
                Id = "training_material", DocType = EvaluationDocumentType.Slide,
                LabelJa = "研修資料", LabelEn = "Training Material", Icon = "graduation-cap",
                DescriptionJa = "社内研修・教育向け資料", DescriptionEn = "Internal training/education material",
                AdditionalGuidanceJa = "研修資料の追加チェックポイント:\n- 学習目標が冒頭で明示されているか\n- 段階的に難易度が上がる構成か\n- 演習・確認クイズが含まれているか\n- 専門用語に初出時の説明があるか",
                AdditionalGuidanceEn = "Training material checklist:\n- Learning objectives stated upfront\n- Progressive difficulty\n- Exercises/quizzes included\n- Technical terms explained on first use",
            },
            new EvaluationPreset
            {
                Id = "external_presentation", DocType = EvaluationDocumentType.Slide,
                LabelJa = "外部発表", LabelEn = "External Presentation", Icon = "megaphone",
                DescriptionJa = "カンファレンス・セミナー向け発表資料", DescriptionEn = "Conference/seminar presentation",
                AdditionalGuidanceJa = "外部発表の追加チェックポイント:\n- 自己紹介/会社紹介が簡潔か\n- 聴衆の前提知識に合った内容か\n- 質疑応答用の補足スライドがあるか",
                AdditionalGuidanceEn = "External presentation checklist:\n- Self/company intro is concise\n- Content matches audience knowledge level\n- Backup slides for Q&A",
            },

            // ── Spreadsheet Presets ──
            new EvaluationPreset
            {
                Id = "budget_actual", DocType = EvaluationDocumentType.Spreadsheet,
                LabelJa = "予実管理", LabelEn = "Budget vs. Actual", Icon = "bar-chart-2",
                DescriptionJa = "予算実績比較・差異分析", DescriptionEn = "Budget variance analysis",
                WeightOverrides = new Dictionary<string, double> { ["calculation_integrity"] = 0.25, ["business_insight"] = 0.25, ["operability"] = 0.10 },
                AdditionalGuidanceJa = "予実管理の追加チェックポイント:\n- 予算・実績・差異・達成率が揃っているか\n- 月次推移が把握できるか\n- 大きな差異に対する分析コメントがあるか\n- 通期着地見込みが示されているか",
                AdditionalGuidanceEn = "Budget vs. actual checklist:\n- Budget, actual, variance, achievement rate present\n- Monthly trends visible\n- Commentary on significant variances\n- Full-year forecast shown",
            },
            new EvaluationPreset
            {
                Id = "management_dashboard", DocType = EvaluationDocumentType.Spreadsheet,
                LabelJa = "経営ダッシュボード", LabelEn = "Management Dashboard", Icon = "layout-dashboard",
                DescriptionJa = "KPI ダッシュボード・経営指標", DescriptionEn = "KPI dashboard / management metrics",
                WeightOverrides = new Dictionary<string, double> { ["business_insight"] = 0.30, ["decision_support"] = 0.25, ["data_architecture"] = 0.15 },
                AdditionalGuidanceJa = "経営ダッシュボードの追加チェックポイント:\n- KPIが企業戦略と紐づいているか\n- 異常値・閾値アラートが設定されているか\n- ドリルダウン可能な構成か\n- 更新頻度に応じた日付表示があるか",
                AdditionalGuidanceEn = "Management dashboard checklist:\n- KPIs aligned with corporate strategy\n- Anomaly/threshold alerts set\n- Drill-down structure available\n- Date display matches update frequency",
            },
            new EvaluationPreset
            {
                Id = "data_analysis", DocType = EvaluationDocumentType.Spreadsheet,
                LabelJa = "データ分析", LabelEn = "Data Analysis", Icon = "scatter-chart",
                DescriptionJa = "データ分析・統計レポート", DescriptionEn = "Data analysis / statistical report",
                AdditionalGuidanceJa = "データ分析の追加チェックポイント:\n- データソースと取得日が明記されているか\n- 分析手法が適切か（サンプルサイズ、バイアス）\n- グラフの軸ラベル・凡例が正確か\n- 結論がデータから論理的に導かれているか",
                AdditionalGuidanceEn = "Data analysis checklist:\n- Data source and date documented\n- Methodology appropriate (sample size, bias)\n- Chart axes/legends accurate\n- Conclusions logically derived from data",
            },
            new EvaluationPreset
            {
                Id = "quotation_invoice", DocType = EvaluationDocumentType.Spreadsheet,
                LabelJa = "見積・請求", LabelEn = "Quotation / Invoice", Icon = "receipt",
                DescriptionJa = "見積書・請求書・帳票", DescriptionEn = "Quotation, invoice, business forms",
                WeightOverrides = new Dictionary<string, double> { ["calculation_integrity"] = 0.30, ["operability"] = 0.25, ["business_insight"] = 0.15 },
                AdditionalGuidanceJa = "見積・請求の追加チェックポイント:\n- 合計金額の計算が正確か（税込・税抜）\n- 発行日・有効期限が明記されているか\n- 宛先・発行者情報が正確か\n- 印刷レイアウトが適切か",
                AdditionalGuidanceEn = "Quotation/invoice checklist:\n- Total calculation accurate (tax inclusive/exclusive)\n- Issue date and validity period stated\n- Addressee and issuer info correct\n- Print layout appropriate",
            },

            // ── Document Presets ──
            new EvaluationPreset
            {
                Id = "proposal", DocType = EvaluationDocumentType.Document,
                LabelJa = "提案書", LabelEn = "Proposal", Icon = "file-text",
                DescriptionJa = "企画書・提案書", DescriptionEn = "Business proposal / planning document",
                WeightOverrides = new Dictionary<string, double> { ["argumentation"] = 0.30, ["actionability"] = 0.25, ["structure_flow"] = 0.15 },
                AdditionalGuidanceJa = "提案書の追加チェックポイント:\n- 背景→課題→解決策→効果の流れが論理的か\n- 費用対効果が定量的に示されているか\n- 実施スケジュールが具体的か\n- リスクと対策が述べられているか",
                AdditionalGuidanceEn = "Proposal checklist:\n- Background→Problem→Solution→Impact flow is logical\n- Cost-benefit quantified\n- Implementation schedule concrete\n- Risks and mitigations addressed",
            },
            new EvaluationPreset
            {
                Id = "meeting_minutes", DocType = EvaluationDocumentType.Document,
                LabelJa = "議事録", LabelEn = "Meeting Minutes", Icon = "clipboard-list",
                DescriptionJa = "会議議事録・打ち合わせメモ", DescriptionEn = "Meeting minutes / notes",
                WeightOverrides = new Dictionary<string, double> { ["actionability"] = 0.30, ["writing_precision"] = 0.25, ["argumentation"] = 0.15 },
                AdditionalGuidanceJa = "議事録の追加チェックポイント:\n- 日時・場所・出席者が記載されているか\n- 決定事項と未決事項が明確に分かれているか\n- アクションアイテムに担当者・期限があるか\n- 発言者が適切に記録されているか",
                AdditionalGuidanceEn = "Meeting minutes checklist:\n- Date, location, attendees recorded\n- Decisions vs. open items clearly separated\n- Action items have owners and deadlines\n- Speakers properly attributed",
            },
            new EvaluationPreset
            {
                Id = "report", DocType = EvaluationDocumentType.Document,
                LabelJa = "報告書", LabelEn = "Report", Icon = "file-bar-chart",
                DescriptionJa = "業務報告書・調査報告書", DescriptionEn = "Business / research report",
                AdditionalGuidanceJa = "報告書の追加チェックポイント:\n- エグゼクティブサマリーがあるか\n- データ・ファクトに基づいているか\n- 考察と事実が区別されているか\n- 参考文献・出典が明記されているか",
                AdditionalGuidanceEn = "Report checklist:\n- Executive summary present\n- Data/fact-based\n- Analysis vs. facts clearly distinguished\n- References/sources cited",
            },
            new EvaluationPreset
            {
                Id = "policy_contract", DocType = EvaluationDocumentType.Document,
                LabelJa = "規程・契約", LabelEn = "Policy / Contract", Icon = "scale",
                DescriptionJa = "社内規程・契約書・利用規約", DescriptionEn = "Internal policy, contract, terms of service",
                WeightOverrides = new Dictionary<string, double> { ["writing_precision"] = 0.30, ["structure_flow"] = 0.25, ["argumentation"] = 0.20, ["actionability"] = 0.15, ["reader_fit"] = 0.10 },
                AdditionalGuidanceJa = "規程・契約の追加チェックポイント:\n- 条項番号体系が一貫しているか\n- 定義語が初出で明確に定義されているか\n- 権利義務が曖昧なく記述されているか\n- 施行日・改定履歴があるか",
                AdditionalGuidanceEn = "Policy/contract checklist:\n- Article numbering consistent\n- Defined terms clearly defined on first use\n- Rights/obligations unambiguous\n- Effective date and revision history present",
            },

            // ── Video Presets ──
            new EvaluationPreset
            {
                Id = "training_video", DocType = EvaluationDocumentType.Video,
                LabelJa = "研修動画", LabelEn = "Training Video", Icon = "video",
                DescriptionJa = "社内研修・教育動画", DescriptionEn = "Internal training video",
                AdditionalGuidanceJa = "研修動画の追加チェックポイント:\n- 学習目標が冒頭で提示されているか\n- 1動画の長さが適切か（推奨: 5〜15分）\n- 要約・振り返りが末尾にあるか",
                AdditionalGuidanceEn = "Training video checklist:\n- Learning objectives presented upfront\n- Video length appropriate (recommended: 5-15 min)\n- Summary/recap at the end",
            },
            new EvaluationPreset
            {
                Id = "product_demo", DocType = EvaluationDocumentType.Video,
                LabelJa = "製品デモ", LabelEn = "Product Demo", Icon = "play-circle",
                DescriptionJa = "製品紹介・デモンストレーション動画", DescriptionEn = "Product demo video",
                AdditionalGuidanceJa = "製品デモの追加チェックポイント:\n- 課題提起→解決の流れが明確か\n- 操作手順が画面と連動しているか\n- CTA（試用申込・問合せ）が末尾にあるか",
                AdditionalGuidanceEn = "Product demo checklist:\n- Problem→Solution flow clear\n- Steps synced with screen\n- CTA (trial signup, contact) at end",
            },
            new EvaluationPreset
            {
                Id = "marketing_video", DocType = EvaluationDocumentType.Video,
                LabelJa = "マーケティング動画", LabelEn = "Marketing Video", Icon = "clapperboard",
                DescriptionJa = "プロモーション・ブランド動画", DescriptionEn = "Promotional / brand video",
                WeightOverrides = new Dictionary<string, double> { ["audience_engagement"] = 0.25, ["visual_narrative"] = 0.25, ["content_structure"] = 0.20, ["narration_quality"] = 0.15, ["production_quality"] = 0.15 },
                AdditionalGuidanceJa = "マーケティング動画の追加チェックポイント:\n- 冒頭5秒で視聴者の関心を掴めるか\n- ブランドメッセージが一貫しているか\n- ターゲット層に合ったトーンか",
                AdditionalGuidanceEn = "Marketing video checklist:\n- First 5 seconds grab attention\n- Brand message consistent\n- Tone matches target audience",
            },
            new EvaluationPreset
            {
                Id = "onboarding_video", DocType = EvaluationDocumentType.Video,
                LabelJa = "オンボーディング動画", LabelEn = "Onboarding Video", Icon = "user-plus",
                DescriptionJa = "新入社員・新規ユーザー向け導入動画", DescriptionEn = "New hire / new user onboarding video",
                AdditionalGuidanceJa = "オンボーディング動画の追加チェックポイント:\n- 全体の流れ（工程数・所要時間）が冒頭で示されているか\n- 用語が初出時に説明されているか\n- 完了後の次ステップが案内されているか",
                AdditionalGuidanceEn = "Onboarding video checklist:\n- Overview (steps, estimated time) shown upfront\n- Terms explained on first use\n- Next steps after completion guided",
            },
        };

        /// <summary>ドキュメント種別に対応するプリセット一覧を取得する。</summary>
        public List<EvaluationPreset> GetPresets(EvaluationDocumentType docType)
        {
            // Filters the shared preset list, keeping declaration order; the list is new, but its
            // elements are the shared preset objects.
            return s_presets.Where(p => p.DocType == docType).ToList();
        }

        /// <summary>ドキュメント種別に対応するプリセットの UI 用データを取得する。</summary>
        public List<(string Id, string Label, string Description, string Icon)> GetPresetsForUi(
            EvaluationDocumentType docType, string locale = "ja")
        {
            // Applies the same filter as GetPresets, projected to tuples whose label and
            // description come from the preset's locale-aware getters.
            return s_presets
                .Where(p => p.DocType == docType)
                .Select(p => (p.Id, p.GetLabel(locale), p.GetDescription(locale), p.Icon))
                .ToList();
        }

        /// <summary>プロダクトコードからプリセット一覧の UI 用データを取得する。</summary>
        public List<(string Id, string Label, string Description, string Icon)> GetPresetsForProduct(
            string productCode, string locale = "ja")
        {
            // An unsupported product code yields an empty tuple list, mirroring
            // GetDimensionsForProduct.
            var docType = GetDocumentType(productCode);
            return docType.HasValue ? GetPresetsForUi(docType.Value, locale) : new List<(string, string, string, string)>();
        }

        /// <summary>指定IDのプリセットを取得する。</summary>
        public EvaluationPreset GetPresetById(EvaluationDocumentType docType, string presetId)
        {
            // Both type and id must match, so an id that belongs to another document type returns
            // null; an unknown or null presetId also returns null.
            return s_presets.FirstOrDefault(p => p.DocType == docType && p.Id == presetId);
        }

        /// <summary>有効な重みマップを取得する（プリセットの overrides を適用）。</summary>
        public Dictionary<string, double> GetEffectiveWeights(EvaluationDocumentType docType, string presetId = null)
        {
            // Starts from the type's default weights, keyed by dimension key; an unknown type
            // gives an empty map, which makes CalculateOverallScore return 0.
            var dims = GetDimensions(docType);
            // Keys within each dimension list are distinct, which ToDictionary requires; a
            // duplicate key in s_dimensions would throw here.
            var weights = dims.ToDictionary(d => d.Key, d => d.Weight);
            // With no preset id the defaults come back unchanged; an id that matches no preset for
            // this type is handled the same way, through the null check below.
            if (presetId != null)
            {
                var preset = GetPresetById(docType, presetId);
                // The null-conditional covers both an unknown preset id and a preset that has no
                // overrides.
                if (preset?.WeightOverrides != null)
                {
                    foreach (var (key, value) in preset.WeightOverrides)
                    {
                        // Override keys that are not dimensions of this type are ignored, so a
                        // preset can reweight existing dimensions but never add one.
                        if (weights.ContainsKey(key))
                            weights[key] = value;
                    }
                }
            }
            // Each call builds a new dictionary, so callers may change the returned map without
            // affecting later calls.
            return weights;
        }

        // ── Scoring & Parsing ──────────────────────────────

        /// <summary>重み付きスコアを 0-100 に変換する: ((score - 1) / 4) * 100</summary>
        public int CalculateOverallScore(List<DimensionResult> dimensionResults,
            EvaluationDocumentType docType, string presetId = null)
        {
            // Each dimension's 1-5 score is multiplied by its effective weight. The sum is divided
            // by the weights actually used, and the resulting 1-5 mean is mapped linearly onto
            // 0-100.
            var weights = GetEffectiveWeights(docType, presetId);
            double weightedSum = 0;
            double totalWeight = 0;
            foreach (var result in dimensionResults)
            {
                // Results whose key is not a dimension of this type are skipped, and dimensions
                // missing from the results add nothing. Dividing by totalWeight keeps the mean on
                // the 1-5 scale even when only some dimensions came back. A key returned twice is
                // counted twice.
                if (weights.TryGetValue(result.Key, out var w))
                {
                    weightedSum += result.Score * w;
                    totalWeight += w;
                }
            }
            // Guards the division when the list was empty or no result matched a known key,
            // reporting 0 instead of NaN.
            if (totalWeight <= 0) return 0;
            double normalizedWeighted = weightedSum / totalWeight;
            // Worked example with default Slide weights and scores 4, 4, 3, 5, 2 for story_design,
            // message_clarity, text_density, evidence_persuasion, audience_fit: the mean is
            // 1.0+1.0+0.6+0.75+0.3 = 3.65, then (3.65-1)/4*100 = 66.25, which rounds to 66.
            // Math.Round defaults to banker's rounding, so an exact 62.5 becomes 62.
            return (int)Math.Round(((normalizedWeighted - 1) / 4.0) * 100);
        }

        /// <summary>0-100 スコアをグレードに変換する。</summary>
        public static EvaluationGrade ScoreToGrade(int score)
        {
            // Thresholds are checked from highest down and the first match wins: 90 or more is S,
            // 89 is A, 74 is B and 59 is C. Anything below 40, including negative input, falls
            // through to D. The cut-offs come from GradeThresholds, and this order assumes S > A >
            // B > C there.
            if (score >= GradeThresholds[EvaluationGrade.S]) return EvaluationGrade.S;
            if (score >= GradeThresholds[EvaluationGrade.A]) return EvaluationGrade.A;
            if (score >= GradeThresholds[EvaluationGrade.B]) return EvaluationGrade.B;
            if (score >= GradeThresholds[EvaluationGrade.C]) return EvaluationGrade.C;
            return EvaluationGrade.D;
        }

        /// <summary>グレードの表示ラベル（日英）を取得する。</summary>
        public static string GetGradeLabel(EvaluationGrade grade, string locale = "ja")
        {
            // Only the exact string "en" selects English; every other locale, including null or
            // "EN", gets Japanese labels. BuildPrompt does the opposite and uses English for
            // anything other than "ja".
            if (locale == "en")
            {
                // The discard arm covers D and any other enum value, in both languages.
                return grade switch
                {
                    EvaluationGrade.S => "Excellent",
                    EvaluationGrade.A => "Very Good",
                    EvaluationGrade.B => "Good",
                    EvaluationGrade.C => "Needs Improvement",
                    _ => "Poor",
                };
            }
            return grade switch
            {
                EvaluationGrade.S => "最優秀",
                EvaluationGrade.A => "優秀",
                EvaluationGrade.B => "良好",
                EvaluationGrade.C => "改善の余地あり",
                _ => "要改善",
            };
        }

        /// <summary>グレードの表示色（HEX）を取得する。</summary>
        public static string GetGradeColor(EvaluationGrade grade)
        {
            // Returns a fixed fallback color for a grade missing from GradeColors instead of
            // throwing.
            return GradeColors.TryGetValue(grade, out var color) ? color : "#6B7280";
        }

        // ── Prompt Construction ────────────────────────────

        /// <summary>
        /// 評価プロンプトを構築する。
        /// </summary>
        public string BuildPrompt(
            EvaluationDocumentType docType,
            EvaluationRequestOptions options = null)
        {
            // A null options object is replaced with defaults, and a null Locale becomes "ja"; any
            // locale other than "ja" produces the English prompt.
            options ??= new EvaluationRequestOptions();
            string locale = options.Locale ?? "ja";
            bool isJa = locale == "ja";
            var sb = new StringBuilder();
            // An unknown document type yields no dimensions and empty description and context
            // strings, so the prompt still builds but lists no evaluation dimensions.
            var dims = GetDimensions(docType);
            var docTypeDesc = GetDocumentTypeDescription(docType, isJa);

            // System role
            if (isJa)
            {
                // Sections are appended in a fixed order: role, document type and input shape,
                // depth, purpose, weighted dimensions, focus list, JSON schema, rubric, and a
                // closing instruction.
                sb.AppendLine("あなたはビジネスドキュメント評価の専門家です。");
                sb.AppendLine("日本のビジネスシーンにおけるドキュメント品質を熟知しており、");
                sb.AppendLine("コンサルタントの視点で実践的かつ具体的なフィードバックを提供します。");
            }
            else
            {
                sb.AppendLine("You are a business document evaluation expert.");
                sb.AppendLine("You have deep knowledge of document quality in professional business contexts");
                sb.AppendLine("and provide practical, specific feedback from a consultant's perspective.");
            }
            sb.AppendLine();

            // Document type context
            sb.AppendLine(isJa ? $"【対象ドキュメント: {docTypeDesc}】" : $"[Target Document: {docTypeDesc}]");
            // Tells the model what the input rows contain for this type, for slides row,
            // slideNumber, shapeId and text, which the location field of the schema later refers
            // back to.
            sb.AppendLine(GetDocumentTypeContext(docType, isJa));
            sb.AppendLine();

            // Depth instruction
            sb.AppendLine(GetDepthInstruction(options.Depth, isJa));
            // Depth changes only the wording, meaning the sentence count per dimension and how
            // many suggestions are requested; parsing and scoring do not depend on it.
            sb.AppendLine();

            // Purpose — preset takes precedence over raw purpose
            if (options.PresetId != null)
            {
                // A preset id takes priority over Purpose even when it matches no preset for this
                // type or its guidance is empty; in those cases neither the preset section nor the
                // free-text Purpose is written.
                var preset = GetPresetById(docType, options.PresetId);
                if (preset != null)
                {
                    // Guidance comes from the preset's locale-aware getter, while the heading
                    // below chooses LabelJa or LabelEn from isJa alone.
                    var guidance = preset.GetAdditionalGuidance(locale);
                    if (!string.IsNullOrEmpty(guidance))
                    {
                        sb.AppendLine(isJa ? $"## 文書目的: {preset.LabelJa}" : $"## Document Purpose: {preset.LabelEn}");
                        sb.AppendLine();
                        sb.AppendLine(isJa
                            ? "以下のチェックポイントも評価に含めてください。improvements には以下の観点からの改善提案も含めてください。"
                            : "Include the following checkpoints in your evaluation. Include improvement suggestions from these perspectives.");
                        sb.AppendLine();
                        // The checklist is inserted verbatim, and its embedded \n breaks become
                        // separate lines in the prompt.
                        sb.AppendLine(guidance);
                        sb.AppendLine();
                    }
                }
            }
            else if (!string.IsNullOrEmpty(options.Purpose))
            {
                // Free-text purpose is inserted as given, without escaping, and only when no
                // preset id was supplied.
                sb.AppendLine(isJa ? $"## 文書の目的: {options.Purpose}" : $"## Document Purpose: {options.Purpose}");
                sb.AppendLine();
            }

            // Dimensions
            var effectiveWeights = GetEffectiveWeights(docType, options.PresetId);
            // The weights printed in this section come from GetEffectiveWeights, the same call
            // CalculateOverallScore makes during ParseResult, so the model sees the weighting that
            // will score its answer when the same preset id is passed to both.
            sb.AppendLine(isJa ? "## 評価観点" : "## Evaluation Dimensions");
            sb.AppendLine();
            // Writes one numbered entry per dimension, in table order, each followed by a blank
            // line.
            for (int i = 0; i < dims.Count; i++)
            {
                var dim = dims[i];
                var w = effectiveWeights.TryGetValue(dim.Key, out var ew) ? ew : dim.Weight;
                // The weight becomes a whole percentage by truncation toward zero, not rounding;
                // 0.25 prints as 25%.
                var weightPct = (int)(w * 100);
                if (isJa)
                {
                    // The key is printed in quotes so the model can echo it in the "key" and
                    // "dimension" fields. Scoring matches keys exactly and case-sensitively
                    // against the weight map, so a misspelled key is left out of the overall
                    // score.
                    sb.AppendLine($"{i + 1}. **{dim.NameJa}** (key: \"{dim.Key}\", weight: {weightPct}%)");
                    sb.AppendLine($"   {dim.DescriptionJa}");
                }
                else
                {
                    sb.AppendLine($"{i + 1}. **{dim.Name}** (key: \"{dim.Key}\", weight: {weightPct}%)");
                    sb.AppendLine($"   {dim.Description}");
                }
                sb.AppendLine();
            }

            // Focus names are joined as given; they only add emphasis text and do not change
            // weights or scoring.
            if (options.FocusDimensions != null && options.FocusDimensions.Count > 0)
            {
                sb.AppendLine(isJa
                    ? $"**特に重視する観点**: {string.Join(", ", options.FocusDimensions)}"
                    : $"**Focus dimensions**: {string.Join(", ", options.FocusDimensions)}");
                sb.AppendLine();
            }

            // Output format
            sb.AppendLine(isJa ? "## 出力ルール" : "## Output Rules");
            sb.AppendLine();
            // The schema below is an illustrative template, with "1-5" and a pipe-separated list
            // standing for allowed values, and it is wrapped in a json fence. ParseResult accepts
            // a reply with or without such a fence.
            sb.AppendLine(isJa
                ? "以下の JSON 形式で評価結果を返してください。JSON 以外のテキストは含めないでください。"
                : "Return the evaluation result in the following JSON format. Do not include any text other than JSON.");
            sb.AppendLine();
            sb.AppendLine("```json");
            sb.AppendLine("{");
            sb.AppendLine("  \"dimensions\": [");
            sb.AppendLine("    {");
            sb.AppendLine("      \"key\": \"dimension_key\",");
            sb.AppendLine($"      \"score\": 1-5,");
            sb.AppendLine(isJa ? "      \"feedback\": \"この観点の評価コメント\"" : "      \"feedback\": \"Evaluation comment for this dimension\"");
            sb.AppendLine("    }");
            sb.AppendLine("  ],");
            sb.AppendLine(isJa ? "  \"strengths\": [\"具体的な箇所を引用した強み\"]," : "  \"strengths\": [\"Specific strengths with location references\"],");
            sb.AppendLine("  \"improvements\": [");
            sb.AppendLine("    {");
            // Priority values and location formats are only requested here; ParseResult passes the
            // improvements through without checking them.
            sb.AppendLine("      \"priority\": \"high\" | \"medium\" | \"low\",");
            sb.AppendLine("      \"dimension\": \"dimension_key\",");
            sb.AppendLine(isJa ? "      \"suggestion\": \"具体的な改善提案（何を、どう変えるか）\"," : "      \"suggestion\": \"Specific improvement (what to change and how)\",");
            sb.AppendLine(isJa ? "      \"location\": \"該当箇所（スライド N / セル B5 / 第N段落 / シーン N など）\"" : "      \"location\": \"Location (slide N / cell B5 / paragraph N / scene N)\"");
            sb.AppendLine("    }");
            sb.AppendLine("  ],");
            sb.AppendLine(isJa ? "  \"summary\": \"総合評価（2-3文）\"" : "  \"summary\": \"Overall evaluation (2-3 sentences)\"");
            sb.AppendLine("}");
            sb.AppendLine("```");
            sb.AppendLine();

            // The 1-5 rubric matches the clamp range in ParseResult and the (score - 1) / 4
            // mapping in CalculateOverallScore, so 5 maps to 100, 3 to 50 and 1 to 0.
            sb.AppendLine(isJa ? "## スコアリング基準" : "## Scoring Rubric");
            sb.AppendLine();
            if (isJa)
            {
                sb.AppendLine("- 5: 模範的 — 改善の余地がほぼない");
                sb.AppendLine("- 4: 優秀 — 細かい改善で完璧になる");
                sb.AppendLine("- 3: 良好 — 基本は押さえているが改善点がある");
                sb.AppendLine("- 2: 改善必要 — 重要な問題がある");
                sb.AppendLine("- 1: 不十分 — 根本的な見直しが必要");
            }
            else
            {
                sb.AppendLine("- 5: Exemplary — virtually no room for improvement");
                sb.AppendLine("- 4: Excellent — minor tweaks for perfection");
                sb.AppendLine("- 3: Good — basics covered but improvements needed");
                sb.AppendLine("- 2: Needs improvement — significant issues present");
                sb.AppendLine("- 1: Insufficient — fundamental revision needed");
            }
            sb.AppendLine();
            sb.AppendLine(isJa
                ? "率直かつ建設的に評価してください。お世辞は不要です。改善提案は具体的な箇所と方法を示してください。"
                : "Be candid and constructive. No flattery needed. Improvement suggestions should specify location and method.");

            // The returned text holds instructions only; no document data is appended here.
            return sb.ToString();
        }

        /// <summary>
        /// AI レスポンスをパースして DocumentEvaluationResult を返す。
        /// ```json ブロックの有無に対応。パース失敗時は null。
        /// </summary>
        public DocumentEvaluationResult ParseResult(
            string responseText, EvaluationDocumentType docType, string presetId = null)
        {
            // Every failure, whether null text, no JSON, malformed JSON or an exception while
            // scoring, ends in the catch and returns null, so callers receive no error detail.
            try
            {
                // When there is neither a fence nor a usable brace pair, ExtractJson returns the
                // whole trimmed text, which then fails to deserialize and lands in the catch.
                string jsonText = ExtractJson(responseText);
                // An empty extraction, such as an empty fenced block, returns null before any
                // deserialization is attempted.
                if (string.IsNullOrEmpty(jsonText)) return null;

                // Property names match case-insensitively through s_jsonOpts, so "dimensions" and
                // "Dimensions" both bind.
                var raw = JsonSerializer.Deserialize<EvaluationRawResponse>(jsonText, s_jsonOpts);
                // A reply with no dimensions counts as a failed parse rather than a zero score.
                if (raw == null || raw.Dimensions.Count == 0) return null;

                // Clamp scores
                foreach (var d in raw.Dimensions)
                    d.Score = Math.Clamp(d.Score, 1, 5);

                // Scores were clamped in place just above, so a 7 becomes 5 and a 0 becomes 1.
                // This keeps the overall score within 0-100, and the clamped values are also what
                // the result's Dimensions list carries.
                int overallScore = CalculateOverallScore(raw.Dimensions, docType, presetId);
                // The grade uses the rounded integer, so a weighted result of 89.6 rounds to 90
                // and reaches S.
                var grade = ScoreToGrade(overallScore);

                // The result keeps the model's full dimension list, including entries with unknown
                // keys that did not count toward the score; EvaluatedAt is local time.
                return new DocumentEvaluationResult
                {
                    OverallScore = overallScore,
                    OverallGrade = grade,
                    Summary = raw.Summary,
                    Dimensions = raw.Dimensions,
                    Strengths = raw.Strengths,
                    Improvements = raw.Improvements,
                    EvaluatedAt = DateTime.Now,
                    DocumentType = docType,
                    PresetId = presetId,
                };
            }
            catch
            {
                return null;
            }
        }

        // ── Credit Check ──────────────────────────────────

        /// <summary>指定プランが評価機能を利用可能か判定する。</summary>
        public static bool CanUse(string plan)
        {
            // Case is ignored through ToUpperInvariant; only TRIAL, BIZ, ENT and FREE return true,
            // and any other plan string returns false.
            return plan.ToUpperInvariant() switch
            {
                "TRIAL" or "BIZ" or "ENT" or "FREE" => true,
                _ => false,
            };
        }

        // ── Menu Configuration ─────────────────────────────

        /// <summary>メニュー用の表示テキストを取得する。</summary>
        public static (string Title, string Subtitle, string Label) GetMenuLabels(string locale = "ja")
        {
            // As with the grade labels, only "en" gives English, and every other value falls back
            // to Japanese.
            return locale == "en"
                ? (Title: "Document Evaluation", Subtitle: "AI-powered multi-dimensional document evaluation", Label: "Evaluate")
                : (Title: "ドキュメント評価", Subtitle: "AI による多角的ドキュメント評価", Label: "評価する");
        }

        /// <summary>評価の深さオプション一覧を取得する。</summary>
        public static List<(EvaluationDepth Value, string Label, string Description)> GetDepthOptions(string locale = "ja")
        {
            // Each tuple pairs a depth value with a label and a summary. The suggestion counts in
            // the summaries follow the ones GetDepthInstruction asks the model for.
            return locale == "en"
                ? new List<(EvaluationDepth, string, string)>
                {
                    (EvaluationDepth.Quick, "Quick", "Brief feedback per dimension, up to 3 suggestions"),
                    (EvaluationDepth.Standard, "Standard", "2-3 sentence feedback, ~5 suggestions"),
                    (EvaluationDepth.Thorough, "Thorough", "Detailed analysis, 8+ suggestions with specific locations"),
                }
                : new List<(EvaluationDepth, string, string)>
                {
                    (EvaluationDepth.Quick, "クイック", "各観点の簡潔なフィードバック、改善提案3件程度"),
                    (EvaluationDepth.Standard, "標準", "各観点2〜3文のフィードバック、改善提案5件程度"),
                    (EvaluationDepth.Thorough, "詳細", "各観点の詳細分析、改善提案8件以上・具体的な箇所付き"),
                };
        }

        // ── Private Helpers ────────────────────────────────

        private static string GetDocumentTypeDescription(EvaluationDocumentType docType, bool isJa) => docType switch
        {
            EvaluationDocumentType.Slide => isJa ? "PowerPoint プレゼンテーション" : "PowerPoint Presentation",
            EvaluationDocumentType.Spreadsheet => isJa ? "Excel スプレッドシート" : "Excel Spreadsheet",
            EvaluationDocumentType.Document => isJa ? "Word ドキュメント" : "Word Document",
            EvaluationDocumentType.Video => isJa ? "動画コンテンツ" : "Video Content",
            _ => "",
        };

        /// <summary>
        /// Supplies the input-description lines of the prompt for each type; an unrecognized type
        /// returns an empty string, so only a blank line is appended.
        /// </summary>
        private static string GetDocumentTypeContext(EvaluationDocumentType docType, bool isJa) => docType switch
        {
            EvaluationDocumentType.Slide => isJa
                ? "入力データの各行は row、slideNumber、shapeId、text の構造を持ちます。\n全スライドを俯瞰的に把握した上で評価してください。"
                : "Input data rows have the structure: row, slideNumber, shapeId, text.\nEvaluate after grasping all slides holistically.",
            EvaluationDocumentType.Spreadsheet => isJa
                ? "入力データはセル値・数式・シート構成を含みます。\nシート間の関連性も考慮して評価してください。"
                : "Input data includes cell values, formulas, and sheet structure.\nConsider cross-sheet relationships in your evaluation.",
            EvaluationDocumentType.Document => isJa
                ? "入力データは文書の段落・見出し・テーブル構成を含みます。\n文書全体の一貫性と流れを評価してください。"
                : "Input data includes paragraphs, headings, and table structure.\nEvaluate overall document consistency and flow.",
            EvaluationDocumentType.Video => isJa
                ? "入力データはシーン・ナレーション・字幕テキストを含みます。\n動画全体の流れとメッセージの一貫性を評価してください。"
                : "Input data includes scenes, narration, and subtitle text.\nEvaluate overall video flow and message consistency.",
            _ => "",
        };

        /// <summary>
        /// Quick and Thorough are matched explicitly; the discard arm returns the Standard text for
        /// Standard and for any other value.
        /// </summary>
        private static string GetDepthInstruction(EvaluationDepth depth, bool isJa) => depth switch
        {
            EvaluationDepth.Quick => isJa
                ? "【評価の深さ: クイック】\n各観点について1文の簡潔なフィードバックと、主要な改善提案を3件程度提示してください。"
                : "[Evaluation Depth: Quick]\nProvide one-sentence feedback per dimension and up to 3 key improvement suggestions.",
            EvaluationDepth.Thorough => isJa
                ? "【評価の深さ: 詳細】\n各観点について4〜5文の詳細なフィードバックと、改善提案を8件以上、具体的な箇所を必ず明示して提示してください。"
                : "[Evaluation Depth: Thorough]\nProvide 4-5 sentence feedback per dimension and 8+ improvement suggestions with specific locations.",
            _ => isJa
                ? "【評価の深さ: 標準】\n各観点について2〜3文のフィードバックと、主要な改善提案を5件程度提示してください。"
                : "[Evaluation Depth: Standard]\nProvide 2-3 sentence feedback per dimension and about 5 key improvement suggestions.",
        };

        /// <summary>
        /// Tries two strategies in order: first a fenced code block with or without a json tag,
        /// otherwise the span from the first '{' to the last '}'. For example, "Here: {\"a\":1}
        /// thanks" yields {"a":1}. A null text makes Regex.Match throw ArgumentNullException, which
        /// ParseResult's catch turns into null.
        /// </summary>
        private static string ExtractJson(string text)
        {
            // Try ```json ... ``` fenced block first
            var match = System.Text.RegularExpressions.Regex.Match(
                text, @"```(?:json)?\s*\n?([\s\S]*?)```", System.Text.RegularExpressions.RegexOptions.Singleline);
            // The lazy capture stops at the first closing fence, so only the first code block is
            // used, trimmed of surrounding whitespace.
            if (match.Success) return match.Groups[1].Value.Trim();

            // Try to find raw JSON object by matching braces
            int start = text.IndexOf('{');
            // With no opening brace there is nothing to slice, so the trimmed text is handed on
            // and left for the deserializer to reject.
            if (start < 0) return text.Trim();
            int end = text.LastIndexOf('}');
            // Also covers text whose last '}' comes before its first '{', where a slice would have
            // a negative length.
            if (end <= start) return text.Trim();
            // Taking the last '}' keeps nested objects whole, but a brace in text after the object
            // would be included in the slice too.
            return text.Substring(start, end - start + 1);
        }

        /// <summary>
        /// A single options instance is reused for every deserialization; case-insensitive names
        /// let the model's lower-case fields bind to the response properties.
        /// </summary>
        private static readonly JsonSerializerOptions s_jsonOpts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        };
    }
}
