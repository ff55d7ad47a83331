/*
 * Settings the caller fills in for the purchase plan dialog: product code, language, theme mode,
 * optional brand color, the two price labels and the distributor and enterprise contact links.
 */
using System.Windows.Media;
using QuadeNo.Theme;

namespace QuadeNo.Config;

/// <summary>InsightPurchasePlanDialog の設定。</summary>
public class PurchasePlanDialogOptions
{
    public string ProductCode { get; set; } = "";
    /// <summary>"ja" / "en" / "zh" / "ko"（null・不明は英語）。</summary>
    public string? Locale { get; set; }
    public InsightThemeMode ThemeMode { get; set; }
    /// <summary>製品のブランドカラー（null なら InsightColors.BrandPrimary）。</summary>
    public Color? BrandColor { get; set; }
    public string PersonalPriceLabel { get; set; } = "";
    public string BusinessPriceLabel { get; set; } = "";
    public string DistributorContactUrl { get; set; } = "";
    /// <summary>空ならエンタープライズのボタンは何もしない。</summary>
    public string EnterpriseContactUrl { get; set; } = "";
}
