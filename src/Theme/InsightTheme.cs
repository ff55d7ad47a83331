/*
 * Supplies the brand colors and a per-mode palette for dialogs. Create picks one of two fixed sets
 * of hex strings. The private constructor parses them into Color values and wraps them in frozen
 * brushes, so each theme is fully built when returned and does not change afterwards.
 */
using System.Windows.Media;

namespace QuadeNo.Theme;

/// <summary>ブランドカラー。</summary>
public static class InsightColors
{
    /// <summary>メタリックゴールド (#B8942F)。</summary>
    public static Color BrandPrimary { get; } = Color.FromRgb(0xB8, 0x94, 0x2F);

    /// <summary>濃いゴールド（白地の上の価格・リンク文字）。</summary>
    public static Color BrandDark { get; } = Color.FromRgb(0x8A, 0x6D, 0x1E);
}

/// <summary>
/// ダイアログ共通の配色とフォント。Light はアイボリー + ゴールド（HelpStyles の IvoryGold と同じ）。
/// </summary>
public sealed class InsightTheme
{
    /// <summary>
    /// A fallback list: WPF uses the first installed family in the comma-separated list.
    /// </summary>
    public static FontFamily UIFont { get; } = new("Yu Gothic UI, Meiryo, Segoe UI");

    /// <summary>
    /// Any mode other than Dark gets the light set, and each call builds a new instance.
    /// </summary>
    public static InsightTheme Create(InsightThemeMode mode) => mode == InsightThemeMode.Dark
        ? new("#1C1917", "#292524", "#44403C", "#FAF8F5", "#D6D3D1", "#A8A29E", "#D4BC6A", "#1C1917", "#22C55E", "#F87171")
        : new("#FAF8F5", "#FFFFFF", "#E7E2DA", "#1C1917", "#57534E", "#A8A29E", "#B8942F", "#FFFFFF", "#16A34A", "#DC2626");

    private InsightTheme(string background, string surface, string border, string textPrimary, string textSecondary,
        string textMuted, string primary, string primaryContrast, string success, string error)
    {
        // Surface, success and error colors are parsed only for their brushes and have no Color
        // property.
        Background = Parse(background);
        Border = Parse(border);
        TextPrimary = Parse(textPrimary);
        TextSecondary = Parse(textSecondary);
        TextMuted = Parse(textMuted);
        Primary = Parse(primary);
        PrimaryContrast = Parse(primaryContrast);

        BackgroundBrush = Brush(Background);
        SurfaceBrush = Brush(Parse(surface));
        BorderBrush = Brush(Border);
        TextPrimaryBrush = Brush(TextPrimary);
        TextSecondaryBrush = Brush(TextSecondary);
        TextMutedBrush = Brush(TextMuted);
        PrimaryBrush = Brush(Primary);
        PrimaryContrastBrush = Brush(PrimaryContrast);
        SuccessBrush = Brush(Parse(success));
        ErrorBrush = Brush(Parse(error));
    }

    public Color Background { get; }
    public Color Border { get; }
    public Color TextPrimary { get; }
    public Color TextSecondary { get; }
    public Color TextMuted { get; }
    public Color Primary { get; }
    /// <summary>Primary の上に置く文字色。</summary>
    public Color PrimaryContrast { get; }

    public SolidColorBrush BackgroundBrush { get; }
    /// <summary>カード・パネルの面。</summary>
    public SolidColorBrush SurfaceBrush { get; }
    public SolidColorBrush BorderBrush { get; }
    public SolidColorBrush TextPrimaryBrush { get; }
    public SolidColorBrush TextSecondaryBrush { get; }
    public SolidColorBrush TextMutedBrush { get; }
    public SolidColorBrush PrimaryBrush { get; }
    public SolidColorBrush PrimaryContrastBrush { get; }
    public SolidColorBrush SuccessBrush { get; }
    public SolidColorBrush ErrorBrush { get; }

    /// <summary>
    /// The converter throws on an unrecognized string, so a bad palette entry fails inside Create.
    /// </summary>
    private static Color Parse(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    private static SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush is read-only and can be used from any thread, so one theme instance can
        // be shared.
        brush.Freeze();
        return brush;
    }
}
