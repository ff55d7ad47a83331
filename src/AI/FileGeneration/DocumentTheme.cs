/*
 * Fonts and RRGGBB colors applied to generated documents. The properties are init-only, so a
 * custom theme is built with an object initializer, and Default is one shared instance holding the
 * values below.
 */
namespace QuadeNo.AI.FileGeneration;

/// <summary>
/// 生成ファイルのフォントと配色。色は '#' なしの 6 桁 16 進 (RRGGBB)。
/// </summary>
public class DocumentTheme
{
    /// <summary>既定テーマ（ivory_gold: アイボリー + ゴールド）。</summary>
    public static DocumentTheme Default { get; } = new();

    public string HeadingFont { get; init; } = "Yu Gothic UI";
    public string BodyFont { get; init; } = "Yu Gothic UI";
    /// <summary>
    /// Primary and accent colors default to the same value.
    /// </summary>
    public string PrimaryColor { get; init; } = "B8942F";
    public string TextOnPrimaryColor { get; init; } = "FFFFFF";
    public string TextSecondaryColor { get; init; } = "57534E";
    public string AccentColor { get; init; } = "B8942F";
    public string BackgroundAltColor { get; init; } = "FAF8F5";
    public string BorderColor { get; init; } = "E7E2DA";
}
