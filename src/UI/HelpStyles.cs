/*
 * Builds the help pages' stylesheet as one string: GetCss picks five colours for the chosen theme
 * and interpolates them into a fixed CSS template. Nothing is stored between calls, so the result
 * depends only on the theme argument.
 */
namespace QuadeNo.UI;

/// <summary>
/// HelpWindow が参照する WebBrowser 共通 CSS。
/// テーマ切替に対応できるよう静的クラスとして切り出し。
///
/// ヘルプページ用の主なクラス:
///   - .section-lead（H2 直下のリード文）
///   - .hero（index.html 表紙の背景付きボックス）
///   - .feature-grid + .feature-card（プラン比較・機能カードの 2 カラム）
///   - .badge-biz / .badge-ent / .badge-trial / .badge-free（プランバッジ）
/// </summary>
public static class HelpStyles
{
    /// <summary>
    /// Each member maps to one colour set in GetCss. A new member falls through to the IvoryGold
    /// colours until it gets its own case.
    /// </summary>
    public enum Theme
    {
        /// <summary>アイボリー + ゴールド（デフォルト）。</summary>
        IvoryGold,

        /// <summary>クールブルー + スレート。</summary>
        CoolBlueSlate,
    }

    /// <summary>
    /// Omitting the argument gives the IvoryGold colours. Only text colour, headings, links,
    /// borders and backgrounds vary by theme. The white (#FFF) surfaces, the .tip/.note/.warn
    /// callouts and the enterprise, trial and free badges keep fixed colours. The business badge
    /// and step numbers follow the primary colour.
    /// </summary>
    public static string GetCss(Theme theme = Theme.IvoryGold)
    {
        // テーマ別の主要色
        string primaryColor;
        string bgColor;
        string textColor;
        string subTextColor;
        string borderColor;

        // The compiler's definite-assignment check requires every case to set all five locals, so
        // a new case that forgets one will not build.
        switch (theme)
        {
            // Slate tones for text and borders pair with the blue primary, for example textColor
            // #0F172A against bgColor #F8FAFC.
            case Theme.CoolBlueSlate:
                primaryColor = "#2563EB"; // 深いブルー
                bgColor      = "#F8FAFC"; // クールライトグレー
                textColor    = "#0F172A";
                subTextColor = "#475569";
                borderColor  = "#E2E8F0";
                break;

            // The default label sits with IvoryGold, so an integer cast to Theme that names no
            // member, such as (Theme)5, still gets these colours instead of leaving the locals
            // unset.
            case Theme.IvoryGold:
            default:
                primaryColor = "#B8942F"; // メタリックゴールド
                bgColor      = "#FAF8F5"; // ウォームアイボリー
                textColor    = "#1C1917";
                subTextColor = "#57534E";
                borderColor  = "#E7E2DA";
                break;
        }

        // In this verbatim interpolated string, doubled braces are literal CSS braces and single
        // braces are holes. For example, "h1 {{ color: {primaryColor};" becomes "h1 { color:
        // #2563EB;" under CoolBlueSlate. Adding a rule with single braces would either fail to
        // compile or be read as an interpolation. Any double quote inside would have to be written
        // as "", which is why the font names use single quotes.
        return $@"body {{
    font-family: 'Yu Gothic UI', 'Meiryo', 'Segoe UI', sans-serif;
    background: {bgColor};
    color: {textColor};
    line-height: 1.7;
    margin: 0;
    padding: 24px 32px 64px;
    font-size: 14px;
}}
h1 {{ color: {primaryColor}; font-size: 28px; margin: 0 0 12px; font-weight: 700; }}
h2 {{ color: {primaryColor}; font-size: 22px; margin: 32px 0 12px; font-weight: 700;
     border-bottom: 2px solid {primaryColor}; padding-bottom: 6px; scroll-margin-top: 16px; }}
h3 {{ color: {textColor};    font-size: 17px; margin: 20px 0 8px; font-weight: 700; }}
h4 {{ color: {primaryColor}; font-size: 14px; margin: 0 0 8px; font-weight: 700; }}
p, li {{ color: {textColor}; }}
a {{ color: {primaryColor}; text-decoration: none; }}
a:hover {{ text-decoration: underline; }}
code {{ background: #FFF; border: 1px solid {borderColor}; padding: 1px 6px; border-radius: 4px;
       font-family: 'Consolas', 'Menlo', monospace; font-size: 12px; color: {primaryColor}; }}
kbd {{ background: #FFF; border: 1px solid {borderColor}; border-bottom-width: 2px;
      padding: 2px 8px; border-radius: 4px; font-family: 'Consolas', 'Menlo', monospace;
      font-size: 12px; color: {textColor}; box-shadow: 0 1px 0 rgba(0,0,0,.04); }}
table {{ width: 100%; border-collapse: collapse; margin: 12px 0; background: #FFF;
        border: 1px solid {borderColor}; border-radius: 6px; overflow: hidden; font-size: 13px; }}
th, td {{ padding: 10px 12px; text-align: left; border-bottom: 1px solid {borderColor}; vertical-align: top; }}
th {{ background: {bgColor}; font-weight: 700; color: {primaryColor}; }}
tr:last-child td {{ border-bottom: none; }}

/* セクションリード */
.section-lead {{ color: {subTextColor}; font-size: 14px; margin: 4px 0 16px; line-height: 1.7; }}

/* ヒーロー */
.hero {{ background: linear-gradient(180deg,#FFF, {bgColor}); border:1px solid {borderColor};
        border-radius: 12px; padding: 28px 32px; margin: 0 0 24px; }}
.hero h1 {{ margin: 0 0 8px; }}
.hero .tagline {{ color: {subTextColor}; font-size: 16px; margin: 0; line-height: 1.6; }}

/* feature-grid（2カラム） */
.feature-grid {{ display: grid; grid-template-columns: 1fr 1fr; gap: 12px; margin: 16px 0; }}
.feature-card {{ background: #FFF; border: 1px solid {borderColor}; border-radius: 8px; padding: 16px; }}
.feature-card h4 {{ color: {primaryColor}; margin: 0 0 8px; }}
.feature-card p {{ margin: 0; color: {textColor}; }}

/* コールアウト */
.tip {{ background: #FFF8E1; border-left: 4px solid #FFA000;
       padding: 12px 16px; margin: 12px 0; border-radius: 0 6px 6px 0; }}
.note {{ background: #F3E5F5; border-left: 4px solid #7B1FA2;
        padding: 12px 16px; margin: 12px 0; border-radius: 0 6px 6px 0; }}
.warn {{ background: #FFEBEE; border-left: 4px solid #C62828;
        padding: 12px 16px; margin: 12px 0; border-radius: 0 6px 6px 0; }}

/* プランバッジ */
.badge-biz   {{ background:{primaryColor}; color:#FFF; padding:2px 8px; border-radius:4px;
               font-size:11px; font-weight:bold; display:inline-block; }}
.badge-ent   {{ background:#7C3AED;  color:#FFF; padding:2px 8px; border-radius:4px;
               font-size:11px; font-weight:bold; display:inline-block; }}
.badge-trial {{ background:#0EA5E9;  color:#FFF; padding:2px 8px; border-radius:4px;
               font-size:11px; font-weight:bold; display:inline-block; }}
.badge-free  {{ background:#9CA3AF;  color:#FFF; padding:2px 8px; border-radius:4px;
               font-size:11px; font-weight:bold; display:inline-block; }}

/* ステップ */
.step {{ display: flex; align-items: flex-start; gap: 12px; margin: 12px 0; }}
.step-num {{ background: {primaryColor}; color: #FFF;
            width: 28px; height: 28px; border-radius: 50%;
            display: flex; align-items: center; justify-content: center;
            font-weight: bold; font-size: 14px; flex-shrink: 0; }}
.step > div {{ flex: 1; padding-top: 3px; }}

/* プラン比較表（縦長行ヘッダー固定 + 横スクロール対応） */
.plan-table {{ font-size: 13px; }}
.plan-table th:first-child, .plan-table td:first-child {{ font-weight: 700; }}";
    }
}
