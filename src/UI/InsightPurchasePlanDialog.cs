/*
 * Shows a fixed-width window with two plan cards that have checkout buttons, two contact rows, a
 * footer note and a close button. Every visible string is picked from four languages by a
 * normalized locale. The constructor resolves the locale and both checkout URLs before BuildUI
 * builds the whole visual tree in code. Every action button goes through OpenUrlWithLang, which
 * adds the locale as a lang query parameter, hands the URL to the shell and closes the window only
 * when launching did not throw. Buttons are drawn by a template built in code rather than the
 * default button look.
 */
using System; using System.Diagnostics; using System.Windows; using System.Windows.Controls; using System.Windows.Documents; using System.Windows.Input; using System.Windows.Media; using QuadeNo.Config; using QuadeNo.Theme;

namespace QuadeNo.UI;

public class InsightPurchasePlanDialog : Window
{
    /// <summary>
    /// Set once in the constructor; the theme object supplies every brush except the brand colours.
    /// </summary>
    private readonly PurchasePlanDialogOptions _options; private readonly InsightTheme _theme;
    /// <summary>
    /// _locale is always one of "ja", "zh", "ko" or "en", and it is used both to pick text and as
    /// the lang value added to URLs.
    /// </summary>
    private readonly string _locale; private readonly string _personalUrl; private readonly string _businessUrl;
    public InsightPurchasePlanDialog(PurchasePlanDialogOptions options)
    {
        // _locale has to be assigned here, before the Title line calls L and before the catalog
        // lookup that uses it.
        _options = options; _theme = InsightTheme.Create(options.ThemeMode); _locale = NormalizeLocale(options.Locale);
        // The catalog receives the normalized locale, not the raw option value, so it sees only
        // the four known codes.
        var (personalUrl, businessUrl) = LemonSqueezyCatalog.GetCheckoutUrls(options.ProductCode, _locale);
        _personalUrl = personalUrl; _businessUrl = businessUrl;
        Title = L("プランを選択", "Choose a Plan", "选择方案", "플랜 선택");
        // Width is fixed at 560 and height follows the content. CenterOwner centres the window on
        // its Owner when the caller has set one.
        Width = 560; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = _theme.BackgroundBrush; FontFamily = InsightTheme.UIFont;
        // Runs last because building the UI reads _theme, _locale and _options, which are all
        // assigned above.
        BuildUI();
    }
    /// <summary>
    /// Only the prefix counts after trimming and lower-casing. For example, " zh-TW " becomes
    /// "zh-tw" and then "zh", "fr-FR" falls to "en", and null or blank input gives "en".
    /// </summary>
    private static string NormalizeLocale(string? raw) { if (string.IsNullOrWhiteSpace(raw)) return "en"; var n = raw.Trim().ToLowerInvariant(); return n.StartsWith("ja", StringComparison.Ordinal) ? "ja" : n.StartsWith("zh", StringComparison.Ordinal) ? "zh" : n.StartsWith("ko", StringComparison.Ordinal) ? "ko" : "en"; }
    /// <summary>
    /// The Japanese and English texts are required. The Chinese and Korean texts fall back to
    /// English when null, so locale "ko" with no ko argument shows the en string.
    /// </summary>
    private string L(string ja, string en, string? zh = null, string? ko = null) => _locale switch { "ja" => ja, "zh" => zh ?? en, "ko" => ko ?? en, _ => en };
    private void BuildUI()
    {
        // One vertical stack becomes the window Content, and its children appear in the order they
        // are added below.
        var panel = new StackPanel { Margin = new Thickness(22) };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        // The icon uses the option's brand colour, or BrandPrimary when BrandColor is null,
        // matching the fallback in the card and row builders.
        titleRow.Children.Add(new TextBlock { Text = "\uE719", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 20, Foreground = new SolidColorBrush(_options.BrandColor ?? InsightColors.BrandPrimary), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,10,0) });
        titleRow.Children.Add(new TextBlock { Text = L("プランを選択してください", "Choose your plan", "请选择方案", "플랜을 선택해 주세요"), FontSize = 20, FontWeight = FontWeights.Bold, Foreground = _theme.TextPrimaryBrush, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(titleRow);
        panel.Children.Add(new TextBlock { Text = L("BYOK 年額固定プラン。クレジットカード決済 (LemonSqueezy) で購入後、ライセンスキーをメールでお届けします。", "BYOK fixed annual plan. After credit-card checkout via LemonSqueezy, your license key arrives by email.", "BYOK 固定年费方案。通过 LemonSqueezy 信用卡结算后，许可证密钥将通过电子邮件发送。", "BYOK 연간 정액제. LemonSqueezy 신용카드 결제 후 라이선스 키가 이메일로 발송됩니다."), FontSize = 11, Foreground = _theme.TextSecondaryBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 16) });
        // Prices are preformatted labels from the options, and only the "/ year" suffix is
        // localized. The click handler reads _personalUrl when it fires.
        panel.Children.Add(BuildPlanCard(isPrimary: false, name: L("個人版", "Personal", "个人版", "개인용"), price: $"{_options.PersonalPriceLabel} / {L("年","year","年","년")}", description: L("1 端末 / 個人利用 (フリーランス・個人事業主向け)", "1 device / Personal use (freelancers and individuals)", "1 台设备 / 个人使用 (面向自由职业者与个人)", "1 단말 / 개인 이용 (프리랜서·개인 사업자용)"), buttonText: L("購入手続きへ →", "Checkout →", "进入结账 →", "결제 진행 →"), onClick: (_, _) => OpenUrlWithLang(_personalUrl)));
        // isPrimary gives this card a 1.5-wide border in the brand colour and a 16 bottom margin,
        // against 1 and 10 for the personal card.
        panel.Children.Add(BuildPlanCard(isPrimary: true, name: L("法人版", "Business", "商业版", "비즈니스"), price: $"{_options.BusinessPriceLabel} / {L("年","year","年","년")}", description: L("1 端末 / 商用利用可 (法人・チーム向け)", "1 device / Commercial use OK (companies and teams)", "1 台设备 / 可商用 (面向企业与团队)", "1 단말 / 상업 이용 가능 (법인·팀용)"), buttonText: L("購入手続きへ →", "Checkout →", "进入结账 →", "결제 진행 →"), onClick: (_, _) => OpenUrlWithLang(_businessUrl)));
        // withBottomBorder true draws a divider under this row, separating it from the enterprise
        // row that follows.
        panel.Children.Add(BuildSecondaryRow(L("銀行振込 / 請求書払いをご希望の法人様", "Corporate customers preferring bank transfer / invoice billing", "需要银行转账 / 发票付款的法人客户", "은행 송금 / 청구서 결제를 원하는 법인 고객"), L("販売代理店: 株式会社サンプルトレーディング経由でお見積もり・ご購入いただけます。\n申込・プラン変更: orders@distributor.example / 質問・問合せ: support@distributor.example", "Available via our distributor: Sample Trading Inc.\nOrders / plan changes: orders@distributor.example · Questions: support@distributor.example", "通过经销商 (株式会社サンプルトレーディング) 报价与购买。\n申请·变更: orders@distributor.example / 咨询: support@distributor.example", "판매 대리점: 주식회사 샘플 트레이딩.\n신청·플랜 변경: orders@distributor.example / 문의: support@distributor.example"), L("代理店窓口へ →", "Contact Distributor →", "联系经销商 →", "대리점 문의 →"), true, (_, _) => OpenUrlWithLang(_options.DistributorContactUrl)));
        // Last row, so no divider. Its URL comes straight from the options, and a blank value
        // makes the button do nothing.
        panel.Children.Add(BuildSecondaryRow(L("エンタープライズ (複数端末・カスタム要件)", "Enterprise (multiple devices · custom requirements)", "企业版 (多台设备·定制需求)", "엔터프라이즈 (다중 단말·커스텀 요구)"), L("5 端末以上の一括導入、カスタム機能、SSO・監査ログ対応はお問い合わせください", "Bulk licensing (5+ devices), custom features, SSO and audit logs — please contact us", "5 台以上批量授权、定制功能、SSO 与审计日志支持 — 请联系我们", "5 대 이상 일괄 도입, 커스텀 기능, SSO·감사 로그 지원은 문의해 주세요"), L("お問い合わせ →", "Contact Us →", "联系我们 →", "문의하기 →"), false, (_, _) => OpenUrlWithLang(_options.EnterpriseContactUrl)));
        var footer = new Border { Background = _theme.SurfaceBrush, BorderBrush = new SolidColorBrush(_theme.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 16, 0, 0) };
        footer.Child = new TextBlock { Text = L("決済は LemonSqueezy 経由で安全に処理されます。日本消費税・EU VAT 等の税務処理も含まれます。", "Payments are processed securely via LemonSqueezy (Merchant of Record — handles VAT/sales tax globally).", "付款通过 LemonSqueezy 安全处理 (Merchant of Record — 全球 VAT / 消费税自动代收代缴)。", "결제는 LemonSqueezy를 통해 안전하게 처리됩니다 (Merchant of Record — 글로벌 VAT·소비세 대행 징수)."), FontSize = 10, Foreground = _theme.TextSecondaryBrush, TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(footer);
        // IsCancel maps the Escape key to this button, and its Click handler below closes the
        // window.
        var closeButton = new Button { Content = L("閉じる", "Close", "关闭", "닫기"), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(20, 6, 20, 6), FontSize = 11, Cursor = Cursors.Hand, Background = Brushes.Transparent, Foreground = _theme.TextSecondaryBrush, BorderBrush = new SolidColorBrush(_theme.Border), BorderThickness = new Thickness(1), IsCancel = true };
        closeButton.Click += (_, _) => Close();
        panel.Children.Add(closeButton);
        // Assigned last; with SizeToContent.Height the window height is measured from this
        // finished panel.
        Content = panel;
    }
    /// <summary>
    /// The grid uses a star column for the text and an auto column for the button, so the button
    /// keeps its natural width and the description wraps in the space left.
    /// </summary>
    private Border BuildPlanCard(bool isPrimary, string name, string price, string description, string buttonText, RoutedEventHandler onClick)
    {
        var brand = _options.BrandColor ?? InsightColors.BrandPrimary;
        // Primary: brand border 1.5 and bottom margin 16. Other cards: theme border 1 and bottom
        // margin 10.
        var card = new Border { Background = _theme.SurfaceBrush, BorderBrush = isPrimary ? new SolidColorBrush(brand) : new SolidColorBrush(_theme.Border), BorderThickness = isPrimary ? new Thickness(1.5) : new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, isPrimary ? 16 : 10) };
        var row = new Grid(); row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var textPanel = new StackPanel();
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
        nameRow.Children.Add(new TextBlock { Text = name, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = _theme.TextPrimaryBrush });
        // The price is always BrandDark, even when the options supply their own BrandColor.
        nameRow.Children.Add(new TextBlock { Text = price, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(InsightColors.BrandDark), Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        textPanel.Children.Add(nameRow);
        textPanel.Children.Add(new TextBlock { Text = description, FontSize = 11, Foreground = _theme.TextSecondaryBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        Grid.SetColumn(textPanel, 0); row.Children.Add(textPanel);
        // The card has no logic of its own and only attaches the caller's handler to its button.
        var button = CreatePrimaryButton(buttonText, brand); button.Click += onClick;
        Grid.SetColumn(button, 1); row.Children.Add(button);
        card.Child = row; return card;
    }
    private Border BuildSecondaryRow(string title, string description, string buttonText, bool withBottomBorder, RoutedEventHandler onClick)
    {
        var brand = _options.BrandColor ?? InsightColors.BrandPrimary;
        // With a divider: a 1-wide bottom line, bottom padding 12 and bottom margin 12. Without:
        // no line, and 8 and 8.
        var wrap = new Border { Background = Brushes.Transparent, BorderBrush = withBottomBorder ? new SolidColorBrush(_theme.Border) : Brushes.Transparent, BorderThickness = withBottomBorder ? new Thickness(0,0,0,1) : new Thickness(0), Padding = new Thickness(0, 2, 0, withBottomBorder ? 12 : 8), Margin = new Thickness(0, 0, 0, withBottomBorder ? 12 : 8) };
        var row = new Grid(); row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var textPanel = new StackPanel();
        textPanel.Children.Add(new TextBlock { Text = title, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = _theme.TextPrimaryBrush, TextWrapping = TextWrapping.Wrap });
        textPanel.Children.Add(new TextBlock { Text = description, FontSize = 10, Foreground = _theme.TextSecondaryBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        Grid.SetColumn(textPanel, 0); row.Children.Add(textPanel);
        // Centred vertically so the button lines up with the title and description stacked beside
        // it.
        var button = CreateSecondaryButton(buttonText, brand); button.Click += onClick; button.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(button, 1); row.Children.Add(button);
        wrap.Child = row; return wrap;
    }
    /// <summary>
    /// The visible fill, text colour and outline come from the brushes passed to
    /// CreateRoundedButtonTemplate, which stores them as fixed values rather than binding to this
    /// button's own properties.
    /// </summary>
    private Button CreatePrimaryButton(string text, Color brand) => new()
    {
        Content = text, Background = new SolidColorBrush(brand), Foreground = Brushes.White, BorderThickness = new Thickness(0),
        Padding = new Thickness(14, 7, 14, 7), FontSize = 12, FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
        Template = CreateRoundedButtonTemplate(new SolidColorBrush(brand), Brushes.White, new SolidColorBrush(brand))
    };
    /// <summary>
    /// Secondary style: surface fill, BrandDark text and a 1-wide outline in the brand colour.
    /// </summary>
    private Button CreateSecondaryButton(string text, Color brand) => new()
    {
        Content = text, Background = _theme.SurfaceBrush, Foreground = new SolidColorBrush(InsightColors.BrandDark), BorderBrush = new SolidColorBrush(brand), BorderThickness = new Thickness(1),
        Padding = new Thickness(12, 6, 12, 6), FontSize = 11, Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Right,
        Template = CreateRoundedButtonTemplate(_theme.SurfaceBrush, new SolidColorBrush(InsightColors.BrandDark), new SolidColorBrush(brand))
    };
    /// <summary>
    /// Builds a Border with a ContentPresenter inside. The template has no triggers, so hover and
    /// press do not change how the button looks.
    /// </summary>
    private static ControlTemplate CreateRoundedButtonTemplate(Brush background, Brush foreground, Brush borderBrush)
    {
        var template = new ControlTemplate(typeof(Button));
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        // Corner radius 3, border width 1 and inner padding 14,6 are fixed for both button styles.
        borderFactory.SetValue(Border.BackgroundProperty, background); borderFactory.SetValue(Border.BorderBrushProperty, borderBrush); borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1)); borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(3)); borderFactory.SetValue(Border.PaddingProperty, new Thickness(14,6,14,6));
        var contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        // Foreground is set as the inherited TextElement.Foreground on the presenter, so the
        // string content takes this colour.
        contentFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center); contentFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center); contentFactory.SetValue(TextElement.ForegroundProperty, foreground);
        borderFactory.AppendChild(contentFactory);
        template.VisualTree = borderFactory; return template;
    }
    /// <summary>
    /// Called by every action button. A blank URL returns at once and leaves the window open.
    /// </summary>
    private void OpenUrlWithLang(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        // The try covers both the URL rewrite and the launch, so any exception in either skips
        // Close.
        try {
            string finalUrl;
            // Any "lang=" text anywhere in the URL, in any case, leaves the URL unchanged.
            // Otherwise lang goes before any fragment: "/buy?a=1#top" with locale ja becomes
            // "/buy?a=1&lang=ja#top", and "/buy" becomes "/buy?lang=ja".
            if (url.Contains("lang=", StringComparison.OrdinalIgnoreCase)) finalUrl = url;
            else { var anchorIdx = url.IndexOf('#'); var baseUrl = anchorIdx >= 0 ? url[..anchorIdx] : url; var hash = anchorIdx >= 0 ? url[anchorIdx..] : ""; var sep = baseUrl.Contains('?') ? "&" : "?"; finalUrl = $"{baseUrl}{sep}lang={_locale}{hash}"; }
            // UseShellExecute true makes the shell open the URL with the default handler; without
            // it, Process.Start would try to run the URL as an executable file.
            Process.Start(new ProcessStartInfo { FileName = finalUrl, UseShellExecute = true });
            // Reached only when Process.Start returned without throwing.
            Close();
        } catch {} // 失敗時はダイアログを閉じない (利用者が別経路で購入を試せるよう残す)
    }
}
