/*
 * Bundles what the template manager dialog needs: the theme, the pack manager it works with, the
 * UI language and a callback run after pack changes.
 */
using QuadeNo.Theme;

namespace QuadeNo.TemplatePack
{
    /// <summary>TemplateManagerDialog の設定。</summary>
    public class TemplateManagerDialogOptions
    {
        public InsightTheme Theme { get; set; } = null!;
        public ContentPackManager PackManager { get; set; } = null!;
        /// <summary>"ja" のときだけ日本語。</summary>
        public string Locale { get; set; } = "ja";
        /// <summary>インストール・更新・削除・インポートの後に呼ばれる（テンプレートとプリセットの再読込用）。</summary>
        public Action? OnChanged { get; set; }
    }
}
