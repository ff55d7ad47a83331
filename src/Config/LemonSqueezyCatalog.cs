/*
 * Maps a known product code to its personal and business checkout links by lowercasing the code
 * into a slug. Unknown or null codes get empty strings.
 */
namespace QuadeNo.Config;

/// <summary>
/// 製品ごとの LemonSqueezy チェックアウトリンク（個人版・法人版）。購入ダイアログが開くだけの表で、
/// 支払いもライセンスの発行もここでは行わない。
/// </summary>
public static class LemonSqueezyCatalog
{
    private const string StoreUrl = "https://store.vendor.example/checkout/buy/";

    private static readonly string[] s_products = ["IAOF", "INSS", "IOSH", "IOSD", "INMV", "INBT", "INPY"];

    /// <summary>
    /// 個人版・法人版のチェックアウト URL。未知の製品は空文字（ボタンは何もしない）。
    /// 言語はダイアログが lang= で付けるため、リンクは locale によらない。
    /// </summary>
    public static (string PersonalUrl, string BusinessUrl) GetCheckoutUrls(string productCode, string locale)
    {
        // Upper-casing first lets "iosh" match the list. A null code stays null and gets the empty
        // pair.
        var code = productCode?.ToUpperInvariant();
        if (code == null || !s_products.Contains(code)) return ("", "");
        var slug = code.ToLowerInvariant();
        // For example, "IOSH" gives slug "iosh", with links ending in "iosh-personal" and
        // "iosh-business". The locale argument is not used.
        return ($"{StoreUrl}{slug}-personal", $"{StoreUrl}{slug}-business");
    }
}
