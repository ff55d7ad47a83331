/*
 * Builds the HTML fragments for four help sections: license plans, system requirements, contacts
 * and the AI assistant. Each comes in Chinese, Korean, English or Japanese. Every method is a pure
 * function of its arguments. It picks one string by matching the language code exactly and returns
 * it, so the methods share no state and can be called in any order. The contact addresses and the
 * pricing link are held once as constants and interpolated into every translation of License and
 * Support, so one edit here reaches all four languages. Each fragment opens with an h2 whose id is
 * the same in every language, so an anchor to a section works whichever language was rendered.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuadeNo.UI
{
    /// <summary>
    /// Help Window で共通して使われるセクションを提供する。
    /// 各セクションは言語 (ja / en / zh / ko) ごとの HTML フラグメントを返し、
    /// HtmlViewer に渡して表示する。
    ///
    /// productName / productCode / featureRows は引数としてフラグメントに
    /// 埋め込まれる。Anthropic や問い合わせメールアドレス等の固定
    /// 値はここで一元管理し、ドリフトを防ぐ。
    /// </summary>
    public static class HelpSharedContent
    {
        /// <summary>
        /// Used in License and Support, in all four languages, both as the mailto target and as the
        /// visible link text. Because it is a const, its value is copied into every compiled use
        /// site, including callers in other assemblies, and those must be rebuilt to pick up a new
        /// value.
        /// </summary>
        public const string SupportEmail = "support@helpdesk.example";
        /// <summary>
        /// Appears in every translation of Support, on the card for volume licences, customisation
        /// and partner enquiries, as both the mailto target and the text shown.
        /// </summary>
        public const string SalesEmail = "sales@vendor.example";
        /// <summary>
        /// A public const, so any code that reads it gets the value fixed at compile time rather
        /// than looked up at run time.
        /// </summary>
        public const string AnthropicConsoleUrl = "https://console.anthropic.com/";
        /// <summary>
        /// Like the other addresses it is a public const on a static class, so callers read it
        /// directly without any instance.
        /// </summary>
        public const string PolicyUrl = "https://license.vendor.example/policy";
        /// <summary>
        /// Interpolated into every translation of License as both the href and the visible text,
        /// with target="_blank" on the anchor.
        /// </summary>
        public const string PricingUrl = "https://license.vendor.example/pricing";

        // 法人購入・銀行振込・請求書払い を希望するお客様向けの販売代理店の連絡先。
        public const string ResellerOrdersEmail = "console@reseller.example";
        /// <summary>
        /// Together with ResellerOrdersEmail, this routes mail from the corporate-purchase card in
        /// Support. The orders address is shown for applications and plan changes, and this one for
        /// questions. Swapping the two values would send orders to the enquiry contact in all four
        /// languages at once.
        /// </summary>
        public const string ResellerInquiryEmail = "help@reseller.example";

        // ------------------------------------------------------------------
        // 2-4  ライセンス・プラン
        // ------------------------------------------------------------------
        public static string License(string productName, string productCode, string featureRows = "", string lang = "ja")
        {
            // Matching is exact and case-sensitive, so only "zh", "ko" and "en" pick a
            // translation; "ja", "EN", "en-US", "" and null all fall to the discard arm and get
            // Japanese. In these $@ literals a doubled quote yields one quote, and a literal brace
            // would have to be doubled. featureRows is inserted as-is between the Duration row and
            // the API/SSO row, so it must be complete tr elements with five cells: label, FREE,
            // TRIAL, BIZ, ENT. The default "" leaves the six fixed rows. A productCode of "QN"
            // renders QN-BIZ-2601-XXXX-XXXX-XXXX, and a null argument renders as empty text.
            return lang switch
            {
                "zh" => $@"<h2 id=""license"">许可证与方案</h2>
<p class=""section-lead"">为不同业务规模量身定制的方案。先免费试用全部功能，准备好后再升级。</p>
<table class=""plan-table"">
  <thead><tr><th>功能</th><th>FREE</th><th>TRIAL</th><th>BIZ</th><th>ENT</th></tr></thead>
  <tbody>
    <tr><td>完整功能访问</td><td>○</td><td>○</td><td>○</td><td>○</td></tr>
    <tr><td>保存与导出</td><td>—</td><td>○</td><td>○</td><td>○</td></tr>
    <tr><td>AI 助手</td><td>○ (BYOK)</td><td>○ (BYOK)</td><td>○ (BYOK)</td><td>○ (BYOK)</td></tr>
    <tr><td>有效期</td><td>无限期</td><td>30 天</td><td>365 天</td><td>面议</td></tr>
    {featureRows}
    <tr><td>API / SSO / 审计日志</td><td>—</td><td>—</td><td>—</td><td>○</td></tr>
    <tr><td>优先支持</td><td>—</td><td>—</td><td>—</td><td>○</td></tr>
  </tbody>
</table>
<div class=""tip""><strong>💡 FREE 方案包含全部功能</strong><br/>仅保存与导出受限。可零成本评估完整体验，包括 AI 助手。</div>
<h3>激活步骤</h3>
<div class=""step""><span class=""step-num"">1</span><div>启动 {productName}，从菜单打开「许可证管理」。</div></div>
<div class=""step""><span class=""step-num"">2</span><div>输入合同邮件中的邮箱地址和许可证密钥。</div></div>
<div class=""step""><span class=""step-num"">3</span><div>点击「激活」完成。</div></div>
<div class=""note""><strong>📝 许可证密钥格式:</strong> <code>{productCode}-BIZ-2601-XXXX-XXXX-XXXX</code><br/>如需协助，请联系 <a href=""mailto:{SupportEmail}"">{SupportEmail}</a>。方案对比见 <a href=""{PricingUrl}"" target=""_blank"">{PricingUrl}</a>。</div>",

                "ko" => $@"<h2 id=""license"">라이선스 및 플랜</h2>
<p class=""section-lead"">업무 규모에 맞춘 최적의 플랜. FREE 로 전체 기능을 평가한 뒤, 본격 운용은 BIZ / ENT 로.</p>
<table class=""plan-table"">
  <thead><tr><th>기능</th><th>FREE</th><th>TRIAL</th><th>BIZ</th><th>ENT</th></tr></thead>
  <tbody>
    <tr><td>전체 기능 액세스</td><td>○</td><td>○</td><td>○</td><td>○</td></tr>
    <tr><td>저장 및 내보내기</td><td>—</td><td>○</td><td>○</td><td>○</td></tr>
    <tr><td>AI 어시스턴트</td><td>○ (BYOK)</td><td>○ (BYOK)</td><td>○ (BYOK)</td><td>○ (BYOK)</td></tr>
    <tr><td>유효 기간</td><td>무기한</td><td>30 일</td><td>365 일</td><td>협의</td></tr>
    {featureRows}
    <tr><td>API / SSO / 감사 로그</td><td>—</td><td>—</td><td>—</td><td>○</td></tr>
    <tr><td>우선 지원</td><td>—</td><td>—</td><td>—</td><td>○</td></tr>
  </tbody>
</table>
<div class=""tip""><strong>💡 FREE 플랜에서도 전체 기능을 사용할 수 있습니다</strong><br/>저장 및 내보내기만 제한됩니다. AI 어시스턴트를 포함한 모든 경험을 무료로 평가하세요.</div>
<h3>활성화 절차</h3>
<div class=""step""><span class=""step-num"">1</span><div>{productName} 을(를) 실행하고 메뉴에서 「라이선스 관리」를 엽니다.</div></div>
<div class=""step""><span class=""step-num"">2</span><div>계약 이메일에 기재된 메일 주소와 라이선스 키를 입력합니다.</div></div>
<div class=""step""><span class=""step-num"">3</span><div>「활성화」 버튼을 클릭하면 완료됩니다.</div></div>
<div class=""note""><strong>📝 라이선스 키 형식:</strong> <code>{productCode}-BIZ-2601-XXXX-XXXX-XXXX</code><br/>도움이 필요하시면 <a href=""mailto:{SupportEmail}"">{SupportEmail}</a> 까지. 플랜 비교는 <a href=""{PricingUrl}"" target=""_blank"">{PricingUrl}</a> 를 참조하세요.</div>",

                "en" => $@"<h2 id=""license"">License &amp; Plans</h2>
<p class=""section-lead"">Plans tailored to your business needs. Start free, upgrade when ready.</p>
<table class=""plan-table"">
  <thead><tr><th>Feature</th><th>FREE</th><th>TRIAL</th><th>BIZ</th><th>ENT</th></tr></thead>
  <tbody>
    <tr><td>Full Feature Access</td><td>○</td><td>○</td><td>○</td><td>○</td></tr>
    <tr><td>Save &amp; Export</td><td>—</td><td>○</td><td>○</td><td>○</td></tr>
    <tr><td>AI Assistant</td><td>○ (BYOK)</td><td>○ (BYOK)</td><td>○ (BYOK)</td><td>○ (BYOK)</td></tr>
    <tr><td>Duration</td><td>Unlimited</td><td>30 days</td><td>365 days</td><td>Custom</td></tr>
    {featureRows}
    <tr><td>API / SSO / Audit Log</td><td>—</td><td>—</td><td>—</td><td>○</td></tr>
    <tr><td>Priority Support</td><td>—</td><td>—</td><td>—</td><td>○</td></tr>
  </tbody>
</table>
<div class=""tip""><strong>💡 FREE plan includes all features</strong><br/>Only save and export are restricted. Evaluate the full experience, including AI Assistant, at no cost.</div>
<h3>Activation Steps</h3>
<div class=""step""><span class=""step-num"">1</span><div>Launch {productName} and open ""License Management"" from the menu</div></div>
<div class=""step""><span class=""step-num"">2</span><div>Enter the email address and license key provided in your contract email</div></div>
<div class=""step""><span class=""step-num"">3</span><div>Click ""Activate"" to complete the process</div></div>
<div class=""note""><strong>📝 License key format:</strong> <code>{productCode}-BIZ-2601-XXXX-XXXX-XXXX</code><br/>Contact <a href=""mailto:{SupportEmail}"">{SupportEmail}</a> if you need assistance. Compare plans at <a href=""{PricingUrl}"" target=""_blank"">{PricingUrl}</a>.</div>",

                _ => $@"<h2 id=""license"">ライセンス・プラン</h2>
<p class=""section-lead"">業務規模に合わせた最適なプランをご用意。FREE で全機能をお試しいただき、本格運用は BIZ / ENT へ。</p>
<table class=""plan-table"">
  <thead><tr><th>機能</th><th>FREE</th><th>TRIAL</th><th>BIZ</th><th>ENT</th></tr></thead>
  <tbody>
    <tr><td>全機能アクセス</td><td>○</td><td>○</td><td>○</td><td>○</td></tr>
    <tr><td>保存・エクスポート</td><td>—</td><td>○</td><td>○</td><td>○</td></tr>
    <tr><td>AI アシスタント</td><td>○ (BYOK)</td><td>○ (BYOK)</td><td>○ (BYOK)</td><td>○ (BYOK)</td></tr>
    <tr><td>有効期間</td><td>無期限</td><td>30日</td><td>365日</td><td>要相談</td></tr>
    {featureRows}
    <tr><td>API / SSO / 監査ログ</td><td>—</td><td>—</td><td>—</td><td>○</td></tr>
    <tr><td>優先サポート</td><td>—</td><td>—</td><td>—</td><td>○</td></tr>
  </tbody>
</table>
<div class=""tip""><strong>💡 FREE プランでも全機能をお使いいただけます</strong><br/>保存・エクスポートのみ制限。操作感や AI アシスタントの性能を、コスト負担なくじっくりご評価ください。</div>
<h3>アクティベーション手順</h3>
<div class=""step""><span class=""step-num"">1</span><div>{productName} を起動し、メニューの「ライセンス管理」を開きます</div></div>
<div class=""step""><span class=""step-num"">2</span><div>ご契約時にお送りしたメールアドレスとライセンスキーを入力します</div></div>
<div class=""step""><span class=""step-num"">3</span><div>「アクティベート」ボタンをクリックして完了です</div></div>
<div class=""note""><strong>📝 ライセンスキー形式:</strong> <code>{productCode}-BIZ-2601-XXXX-XXXX-XXXX</code><br/>ご不明な場合は <a href=""mailto:{SupportEmail}"">{SupportEmail}</a> まで。プラン比較は <a href=""{PricingUrl}"" target=""_blank"">{PricingUrl}</a> をご覧ください。</div>"
            };
        }

        // ------------------------------------------------------------------
        // 4.5 システム要件
        // ------------------------------------------------------------------
        public static string SystemReq(string lang = "ja")
        {
            // Uses the same exact, case-sensitive language match as License, so any unrecognised
            // code, including null, yields the Japanese table. These are plain @ verbatim literals
            // with no $, so nothing is substituted and braces are literal text; the output is
            // identical for every product. The table has three columns: item, minimum and
            // recommended. The runtime and internet rows use colspan="2" to span both value
            // columns, so a new row needs either two value cells or one spanning cell to stay
            // aligned.
            return lang switch
            {
                "zh" => @"<h2 id=""system-req"">系统要求</h2>
<p class=""section-lead"">推荐环境，以获得最佳性能。</p>
<table>
  <thead><tr><th>项目</th><th>最低要求</th><th>推荐配置</th></tr></thead>
  <tbody>
    <tr><td>操作系统</td><td>Windows 10 (64位)</td><td>Windows 11 (64位)</td></tr>
    <tr><td>CPU</td><td>Intel Core i3 / AMD Ryzen 3</td><td>Intel Core i5 / AMD Ryzen 5 或更高</td></tr>
    <tr><td>内存</td><td>4 GB</td><td>8 GB 或更多</td></tr>
    <tr><td>磁盘</td><td>500 MB 可用空间</td><td>1 GB 或更多</td></tr>
    <tr><td>显示器</td><td>1280×720</td><td>1920×1080 或更高</td></tr>
    <tr><td>运行时</td><td colspan=""2"">.NET 8.0 Desktop Runtime（随安装程序捆绑）</td></tr>
    <tr><td>互联网</td><td colspan=""2"">AI 助手与许可证激活需要互联网连接</td></tr>
  </tbody>
</table>
<div class=""tip""><strong>💡 无需安装即可试用</strong><br/>提供便携版（ZIP）。无需管理员权限即可试用。</div>",

                "ko" => @"<h2 id=""system-req"">시스템 요구 사항</h2>
<p class=""section-lead"">쾌적하게 사용하기 위한 권장 환경입니다.</p>
<table>
  <thead><tr><th>항목</th><th>최소 사양</th><th>권장 사양</th></tr></thead>
  <tbody>
    <tr><td>OS</td><td>Windows 10 (64bit)</td><td>Windows 11 (64bit)</td></tr>
    <tr><td>CPU</td><td>Intel Core i3 / AMD Ryzen 3</td><td>Intel Core i5 / AMD Ryzen 5 이상</td></tr>
    <tr><td>메모리</td><td>4 GB</td><td>8 GB 이상</td></tr>
    <tr><td>디스크</td><td>500 MB 여유 공간</td><td>1 GB 이상</td></tr>
    <tr><td>디스플레이</td><td>1280×720</td><td>1920×1080 이상</td></tr>
    <tr><td>런타임</td><td colspan=""2"">.NET 8.0 Desktop Runtime（인스톨러에 포함）</td></tr>
    <tr><td>인터넷</td><td colspan=""2"">AI 어시스턴트 / 라이선스 인증 시 필요</td></tr>
  </tbody>
</table>
<div class=""tip""><strong>💡 설치 없이도 시도 가능</strong><br/>포터블 버전(ZIP)도 제공합니다. 관리자 권한 없이 사용하실 수 있습니다.</div>",

                "en" => @"<h2 id=""system-req"">System Requirements</h2>
<p class=""section-lead"">Recommended environment for optimal performance.</p>
<table>
  <thead><tr><th>Item</th><th>Minimum</th><th>Recommended</th></tr></thead>
  <tbody>
    <tr><td>OS</td><td>Windows 10 (64-bit)</td><td>Windows 11 (64-bit)</td></tr>
    <tr><td>CPU</td><td>Intel Core i3 / AMD Ryzen 3</td><td>Intel Core i5 / AMD Ryzen 5 or higher</td></tr>
    <tr><td>Memory</td><td>4 GB</td><td>8 GB or more</td></tr>
    <tr><td>Disk</td><td>500 MB free space</td><td>1 GB or more</td></tr>
    <tr><td>Display</td><td>1280×720</td><td>1920×1080 or higher</td></tr>
    <tr><td>Runtime</td><td colspan=""2"">.NET 8.0 Desktop Runtime (bundled with installer)</td></tr>
    <tr><td>Internet</td><td colspan=""2"">Required for AI Assistant and license activation</td></tr>
  </tbody>
</table>
<div class=""tip""><strong>💡 Try without installation</strong><br/>A portable edition (ZIP) is available. No administrator privileges required.</div>",

                _ => @"<h2 id=""system-req"">システム要件</h2>
<p class=""section-lead"">快適にご利用いただくための推奨環境です。</p>
<table>
  <thead><tr><th>項目</th><th>最低要件</th><th>推奨環境</th></tr></thead>
  <tbody>
    <tr><td>OS</td><td>Windows 10 (64bit)</td><td>Windows 11 (64bit)</td></tr>
    <tr><td>CPU</td><td>Intel Core i3 / AMD Ryzen 3</td><td>Intel Core i5 / AMD Ryzen 5 以上</td></tr>
    <tr><td>メモリ</td><td>4 GB</td><td>8 GB 以上</td></tr>
    <tr><td>ディスク</td><td>500 MB の空き容量</td><td>1 GB 以上</td></tr>
    <tr><td>ディスプレイ</td><td>1280×720</td><td>1920×1080 以上</td></tr>
    <tr><td>ランタイム</td><td colspan=""2"">.NET 8.0 Desktop Runtime（インストーラーに同梱）</td></tr>
    <tr><td>インターネット</td><td colspan=""2"">AI アシスタント・ライセンス認証に必要</td></tr>
  </tbody>
</table>
<div class=""tip""><strong>💡 インストール不要で試せます</strong><br/>ポータブル版（ZIP）もご用意。管理者権限なしでお試しいただけます。</div>"
            };
        }

        // ------------------------------------------------------------------
        // 5.2  お問い合わせ・サポート
        // ------------------------------------------------------------------
        public static string Support(string lang = "ja")
        {
            // Uses the same language fallback, so anything other than "zh", "ko" or "en" returns
            // the Japanese page. Each branch is a $@ literal holding three feature cards. The
            // first is email support, the second is sales consultation and the third covers
            // corporate purchase through the reseller, which interpolates both reseller constants.
            // The reseller's name and the support hours are written as text in each branch, not
            // taken from constants, so changing either means editing all four translations. Any
            // literal brace added to these strings must be written doubled, or the interpolation
            // will try to read it as a value.
            return lang switch
            {
                "zh" => $@"<h2 id=""support"">联系我们</h2>
<p class=""section-lead"">如有任何问题，欢迎随时联系。我们的专属团队将迅速回应。</p>
<div class=""feature-grid"">
  <div class=""feature-card"">
    <h4>邮件支持</h4>
    <p><a href=""mailto:{SupportEmail}"">{SupportEmail}</a><br/>受理时间: 工作日 10:00-18:00 JST<br/>※ BIZ/ENT 方案享有优先支持</p>
  </div>
  <div class=""feature-card"">
    <h4>导入与应用咨询</h4>
    <p>大量许可、定制、合作伙伴洽询。<br/><a href=""mailto:{SalesEmail}"">{SalesEmail}</a></p>
  </div>
  <div class=""feature-card"">
    <h4>法人购买・银行汇款・发票付款</h4>
    <p>需要 JCT 资格发票、银行汇款或发票支付的企业客户，可通过经销商 <strong>株式会社サンプル商事 (Sample Trading Inc.)</strong> 报价与购买。<br/>申请・方案变更: <a href=""mailto:{ResellerOrdersEmail}"">{ResellerOrdersEmail}</a><br/>咨询・问题: <a href=""mailto:{ResellerInquiryEmail}"">{ResellerInquiryEmail}</a></p>
  </div>
</div>
<div class=""tip""><strong>💡 为更顺畅地咨询</strong><br/>请附上产品名、版本、许可证密钥及发生情况，我们将更快回应。</div>",

                "ko" => $@"<h2 id=""support"">문의 / 지원</h2>
<p class=""section-lead"">궁금한 점이 있으시면 언제든지 문의해 주세요. 전담 스태프가 신속하게 대응합니다.</p>
<div class=""feature-grid"">
  <div class=""feature-card"">
    <h4>이메일 지원</h4>
    <p><a href=""mailto:{SupportEmail}"">{SupportEmail}</a><br/>접수 시간: 평일 10:00-18:00 JST<br/>※ BIZ/ENT 플랜은 우선 대응</p>
  </div>
  <div class=""feature-card"">
    <h4>도입·활용 상담</h4>
    <p>대량 라이선스·커스터마이징·파트너 계약 상담.<br/><a href=""mailto:{SalesEmail}"">{SalesEmail}</a></p>
  </div>
  <div class=""feature-card"">
    <h4>법인 구매·계좌 이체·청구서 결제</h4>
    <p>JCT 적격 청구서, 계좌 이체, 청구서 결제를 원하는 법인 고객은 판매 대리점 <strong>주식회사 샘플 상사 (Sample Trading Inc.)</strong> 을 통해 견적·구매가 가능합니다.<br/>신청·플랜 변경: <a href=""mailto:{ResellerOrdersEmail}"">{ResellerOrdersEmail}</a><br/>문의·질문: <a href=""mailto:{ResellerInquiryEmail}"">{ResellerInquiryEmail}</a></p>
  </div>
</div>
<div class=""tip""><strong>💡 보다 신속한 답변을 위해</strong><br/>제품명·버전·라이선스 키·발생 상황을 함께 알려 주시면 빠르게 처리됩니다.</div>",

                "en" => $@"<h2 id=""support"">Contact &amp; Support</h2>
<p class=""section-lead"">If you have any questions, please don't hesitate to reach out. Our dedicated team responds promptly.</p>
<div class=""feature-grid"">
  <div class=""feature-card"">
    <h4>Email Support</h4>
    <p><a href=""mailto:{SupportEmail}"">{SupportEmail}</a><br/>Hours: Weekdays 10:00-18:00 JST<br/>BIZ/ENT plans receive priority response.</p>
  </div>
  <div class=""feature-card"">
    <h4>Deployment Consultation</h4>
    <p>Volume licenses, customization, partner inquiries.<br/><a href=""mailto:{SalesEmail}"">{SalesEmail}</a></p>
  </div>
  <div class=""feature-card"">
    <h4>Corporate Purchase · Bank Transfer · Invoice Billing</h4>
    <p>Corporate customers who require JCT-compliant invoices, bank transfer, or invoice-based payment can also obtain a quote and purchase through our distributor <strong>Sample Trading Inc.</strong><br/>Orders / plan changes: <a href=""mailto:{ResellerOrdersEmail}"">{ResellerOrdersEmail}</a><br/>Questions / inquiries: <a href=""mailto:{ResellerInquiryEmail}"">{ResellerInquiryEmail}</a></p>
  </div>
</div>
<div class=""tip""><strong>💡 For faster support</strong><br/>Please include the product name, version, license key, and a description of the issue.</div>",

                _ => $@"<h2 id=""support"">お問い合わせ・サポート</h2>
<p class=""section-lead"">ご不明な点があればお気軽にお問い合わせください。専任スタッフが迅速に対応いたします。</p>
<div class=""feature-grid"">
  <div class=""feature-card"">
    <h4>メールサポート</h4>
    <p><a href=""mailto:{SupportEmail}"">{SupportEmail}</a><br/>受付時間: 平日 10:00-18:00 JST<br/>※ BIZ/ENT プランは優先対応</p>
  </div>
  <div class=""feature-card"">
    <h4>導入・活用相談</h4>
    <p>大口ライセンス・カスタマイズ・パートナー契約のご相談。<br/><a href=""mailto:{SalesEmail}"">{SalesEmail}</a></p>
  </div>
  <div class=""feature-card"">
    <h4>法人購入・銀行振込・請求書払い</h4>
    <p>JCT 適格請求書・銀行振込・請求書払いをご希望の法人様は、販売代理店 <strong>株式会社サンプル商事</strong> 経由でもお見積もり・ご購入いただけます。<br/>申込・プラン変更: <a href=""mailto:{ResellerOrdersEmail}"">{ResellerOrdersEmail}</a><br/>質問・問い合わせ: <a href=""mailto:{ResellerInquiryEmail}"">{ResellerInquiryEmail}</a></p>
  </div>
</div>
<div class=""tip""><strong>💡 よりスムーズな問い合わせのために</strong><br/>製品名・バージョン・ライセンスキー・発生状況を添えていただくと、迅速に対応できます。</div>"
            };
        }

        // ------------------------------------------------------------------
        // 6  AI アシスタント
        // ------------------------------------------------------------------
        public static string AiAssistant(string lang = "ja")
        {
            // Takes only the language code and returns a plain @ verbatim literal with no
            // interpolation, so its wording and link are fixed per branch and do not depend on any
            // argument. The fallback matches the other methods: an unknown code, "ja" or null
            // gives Japanese. Each branch has the same layout: a lead line, two feature cards,
            // three numbered steps built from step and step-num elements, and a closing note.
            // Keeping that layout parallel across the four branches keeps the translations
            // consistent. As in the other methods, a quote inside the markup is written doubled to
            // produce one quote in the output.
            return lang switch
            {
                "zh" => @"<h2 id=""ai-assistant"">AI 助手</h2>
<p class=""section-lead"">Claude（Anthropic）的最新 AI 协助您的日常工作 — 所有方案均可使用您自己的 API 密钥。</p>
<div class=""feature-grid"">
  <div class=""feature-card"">
    <h4>无限次使用</h4>
    <p>包括 FREE 在内的所有方案，均可无次数限制使用 AI。API 费用直接计入您的 Anthropic 账户，定价完全透明。</p>
  </div>
  <div class=""feature-card"">
    <h4>可选择全部模型</h4>
    <p>从 Haiku（快速）、Sonnet（平衡）、Opus（高精度）中根据任务自由选择最合适的模型。</p>
  </div>
</div>
<h3>API 密钥设置步骤</h3>
<div class=""step""><span class=""step-num"">1</span><div>在 <a href=""https://console.anthropic.com/"" target=""_blank"">Anthropic Console</a> 创建账户并获取 API 密钥。</div></div>
<div class=""step""><span class=""step-num"">2</span><div>在应用「设置」→「AI 助手」→「API 密钥」中输入获取到的密钥。</div></div>
<div class=""step""><span class=""step-num"">3</span><div>选择喜欢的模型，从聊天面板与 AI 对话。</div></div>
<div class=""note""><strong>📝 BYOK（Bring Your Own Key）方式</strong><br/>API 密钥由您直接从 Anthropic 获取与管理。不经由我方服务器，可确保机密数据的安全。</div>",

                "ko" => @"<h2 id=""ai-assistant"">AI 어시스턴트</h2>
<p class=""section-lead"">Claude（Anthropic）의 최신 AI 가 업무를 지원합니다 — 모든 플랜에서 본인의 API 키로 즉시 사용 가능.</p>
<div class=""feature-grid"">
  <div class=""feature-card"">
    <h4>횟수 제한 없음</h4>
    <p>FREE 를 포함한 모든 플랜에서 횟수 제한 없이 AI 와 상담할 수 있습니다. API 사용료는 고객님의 Anthropic 계정에 직접 청구되어 투명한 요금 체계입니다.</p>
  </div>
  <div class=""feature-card"">
    <h4>모든 모델 선택 가능</h4>
    <p>Haiku（고속）·Sonnet（밸런스）·Opus（고정밀）에서 작업 내용에 맞춰 자유롭게 선택하실 수 있습니다.</p>
  </div>
</div>
<h3>API 키 설정 절차</h3>
<div class=""step""><span class=""step-num"">1</span><div><a href=""https://console.anthropic.com/"" target=""_blank"">Anthropic Console</a> 에서 계정을 만들고 API 키를 발급받습니다.</div></div>
<div class=""step""><span class=""step-num"">2</span><div>앱의 「설정」→「AI 어시스턴트」→「API 키」에 발급받은 키를 입력합니다.</div></div>
<div class=""step""><span class=""step-num"">3</span><div>원하는 모델을 선택하고 채팅 패널에서 AI 와 대화해 보세요.</div></div>
<div class=""note""><strong>📝 BYOK（Bring Your Own Key）방식</strong><br/>API 키는 Anthropic 에서 직접 발급받아 관리하시며, 당사 서버를 경유하지 않으므로 기밀 데이터의 안전성이 확보됩니다.</div>",

                "en" => @"<h2 id=""ai-assistant"">AI Assistant</h2>
<p class=""section-lead"">Claude (Anthropic) AI supports your daily work — available on all plans with your own API key.</p>
<div class=""feature-grid"">
  <div class=""feature-card"">
    <h4>Unlimited Usage</h4>
    <p>Use AI without any usage limits on all plans, including FREE. API costs are billed directly to your Anthropic account for full transparency.</p>
  </div>
  <div class=""feature-card"">
    <h4>Choose Any Model</h4>
    <p>Select from Haiku (fast), Sonnet (balanced), or Opus (most capable) based on your task requirements.</p>
  </div>
</div>
<h3>API Key Setup</h3>
<div class=""step""><span class=""step-num"">1</span><div>Create an account at <a href=""https://console.anthropic.com/"" target=""_blank"">Anthropic Console</a> and generate an API key</div></div>
<div class=""step""><span class=""step-num"">2</span><div>Open Settings → AI Assistant → API Key and paste your key</div></div>
<div class=""step""><span class=""step-num"">3</span><div>Choose your preferred model and start chatting with the AI panel</div></div>
<div class=""note""><strong>📝 BYOK (Bring Your Own Key)</strong><br/>You obtain and manage API keys directly from Anthropic. No data passes through our servers, ensuring the safety of your confidential information.</div>",

                _ => @"<h2 id=""ai-assistant"">AI アシスタント</h2>
<p class=""section-lead"">Claude（Anthropic）の最新 AI が業務をサポート。全プランで、お手持ちの API キーですぐにご利用いただけます。</p>
<div class=""feature-grid"">
  <div class=""feature-card"">
    <h4>回数制限なし</h4>
    <p>FREE プランを含む全プランで、回数制限なく AI に相談できます。API 利用料はお客様の Anthropic アカウントに直接課金されるため、透明性の高い料金体系です。</p>
  </div>
  <div class=""feature-card"">
    <h4>全モデル選択可能</h4>
    <p>Haiku（高速）・Sonnet（バランス）・Opus（高精度）から、作業内容に応じて最適なモデルを自由に選択できます。</p>
  </div>
</div>
<h3>API キー設定手順</h3>
<div class=""step""><span class=""step-num"">1</span><div><a href=""https://console.anthropic.com/"" target=""_blank"">Anthropic Console</a> でアカウントを作成し、API キーを取得します</div></div>
<div class=""step""><span class=""step-num"">2</span><div>アプリの「設定」→「AI アシスタント」→「API キー」に取得したキーを入力します</div></div>
<div class=""step""><span class=""step-num"">3</span><div>お好みのモデルを選択して、チャットパネルから AI に話しかけてみましょう</div></div>
<div class=""note""><strong>📝 BYOK（Bring Your Own Key）方式</strong><br/>API キーはお客様が Anthropic から直接取得・管理します。弊社サーバーを経由しないため、機密データの安全性が確保されます。</div>"
            };
        }
    }
}
