/*
 * Keeps a fixed, in-memory catalog of report templates for five product codes and answers lookups
 * against it. Each entry pairs display text in Japanese and English with an output format, tags,
 * an Order value and a structure prompt describing the sheets, slides or sections to generate. The
 * single static list is built once and never modified here, and every query reads from it.
 * Product-code matching ignores case, while template Ids and tags are compared exactly. Lists
 * returned by product or tag are sorted by Order, and the UI list is built on top of the
 * by-product query.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeNo.AI.Report;

/// <summary>
/// 製品別レポートテンプレートのレジストリ。
/// </summary>
public static class ReportTemplateRegistry
{
    /// <summary>
    /// Holds all 26 templates in declaration order: 8 for IOSH, 6 for INSS, 6 for IOSD, 4 for INMV
    /// and 2 for IAOF. The same Id, "free-form", appears once in each of the five products, so an
    /// Id is unique only together with its product code; that is why GetById takes both. Within a
    /// product, Order runs 1, 2, 3 and so on, and free-form uses 99, so it sorts last in every
    /// Order-sorted result. A new template needs an Id not already used for its product and an
    /// Order below 99 if it should appear before free-form.
    /// </summary>
    private static readonly List<ReportTemplate> s_templates = new()
    {
        // ══════════════════════════════════════════════════════════════════
        // IOSH — 財務報告テンプレート（月次・予実・KPI・WBS・課題管理）
        // ══════════════════════════════════════════════════════════════════

        new ReportTemplate
        {
            // Each entry fills the same set of properties. Id plus ProductCode identify it, and
            // Order positions it in sorted lists. The NameJa/NameEn and
            // DescriptionJa/DescriptionEn pairs supply the display text that GetForUi requests per
            // locale. Icon is passed through to the UI unchanged. Tags feed GetByTag.
            // RequiresContextData is set only on entries whose prompt asks the model to read
            // context data. The two StructurePrompt strings are raw string literals holding
            // instructions for the model; the English version is often shorter than the Japanese
            // one rather than a line-for-line match, so editing one does not update the other.
            Id = "monthly-report",
            ProductCode = "IOSH",
            Order = 1,
            NameJa = "月次報告書",
            NameEn = "Monthly Report",
            DescriptionJa = "月次の売上・経費・利益をまとめた報告書",
            DescriptionEn = "Monthly sales, expenses, and profit report",
            Icon = "calendar",
            OutputFormat = ReportOutputFormat.Xlsx,
            Tags = ["finance", "monthly"],
            StructurePromptJa =
                """
                以下の構成で月次報告書を生成してください。
                sheets[0]: "月次サマリー"
                  - columns: 項目, 予算, 実績, 差異, 達成率(%), 前月比(%)
                  - rows: 売上高, 売上原価, 粗利益, 販管費（人件費/広告費/その他）, 営業利益, 営業外損益, 経常利益
                  - isSummary=true の合計行を適切に配置
                  - 差異列には formula を使用（実績-予算）
                  - 達成率列には formula を使用（実績/予算*100）
                  - freezePane: row=1, col=1

                sheets[1]: "月次推移"
                  - columns: 項目, 4月, 5月, ... , 3月, 累計
                  - rows: 売上高, 営業利益, 経常利益
                  - chartConfig: type="line", 売上高と営業利益の推移グラフ

                金額は千円単位、format="#,##0"を指定。
                """,
            StructurePromptEn =
                """
                Generate a monthly report with the following structure.
                sheets[0]: "Monthly Summary"
                  - columns: Item, Budget, Actual, Variance, Achievement(%), MoM(%)
                  - rows: Revenue, COGS, Gross Profit, SGA (Personnel/Marketing/Other), Operating Income, Non-operating, Ordinary Income
                  - Place isSummary=true total rows appropriately
                  - Variance column uses formula (Actual-Budget)
                  - Achievement column uses formula (Actual/Budget*100)
                  - freezePane: row=1, col=1

                sheets[1]: "Monthly Trend"
                  - columns: Item, Apr, May, ..., Mar, Total
                  - rows: Revenue, Operating Income, Ordinary Income
                  - chartConfig: type="line", Revenue and Operating Income trend

                Amounts in thousands, format="#,##0".
                """,
        },

        new ReportTemplate
        {
            Id = "budget-variance",
            ProductCode = "IOSH",
            Order = 2,
            NameJa = "予実差異分析",
            NameEn = "Budget Variance Analysis",
            DescriptionJa = "予算と実績の差異を部門別・科目別に分析",
            DescriptionEn = "Budget vs. actual variance analysis by department and account",
            Icon = "bar-chart-2",
            OutputFormat = ReportOutputFormat.Xlsx,
            Tags = ["finance", "analysis"],
            StructurePromptJa =
                """
                以下の構成で予実差異分析レポートを生成してください。
                sheets[0]: "部門別サマリー"
                  - columns: 部門, 予算, 実績, 差異, 達成率(%), 差異要因
                  - rows: 営業部, 開発部, 管理部, マーケティング部, 全社合計
                  - 差異要因列は主な原因を簡潔に記載

                sheets[1]: "科目別明細"
                  - columns: 勘定科目, 部門, 予算, 実績, 差異, 差異率(%), 備考
                  - rows: 主要勘定科目×部門の組み合わせ（20〜30行）
                  - 差異率が±10%を超える行は style="warning" を付与

                sheets[2]: "差異要因分析"
                  - columns: 項目, 影響額(千円), カテゴリ, 対策案
                  - rows: 差異の大きい項目上位10件
                  - カテゴリ: 価格差異/数量差異/為替差異/一時要因/構造要因

                金額は千円単位。
                """,
            StructurePromptEn =
                """
                Generate a budget variance analysis report.
                sheets[0]: "Department Summary"
                  - columns: Department, Budget, Actual, Variance, Achievement(%), Variance Factor
                sheets[1]: "Account Detail"
                  - columns: Account, Department, Budget, Actual, Variance, Variance%(%), Notes
                  - Rows with ±10% variance: style="warning"
                sheets[2]: "Variance Factor Analysis"
                  - columns: Item, Impact Amount, Category, Countermeasure
                  - Top 10 items by variance magnitude
                Amounts in thousands.
                """,
        },

        new ReportTemplate
        {
            Id = "kpi-dashboard",
            ProductCode = "IOSH",
            Order = 3,
            NameJa = "KPIダッシュボード",
            NameEn = "KPI Dashboard",
            DescriptionJa = "主要KPIの現在値・目標・推移を一覧表示",
            DescriptionEn = "Key performance indicators overview with targets and trends",
            Icon = "layout-dashboard",
            OutputFormat = ReportOutputFormat.Xlsx,
            Tags = ["management", "kpi"],
            StructurePromptJa =
                """
                以下の構成でKPIダッシュボードを生成してください。
                sheets[0]: "KPIサマリー"
                  - columns: KPI名, 単位, 目標値, 現在値, 達成率(%), ステータス, 前月値, 前月比(%)
                  - rows: 売上高, 営業利益率, 顧客数, 顧客単価, 解約率, NPS, 従業員満足度, 在庫回転率
                  - ステータス: 達成率>=100%="達成", >=80%="進捗中", <80%="要注意"
                  - freezePane: row=1, col=2

                sheets[1]: "月次推移"
                  - columns: KPI名, 4月〜3月の12列
                  - rows: 上記KPIの月次実績値
                  - chartConfig: type="bar", 主要KPIの推移

                sheets[2]: "アクションプラン"
                  - columns: KPI名, 課題, アクション, 担当, 期限, 優先度
                  - rows: ステータスが"要注意"のKPIに対するアクションプラン
                """,
            StructurePromptEn =
                """
                Generate a KPI dashboard.
                sheets[0]: "KPI Summary"
                  - columns: KPI, Unit, Target, Current, Achievement(%), Status, Prior Month, MoM(%)
                  - rows: Revenue, Op Margin, Customers, ARPU, Churn Rate, NPS, Employee Satisfaction, Inventory Turnover
                  - Status: >=100%="On Track", >=80%="In Progress", <80%="At Risk"
                sheets[1]: "Monthly Trend"
                  - 12 month columns with values
                sheets[2]: "Action Plan"
                  - Actions for "At Risk" KPIs
                """,
        },

        new ReportTemplate
        {
            Id = "test-specification",
            ProductCode = "IOSH",
            Order = 4,
            NameJa = "テスト仕様書",
            NameEn = "Test Specification",
            DescriptionJa = "機能テスト・結合テストの仕様書テンプレート",
            DescriptionEn = "Functional / integration test specification template",
            Icon = "clipboard-check",
            OutputFormat = ReportOutputFormat.Xlsx,
            Tags = ["development", "quality"],
            RequiresContextData = true,
            StructurePromptJa =
                """
                以下の構成でテスト仕様書を生成してください。コンテキストデータから機能を読み取り、テストケースを網羅的に生成してください。
                sheets[0]: "テスト概要"
                  - columns: 項目, 内容
                  - rows: テスト対象, テスト種別, テスト環境, 前提条件, テスト期間, 担当者

                sheets[1]: "テストケース"
                  - columns: No, テスト区分, 機能名, テストケース名, 前提条件, 手順, 期待結果, 優先度, 結果, 備考
                  - rows: コンテキストから読み取った機能に基づく網羅的なテストケース
                  - 優先度: High/Medium/Low
                  - 結果列は空（実施時に記入）
                  - freezePane: row=1, col=3

                sheets[2]: "不具合管理"
                  - columns: No, 発見日, テストケースNo, 概要, 重要度, ステータス, 担当, 修正予定日, 備考
                  - rows: （空テンプレート — ヘッダーのみ）
                """,
            StructurePromptEn =
                """
                Generate a test specification. Read features from context data and generate comprehensive test cases.
                sheets[0]: "Test Overview" - summary info
                sheets[1]: "Test Cases" - columns: No, Category, Feature, Case Name, Preconditions, Steps, Expected Result, Priority, Result, Notes
                sheets[2]: "Bug Tracking" - empty template with headers
                """,
        },

        new ReportTemplate
        {
            Id = "wbs-project-plan",
            ProductCode = "IOSH",
            Order = 5,
            NameJa = "WBS・プロジェクト計画",
            NameEn = "WBS / Project Plan",
            DescriptionJa = "WBS（作業分解構造）とガントチャート用データ",
            DescriptionEn = "Work Breakdown Structure with Gantt chart data",
            Icon = "gantt-chart",
            OutputFormat = ReportOutputFormat.Xlsx,
            Tags = ["project", "planning"],
            RequiresContextData = true,
            StructurePromptJa =
                """
                以下の構成でWBS・プロジェクト計画を生成してください。コンテキストデータからプロジェクト情報を読み取ってください。
                sheets[0]: "WBS"
                  - columns: WBS No, フェーズ, タスク, 担当, 開始日, 終了日, 工数(人日), 進捗(%), ステータス, 備考
                  - rows: フェーズ→タスクの階層構造（WBS No で表現: 1, 1.1, 1.2, 2, 2.1...）
                  - フェーズ行は isSummary=true、style="phase"
                  - freezePane: row=1, col=3

                sheets[1]: "マイルストーン"
                  - columns: No, マイルストーン, 予定日, 完了条件, ステータス, 備考
                  - rows: プロジェクトの主要マイルストーン（5〜10件）

                sheets[2]: "リスク管理"
                  - columns: No, リスク, 影響度, 発生確率, リスクスコア, 対策, 担当, ステータス
                  - rows: 想定されるリスク（5〜8件）
                  - リスクスコア = 影響度 × 発生確率（formula）
                """,
            StructurePromptEn =
                """
                Generate a WBS/project plan from context data.
                sheets[0]: "WBS" - hierarchical task breakdown (WBS numbers: 1, 1.1, 1.2...)
                sheets[1]: "Milestones" - key project milestones
                sheets[2]: "Risk Management" - risk register with impact × probability scoring
                """,
        },

        new ReportTemplate
        {
            Id = "issue-management",
            ProductCode = "IOSH",
            Order = 6,
            NameJa = "課題管理表",
            NameEn = "Issue Management",
            DescriptionJa = "プロジェクトの課題・懸念事項の管理台帳",
            DescriptionEn = "Project issue/concern tracking sheet",
            Icon = "alert-triangle",
            OutputFormat = ReportOutputFormat.Xlsx,
            Tags = ["project", "tracking"],
            StructurePromptJa =
                """
                以下の構成で課題管理表を生成してください。
                sheets[0]: "課題一覧"
                  - columns: No, 登録日, カテゴリ, 課題概要, 影響範囲, 重要度, 緊急度, 優先度, ステータス, 担当, 期限, 対応策, 備考
                  - rows: サンプル課題 8〜12件（実際のプロジェクトで起こりうる典型的な課題）
                  - 優先度 = 重要度 × 緊急度 の組み合わせ（High/Medium/Low）
                  - ステータス: 未着手/対応中/完了/保留
                  - freezePane: row=1, col=4

                sheets[1]: "サマリー"
                  - columns: カテゴリ, 未着手, 対応中, 完了, 保留, 合計
                  - rows: カテゴリ別の件数集計（formula で参照）
                  - chartConfig: type="bar", カテゴリ別ステータス分布
                """,
            StructurePromptEn =
                """
                Generate an issue management sheet.
                sheets[0]: "Issues" - 8-12 sample issues with priority matrix
                sheets[1]: "Summary" - count by category and status with chart
                """,
        },

        new ReportTemplate
        {
            Id = "security-checklist",
            ProductCode = "IOSH",
            Order = 7,
            NameJa = "セキュリティチェックリスト",
            NameEn = "Security Checklist",
            DescriptionJa = "情報セキュリティ監査・点検用チェックリスト",
            DescriptionEn = "Information security audit checklist",
            Icon = "shield-check",
            OutputFormat = ReportOutputFormat.Xlsx,
            Tags = ["security", "audit"],
            StructurePromptJa =
                """
                以下の構成でセキュリティチェックリストを生成してください。
                sheets[0]: "チェックリスト"
                  - columns: No, カテゴリ, チェック項目, 確認方法, 判定, 指摘事項, 対応期限, 担当, 備考
                  - rows: 以下のカテゴリから網羅的に（30〜40項目）
                    - アクセス制御（パスワードポリシー、多要素認証、権限管理）
                    - ネットワーク（ファイアウォール、VPN、Wi-Fi）
                    - データ保護（暗号化、バックアップ、持ち出し制限）
                    - 物理セキュリティ（入退室管理、端末管理）
                    - インシデント対応（手順書、連絡体制、訓練）
                    - 教育・啓発（研修実施、ポリシー周知）
                  - 判定列は空（○/×/NA を記入）
                  - freezePane: row=1, col=3

                sheets[1]: "サマリー"
                  - columns: カテゴリ, 項目数, 適合, 不適合, 未確認, 適合率(%)
                  - rows: カテゴリ別の集計（formula）
                  - chartConfig: type="bar", カテゴリ別適合率
                """,
            StructurePromptEn =
                """
                Generate an information security checklist.
                sheets[0]: "Checklist" - 30-40 items across categories (Access Control, Network, Data Protection, Physical, Incident Response, Training)
                sheets[1]: "Summary" - compliance rate by category with chart
                """,
        },

        new ReportTemplate
        {
            Id = "free-form",
            ProductCode = "IOSH",
            Order = 99,
            NameJa = "フリーフォーム",
            NameEn = "Free Form",
            DescriptionJa = "ユーザーの指示に基づく自由形式のスプレッドシート",
            DescriptionEn = "Free-form spreadsheet based on user instructions",
            Icon = "sparkles",
            OutputFormat = ReportOutputFormat.Xlsx,
            Tags = ["general"],
            StructurePromptJa =
                """
                ユーザーの指示に基づいて自由形式のスプレッドシートを生成してください。
                sheets 配列にシートを1つ以上含めてください。
                各シートには columns（列定義）と rows（行データ）を含めてください。
                適切な場合は freezePane、mergedCells、chartConfig も活用してください。
                数値データには適切な format（#,##0 や 0.0% 等）を指定してください。
                """,
            StructurePromptEn =
                """
                Generate a free-form spreadsheet based on user instructions.
                Include at least one sheet in the sheets array.
                Each sheet should have columns and rows.
                Use freezePane, mergedCells, chartConfig where appropriate.
                Specify appropriate format for numeric data (#,##0, 0.0%, etc.).
                """,
        },

        // ══════════════════════════════════════════════════════════════════
        // INSS — プレゼン資料テンプレート
        // ══════════════════════════════════════════════════════════════════

        new ReportTemplate
        {
            Id = "company-intro",
            ProductCode = "INSS",
            Order = 1,
            NameJa = "会社紹介",
            NameEn = "Company Introduction",
            DescriptionJa = "会社概要・事業紹介スライド",
            DescriptionEn = "Company overview / business introduction slides",
            Icon = "building-2",
            OutputFormat = ReportOutputFormat.Pptx,
            Tags = ["corporate", "introduction"],
            StructurePromptJa =
                """
                以下の構成で会社紹介スライドを生成してください。
                slides 配列に 8〜12枚のスライドを含めてください。
                - スライド1: タイトル（layout="title", 会社名 + キャッチコピー）
                - スライド2: 会社概要（設立年、所在地、資本金、従業員数、事業内容）
                - スライド3: ミッション・ビジョン
                - スライド4: 事業領域（bullets で 3〜5 つ）
                - スライド5-7: 主要サービス/製品紹介（各1枚）
                - スライド8: 実績・数字（売上推移、顧客数等）
                - スライド9: 組織体制
                - スライド10: お問い合わせ（CTA）
                各スライドに notes（発表者メモ）を含めてください。
                """,
            StructurePromptEn =
                """
                Generate 8-12 company introduction slides.
                Slide 1: Title, Slide 2: Company overview, Slide 3: Mission/Vision,
                Slide 4: Business areas, Slides 5-7: Key products/services,
                Slide 8: Track record/numbers, Slide 9: Organization, Slide 10: Contact/CTA
                Include speaker notes for each slide.
                """,
        },

        new ReportTemplate
        {
            Id = "project-status",
            ProductCode = "INSS",
            Order = 2,
            NameJa = "プロジェクト状況報告",
            NameEn = "Project Status Report",
            DescriptionJa = "プロジェクトの進捗・課題・次のステップをまとめた報告",
            DescriptionEn = "Project progress, issues, and next steps report",
            Icon = "gantt-chart",
            OutputFormat = ReportOutputFormat.Pptx,
            Tags = ["project", "status"],
            RequiresContextData = true,
            StructurePromptJa =
                """
                以下の構成でプロジェクト状況報告スライドを生成してください。
                - スライド1: タイトル（プロジェクト名 + 報告日）
                - スライド2: エグゼクティブサマリー（全体ステータス: 🟢🟡🔴 + 要旨3行）
                - スライド3: 全体進捗（マイルストーン一覧と達成状況）
                - スライド4: 今月の成果（bullets で 3〜5 つ）
                - スライド5: 課題・リスク（重要度付きの一覧）
                - スライド6: 次のステップ（来月のアクションプラン）
                - スライド7: スケジュール（ガントチャート的なテキスト表現）
                - スライド8: 予算状況（予実対比サマリー）
                """,
            StructurePromptEn =
                """
                Generate project status report slides.
                Slides: Title, Executive Summary (🟢🟡🔴), Progress, Achievements, Issues/Risks, Next Steps, Schedule, Budget Status
                """,
        },

        new ReportTemplate
        {
            Id = "sales-pitch",
            ProductCode = "INSS",
            Order = 3,
            NameJa = "営業提案書",
            NameEn = "Sales Pitch",
            DescriptionJa = "顧客向け提案・ソリューション紹介スライド",
            DescriptionEn = "Customer-facing proposal / solution pitch",
            Icon = "handshake",
            OutputFormat = ReportOutputFormat.Pptx,
            Tags = ["sales", "proposal"],
            StructurePromptJa =
                """
                以下の構成で営業提案スライドを生成してください。
                - スライド1: タイトル
                - スライド2: お客様の課題（3つの課題を明示）
                - スライド3: 課題の影響（定量的なインパクト）
                - スライド4: ソリューション概要
                - スライド5-6: ソリューション詳細（機能・特徴）
                - スライド7: 導入効果（ROI・定量的メリット）
                - スライド8: 導入事例
                - スライド9: 導入ステップ・スケジュール
                - スライド10: 費用
                - スライド11: Q&A / お問い合わせ
                """,
            StructurePromptEn =
                """
                Generate sales pitch slides.
                Slides: Title, Customer Pain Points, Impact, Solution Overview, Solution Details (2), ROI/Benefits, Case Study, Implementation Steps, Pricing, Q&A/Contact
                """,
        },

        new ReportTemplate
        {
            Id = "quarterly-review",
            ProductCode = "INSS",
            Order = 4,
            NameJa = "四半期レビュー",
            NameEn = "Quarterly Review",
            DescriptionJa = "四半期の業績・KPI・次四半期計画",
            DescriptionEn = "Quarterly performance, KPI review, and next quarter plan",
            Icon = "bar-chart",
            OutputFormat = ReportOutputFormat.Pptx,
            Tags = ["finance", "quarterly"],
            StructurePromptJa =
                """
                以下の構成で四半期レビュースライドを生成してください。
                - スライド1: タイトル（Q○ FY20XX レビュー）
                - スライド2: エグゼクティブサマリー
                - スライド3: 売上・利益サマリー（予実対比）
                - スライド4: KPI 達成状況（主要 5 指標）
                - スライド5: 事業別レビュー
                - スライド6: 成功事例・ハイライト
                - スライド7: 課題と対策
                - スライド8: 次四半期計画・目標
                - スライド9: 投資計画
                - スライド10: まとめ
                """,
            StructurePromptEn =
                """
                Generate quarterly review slides.
                Slides: Title, Executive Summary, Revenue/Profit (budget vs actual), KPI Achievement, Business Unit Review, Highlights, Issues/Actions, Next Quarter Plan, Investment Plan, Wrap-up
                """,
        },

        new ReportTemplate
        {
            Id = "training-deck",
            ProductCode = "INSS",
            Order = 5,
            NameJa = "研修資料",
            NameEn = "Training Deck",
            DescriptionJa = "社内研修・教育用スライド",
            DescriptionEn = "Internal training / education slides",
            Icon = "graduation-cap",
            OutputFormat = ReportOutputFormat.Pptx,
            Tags = ["training", "education"],
            RequiresContextData = true,
            StructurePromptJa =
                """
                以下の構成で研修スライドを生成してください。コンテキストデータからテーマを読み取ってください。
                - スライド1: タイトル + 研修目標
                - スライド2: アジェンダ（学習項目一覧）
                - スライド3: 前提知識の確認
                - スライド4-8: 各トピック（段階的に難易度を上げる）
                - スライド9: 演習・確認クイズ
                - スライド10: まとめ・振り返り
                - スライド11: 参考資料・リンク
                各スライドに詳細な notes を含めてください。
                """,
            StructurePromptEn =
                """
                Generate training slides from context data.
                Slides: Title/Objectives, Agenda, Prerequisites, Topics (5 slides, progressive difficulty), Exercise/Quiz, Summary, References
                Include detailed speaker notes.
                """,
        },

        new ReportTemplate
        {
            Id = "free-form",
            ProductCode = "INSS",
            Order = 99,
            NameJa = "フリーフォーム",
            NameEn = "Free Form",
            DescriptionJa = "ユーザーの指示に基づく自由形式のスライド",
            DescriptionEn = "Free-form slides based on user instructions",
            Icon = "sparkles",
            OutputFormat = ReportOutputFormat.Pptx,
            Tags = ["general"],
            StructurePromptJa =
                """
                ユーザーの指示に基づいて自由形式のスライドを生成してください。
                slides 配列にスライドを含めてください。
                各スライドには layout, title, body/bullets, notes を含めてください。
                layout: "title" | "section" | "content" | "two_column" | "blank"
                """,
            StructurePromptEn =
                """
                Generate free-form slides based on user instructions.
                Include slides in the slides array with layout, title, body/bullets, notes.
                layout: "title" | "section" | "content" | "two_column" | "blank"
                """,
        },

        // ══════════════════════════════════════════════════════════════════
        // IOSD — ドキュメントテンプレート
        // ══════════════════════════════════════════════════════════════════

        new ReportTemplate
        {
            Id = "business-report",
            ProductCode = "IOSD",
            Order = 1,
            NameJa = "業務報告書",
            NameEn = "Business Report",
            DescriptionJa = "出張報告・業務報告・調査報告",
            DescriptionEn = "Business / trip / research report",
            Icon = "file-text",
            OutputFormat = ReportOutputFormat.Docx,
            Tags = ["report", "business"],
            StructurePromptJa =
                """
                以下の構成で業務報告書を生成してください。
                sections 配列にセクションを含めてください。
                - セクション1: 表紙情報（headingLevel=1, 報告書タイトル、日付、作成者、部署）
                - セクション2: エグゼクティブサマリー（headingLevel=1, 要旨を3〜4文）
                - セクション3: 背景・目的（headingLevel=1）
                - セクション4: 調査/活動内容（headingLevel=1, サブセクション headingLevel=2 で詳細）
                - セクション5: 結果・成果（headingLevel=1, 定量的データ含む）
                - セクション6: 考察・分析（headingLevel=1）
                - セクション7: 結論・提言（headingLevel=1, bullets で推奨アクション）
                - セクション8: 添付資料一覧（headingLevel=1）
                """,
            StructurePromptEn =
                """
                Generate a business report.
                Sections: Cover Info, Executive Summary, Background/Purpose, Activities (with subsections), Results, Analysis, Conclusions/Recommendations, Appendix
                """,
        },

        new ReportTemplate
        {
            Id = "meeting-minutes",
            ProductCode = "IOSD",
            Order = 2,
            NameJa = "議事録",
            NameEn = "Meeting Minutes",
            DescriptionJa = "会議議事録テンプレート",
            DescriptionEn = "Meeting minutes template",
            Icon = "clipboard-list",
            OutputFormat = ReportOutputFormat.Docx,
            Tags = ["meeting", "minutes"],
            StructurePromptJa =
                """
                以下の構成で議事録を生成してください。
                - セクション1: 会議情報（table: 会議名, 日時, 場所, 出席者, 欠席者, 記録者）
                - セクション2: アジェンダ（numberedItems で議題一覧）
                - セクション3: 議事内容（議題ごとに headingLevel=2 のサブセクション）
                  - 各議題: 議論の要約 + 発言要旨
                - セクション4: 決定事項（table: No, 決定事項, 関連議題）
                - セクション5: アクションアイテム（table: No, アクション, 担当者, 期限, ステータス）
                - セクション6: 次回予定（日時, 場所, 予定議題）
                """,
            StructurePromptEn =
                """
                Generate meeting minutes.
                Sections: Meeting Info (table), Agenda, Discussion (per agenda item), Decisions (table), Action Items (table: action, owner, deadline, status), Next Meeting
                """,
        },

        new ReportTemplate
        {
            Id = "proposal",
            ProductCode = "IOSD",
            Order = 3,
            NameJa = "企画書・提案書",
            NameEn = "Proposal",
            DescriptionJa = "企画書・提案書テンプレート",
            DescriptionEn = "Business proposal / planning document template",
            Icon = "lightbulb",
            OutputFormat = ReportOutputFormat.Docx,
            Tags = ["proposal", "planning"],
            StructurePromptJa =
                """
                以下の構成で提案書を生成してください。
                - セクション1: 表紙（headingLevel=1, 提案タイトル、提案日、提案者）
                - セクション2: エグゼクティブサマリー
                - セクション3: 背景・課題認識（現状分析と問題点）
                - セクション4: 提案内容（headingLevel=2 で具体的な施策を複数）
                - セクション5: 期待効果（定量・定性の両面）
                - セクション6: 実施スケジュール（table: フェーズ, 内容, 期間, 担当）
                - セクション7: 予算・費用（table: 項目, 金額, 備考）
                - セクション8: リスクと対策（table: リスク, 影響, 対策）
                - セクション9: 結論・次のステップ
                """,
            StructurePromptEn =
                """
                Generate a proposal document.
                Sections: Cover, Executive Summary, Background/Problem, Proposed Solution (multiple subsections), Expected Benefits, Schedule (table), Budget (table), Risks/Mitigation (table), Conclusion/Next Steps
                """,
        },

        new ReportTemplate
        {
            Id = "manual",
            ProductCode = "IOSD",
            Order = 4,
            NameJa = "操作マニュアル",
            NameEn = "Operations Manual",
            DescriptionJa = "業務手順書・操作マニュアル",
            DescriptionEn = "Standard operating procedures / operations manual",
            Icon = "book-open",
            OutputFormat = ReportOutputFormat.Docx,
            Tags = ["manual", "procedure"],
            RequiresContextData = true,
            StructurePromptJa =
                """
                以下の構成で操作マニュアルを生成してください。コンテキストデータから対象業務を読み取ってください。
                - セクション1: ドキュメント情報（table: 文書名, バージョン, 作成日, 作成者, 承認者）
                - セクション2: はじめに（目的, 対象読者, 前提条件）
                - セクション3: 概要（業務フロー全体像）
                - セクション4〜N: 各操作手順（headingLevel=2 で手順名, numberedItems で手順詳細）
                  - 各手順には「注意事項」を bullets で追加
                - セクションN+1: トラブルシューティング（table: 症状, 原因, 対処法）
                - セクションN+2: 改訂履歴（table: バージョン, 日付, 変更内容, 変更者）
                """,
            StructurePromptEn =
                """
                Generate an operations manual from context data.
                Sections: Document Info, Introduction, Overview, Procedures (numbered steps with cautions), Troubleshooting (table), Revision History (table)
                """,
        },

        new ReportTemplate
        {
            Id = "contract-draft",
            ProductCode = "IOSD",
            Order = 5,
            NameJa = "契約書ドラフト",
            NameEn = "Contract Draft",
            DescriptionJa = "業務委託・NDA 等の契約書テンプレート",
            DescriptionEn = "Service agreement / NDA contract template",
            Icon = "scale",
            OutputFormat = ReportOutputFormat.Docx,
            Tags = ["legal", "contract"],
            StructurePromptJa =
                """
                以下の構成で契約書ドラフトを生成してください。
                - セクション1: 表題（契約書名）
                - セクション2: 前文（甲乙の定義、契約目的）
                - セクション3-N: 条項（headingLevel=2 で条番号+見出し）
                  - 第1条 目的
                  - 第2条 委託業務の内容
                  - 第3条 契約期間
                  - 第4条 報酬
                  - 第5条 秘密保持
                  - 第6条 知的財産権
                  - 第7条 再委託
                  - 第8条 解約
                  - 第9条 損害賠償
                  - 第10条 反社会的勢力の排除
                  - 第11条 協議事項
                  - 第12条 管轄裁判所
                - セクションN+1: 署名欄（甲・乙の署名日・署名欄）
                ※法的助言ではない旨の注記を冒頭に追加してください。
                """,
            StructurePromptEn =
                """
                Generate a contract draft.
                Sections: Title, Preamble, Articles (Purpose, Scope, Term, Compensation, Confidentiality, IP, Subcontracting, Termination, Liability, Anti-social Forces, Dispute Resolution, Jurisdiction), Signature Block
                Add disclaimer: not legal advice.
                """,
        },

        new ReportTemplate
        {
            Id = "free-form",
            ProductCode = "IOSD",
            Order = 99,
            NameJa = "フリーフォーム",
            NameEn = "Free Form",
            DescriptionJa = "ユーザーの指示に基づく自由形式のドキュメント",
            DescriptionEn = "Free-form document based on user instructions",
            Icon = "sparkles",
            OutputFormat = ReportOutputFormat.Docx,
            Tags = ["general"],
            StructurePromptJa =
                """
                ユーザーの指示に基づいて自由形式のドキュメントを生成してください。
                sections 配列にセクションを含めてください。
                各セクションには heading, headingLevel, paragraphs を含めてください。
                必要に応じて bullets, numberedItems, table も使用してください。
                """,
            StructurePromptEn =
                """
                Generate a free-form document based on user instructions.
                Include sections with heading, headingLevel, paragraphs.
                Use bullets, numberedItems, table as appropriate.
                """,
        },

        // ══════════════════════════════════════════════════════════════════
        // INMV — 動画スクリプトテンプレート
        // ══════════════════════════════════════════════════════════════════

        new ReportTemplate
        {
            Id = "training-script",
            ProductCode = "INMV",
            Order = 1,
            NameJa = "研修動画スクリプト",
            NameEn = "Training Video Script",
            DescriptionJa = "研修動画のナレーション・画面構成スクリプト",
            DescriptionEn = "Training video narration and scene script",
            Icon = "video",
            OutputFormat = ReportOutputFormat.Xlsx,
            Tags = ["training", "video", "script"],
            RequiresContextData = true,
            StructurePromptJa =
                """
                以下の構成で研修動画スクリプトを生成してください。
                sheets[0]: "スクリプト"
                  - columns: シーンNo, 時間(秒), 画面指示, ナレーション, 字幕テキスト, トランジション, 備考
                  - rows: 各シーン（10〜20シーン、合計5〜15分の動画想定）
                  - 冒頭シーン: タイトル + 学習目標
                  - 末尾シーン: まとめ + 振り返り
                  - ナレーション: 1分あたり約250〜300文字（日本語）

                sheets[1]: "素材リスト"
                  - columns: No, 種別(画像/動画/アイコン/テキスト), 説明, 使用シーン, 準備状況
                  - rows: 必要な素材一覧
                """,
            StructurePromptEn =
                """
                Generate a training video script.
                sheets[0]: "Script" - columns: Scene No, Duration(s), Visual Direction, Narration, Subtitle, Transition, Notes
                sheets[1]: "Asset List" - required media assets
                """,
        },

        new ReportTemplate
        {
            Id = "product-demo-script",
            ProductCode = "INMV",
            Order = 2,
            NameJa = "製品デモスクリプト",
            NameEn = "Product Demo Script",
            DescriptionJa = "製品デモ動画のシナリオ・画面構成",
            DescriptionEn = "Product demo video scenario and scene layout",
            Icon = "play-circle",
            OutputFormat = ReportOutputFormat.Xlsx,
            Tags = ["demo", "video", "script"],
            RequiresContextData = true,
            StructurePromptJa =
                """
                以下の構成で製品デモスクリプトを生成してください。
                sheets[0]: "スクリプト"
                  - columns: シーンNo, 時間(秒), 画面操作, ナレーション, 字幕テキスト, ポイント解説, トランジション
                  - rows: 各シーン
                  - 構成: 課題提起(30秒) → 解決策提示(30秒) → デモ操作(3-5分) → まとめ+CTA(30秒)

                sheets[1]: "画面キャプチャ計画"
                  - columns: No, 画面名, 操作内容, キャプチャタイミング, 使用シーン
                """,
            StructurePromptEn =
                """
                Generate a product demo script.
                sheets[0]: "Script" - Problem(30s) → Solution(30s) → Demo(3-5min) → CTA(30s)
                sheets[1]: "Screenshot Plan" - screen captures needed
                """,
        },

        new ReportTemplate
        {
            Id = "marketing-script",
            ProductCode = "INMV",
            Order = 3,
            NameJa = "マーケティング動画スクリプト",
            NameEn = "Marketing Video Script",
            DescriptionJa = "プロモーション・ブランド動画のスクリプト",
            DescriptionEn = "Promotional / brand video script",
            Icon = "clapperboard",
            OutputFormat = ReportOutputFormat.Xlsx,
            Tags = ["marketing", "video", "script"],
            StructurePromptJa =
                """
                以下の構成でマーケティング動画スクリプトを生成してください。
                sheets[0]: "スクリプト"
                  - columns: シーンNo, 時間(秒), 映像イメージ, ナレーション, 字幕テキスト, BGM指示, トランジション
                  - rows: 各シーン（60〜90秒の動画想定）
                  - 冒頭5秒でフック（視聴者の関心を掴む）
                  - 末尾にCTA（行動喚起）

                sheets[1]: "制作概要"
                  - columns: 項目, 内容
                  - rows: ターゲット, メッセージ, トーン, 動画長さ, 配信プラットフォーム
                """,
            StructurePromptEn =
                """
                Generate a marketing video script (60-90 seconds).
                sheets[0]: "Script" - Hook in first 5s, CTA at end
                sheets[1]: "Production Brief" - target, message, tone, length, platform
                """,
        },

        new ReportTemplate
        {
            Id = "free-form",
            ProductCode = "INMV",
            Order = 99,
            NameJa = "フリーフォーム",
            NameEn = "Free Form",
            DescriptionJa = "ユーザーの指示に基づく自由形式の動画スクリプト",
            DescriptionEn = "Free-form video script based on user instructions",
            Icon = "sparkles",
            OutputFormat = ReportOutputFormat.Xlsx,
            Tags = ["general"],
            StructurePromptJa =
                """
                ユーザーの指示に基づいて自由形式の動画スクリプトを生成してください。
                sheets 配列にシートを含めてください。
                基本列: シーンNo, 時間(秒), 画面指示, ナレーション, 字幕テキスト
                """,
            StructurePromptEn =
                """
                Generate a free-form video script.
                Basic columns: Scene No, Duration(s), Visual Direction, Narration, Subtitle
                """,
        },

        // ══════════════════════════════════════════════════════════════════
        // IAOF — AI 活用テンプレート
        // ══════════════════════════════════════════════════════════════════

        new ReportTemplate
        {
            Id = "ai-prompt-catalog",
            ProductCode = "IAOF",
            Order = 1,
            NameJa = "プロンプトカタログ",
            NameEn = "Prompt Catalog",
            DescriptionJa = "AI プロンプトの一覧・分類・効果測定シート",
            DescriptionEn = "AI prompt catalog with classification and effectiveness tracking",
            Icon = "library",
            OutputFormat = ReportOutputFormat.Xlsx,
            Tags = ["ai", "prompt", "management"],
            StructurePromptJa =
                """
                以下の構成でプロンプトカタログを生成してください。
                sheets[0]: "プロンプト一覧"
                  - columns: No, カテゴリ, プロンプト名, 用途, プロンプト本文, 入力例, 出力例, 効果(5段階), 使用回数, 最終使用日, 備考
                  - rows: 部門横断で使える汎用プロンプト 15〜20件
                  - カテゴリ: 文書作成/要約/分析/翻訳/コード/アイデア出し/チェック

                sheets[1]: "部門別推奨"
                  - columns: 部門, おすすめプロンプト(Top3), 活用シーン, 期待効果
                  - rows: 営業, マーケ, 人事, 経理, 開発, 法務

                sheets[2]: "効果測定"
                  - columns: 月, 利用回数, 時間削減(h), コスト削減(千円), 満足度(5段階)
                  - rows: 月次推移（6ヶ月分のテンプレート）
                """,
            StructurePromptEn =
                """
                Generate a prompt catalog.
                sheets[0]: "Prompt List" - 15-20 cross-department prompts
                sheets[1]: "Department Recommendations" - top 3 per department
                sheets[2]: "Effectiveness Tracking" - monthly metrics template
                """,
        },

        new ReportTemplate
        {
            Id = "free-form",
            ProductCode = "IAOF",
            Order = 99,
            NameJa = "フリーフォーム",
            NameEn = "Free Form",
            DescriptionJa = "ユーザーの指示に基づく自由形式のドキュメント",
            DescriptionEn = "Free-form document based on user instructions",
            Icon = "sparkles",
            OutputFormat = ReportOutputFormat.Docx,
            Tags = ["general"],
            StructurePromptJa =
                """
                ユーザーの指示に基づいて自由形式のドキュメントを生成してください。
                sections 配列または sheets 配列を使用してください。
                """,
            StructurePromptEn =
                """
                Generate a free-form document. Use sections or sheets array as appropriate.
                """,
        },
    };

    /// <summary>全テンプレートを返す。</summary>
    public static IReadOnlyList<ReportTemplate> GetAll() => s_templates;

    /// <summary>指定製品のテンプレート一覧を Order 順に返す。</summary>
    public static List<ReportTemplate> GetByProduct(string productCode)
    {
        // Filters with OrdinalIgnoreCase, so "iosh" and "IOSH" select the same 8 templates. An
        // unknown code returns an empty list, and so does null, because string.Equals with a null
        // argument returns false. OrderBy is a stable sort, so entries with equal Order keep their
        // declaration order. For IOSH, the result starts with monthly-report (Order 1) and ends
        // with free-form (Order 99). A new List is returned on each call, so callers can modify it
        // without touching the registry.
        return s_templates
            .Where(t => t.ProductCode.Equals(productCode, StringComparison.OrdinalIgnoreCase))
            .OrderBy(t => t.Order)
            .ToList();
    }

    /// <summary>テンプレートIDから取得する。見つからなければ null。</summary>
    public static ReportTemplate? GetById(string productCode, string templateId)
    {
        // Both conditions must hold because the Id alone is ambiguous: "free-form" exists under
        // all five products, and FirstOrDefault would otherwise return whichever comes first in
        // the list. The product code is matched without regard to case, but the Id uses ordinal,
        // case-sensitive ==. GetById("inss", "free-form") therefore returns the Pptx free-form
        // entry, while GetById("INSS", "Free-Form") returns null. An unknown product or Id also
        // returns null, so callers must check the result before using it.
        return s_templates.FirstOrDefault(t =>
            t.ProductCode.Equals(productCode, StringComparison.OrdinalIgnoreCase)
            && t.Id == templateId);
    }

    /// <summary>指定製品・タグに一致するテンプレート一覧を Order 順に返す。</summary>
    public static List<ReportTemplate> GetByTag(string productCode, string tag)
    {
        // Combines the case-insensitive product filter with a membership test on the template's
        // Tags. The tag comparison does not use the OrdinalIgnoreCase rule that applies to the
        // product code. Results are sorted by Order like GetByProduct. For example,
        // GetByTag("IOSH", "finance") yields monthly-report (1) then budget-variance (2), while
        // GetByTag("INSS", "finance") yields only quarterly-review. A tag found in no template for
        // that product gives an empty list, not null.
        return s_templates
            .Where(t => t.ProductCode.Equals(productCode, StringComparison.OrdinalIgnoreCase)
                        && t.Tags.Contains(tag))
            .OrderBy(t => t.Order)
            .ToList();
    }

    /// <summary>指定製品のテンプレート一覧（UI 用の ID + 名前 + 説明 + アイコン）を返す。</summary>
    public static List<(string Id, string Name, string Description, string Icon)> GetForUi(string productCode, string locale = "ja")
    {
        // Reuses GetByProduct, so the UI list follows the same Order sorting and case-insensitive
        // product match, and free-form appears last. Each tuple carries the Id unchanged. Because
        // an Id is unique within a product, passing it back to GetById with the same product code
        // selects exactly that template. The name and description come from the template's GetName
        // and GetDescription with the given locale, which defaults to "ja". The icon string is
        // copied as stored. An unknown product code yields an empty list.
        return GetByProduct(productCode)
            .Select(t => (t.Id, t.GetName(locale), t.GetDescription(locale), t.Icon))
            .ToList();
    }

    /// <summary>
    /// 登録済みの全製品コードを返す。
    /// </summary>
    public static List<string> GetSupportedProducts()
    {
        // Projects every template's ProductCode and removes repeats with the default string
        // equality, which is case-sensitive. With the current entries, this gives five codes:
        // IOSH, INSS, IOSD, INMV and IAOF. Codes that differed only in case would be listed
        // separately here, even though the other lookups treat them as the same product. A new
        // product code shows up automatically once a template using it is added to the list.
        return s_templates.Select(t => t.ProductCode).Distinct().ToList();
    }
}
