/*
 * Turns raw AI API error text into a short guidance message in Japanese or English. Checks run in
 * a fixed order (rate limit, billing, authentication, server overload, then a generic fallback),
 * and the first match wins. For example, text containing both "rate_limit" and "401" gets the
 * rate-limit advice. Status codes are matched as plain substrings anywhere in the text, and words
 * are matched case-insensitively. A null errorText throws at the first Contains.
 */
using System;
using System.Net.Http;

namespace QuadeNo.AI
{
    /// <summary>
    /// AI API エラーのユーザーフレンドリーなメッセージ生成
    /// 技術者向けエラーを業界ユーザーが自力で解決できるガイダンスに変換。
    /// </summary>
    public static class AiErrorHelper
    {
        /// <summary>
        /// エラーテキストから、ユーザーが次に取れるアクションを含む対処法ガイドを生成
        /// </summary>
        /// <param name="errorText">元のエラーメッセージ（API応答Body含む）</param>
        /// <param name="isJapanese">日本語で返すか</param>
        /// <returns>視認性の高いアクション付きメッセージ</returns>
        public static string BuildFriendlyMessage(string errorText, bool isJapanese = true)
        {
            // 429 Rate Limit
            if (errorText.Contains("rate limit", StringComparison.OrdinalIgnoreCase)
                || errorText.Contains("rate_limit", StringComparison.OrdinalIgnoreCase))
            {
                // The English variants are shorter: they give the same steps without headings,
                // icons or plan advice.
                if (!isJapanese)
                {
                    return "⚠ API rate limit reached.\n\n" +
                           "1. Clear chat and retry in a new conversation\n" +
                           "2. Wait 1 minute (limit resets per minute)\n" +
                           "3. Reduce reference materials";
                }
                return "⚠ API制限に達しました（トークン数/分の上限超過）\n\n" +
                       "【今すぐできること（効果が高い順）】\n" +
                       "  1. 🗑 会話をクリアして新しいチャットで再実行\n" +
                       "  2. ⏱ 1分待ってから再実行（制限は毎分リセット）\n" +
                       "  3. 📁 参考資料を絞り込む\n\n" +
                       "【根本対策】\n" +
                       "  Anthropic に上位プランを申請: https://claude.com/contact-sales";
            }

            // 402 Payment Required / Billing
            if (errorText.Contains("402") ||
                errorText.Contains("billing", StringComparison.OrdinalIgnoreCase) ||
                errorText.Contains("insufficient", StringComparison.OrdinalIgnoreCase) ||
                errorText.Contains("credit", StringComparison.OrdinalIgnoreCase) ||
                errorText.Contains("payment", StringComparison.OrdinalIgnoreCase))
            {
                // Reached only when no rate-limit word matched. "402", "billing", "insufficient",
                // "credit" or "payment" anywhere in the text selects this branch, for example
                // "Your credit balance is too low".
                if (!isJapanese)
                {
                    return "💳 API credits insufficient.\n\n" +
                           "Add credits at: https://console.anthropic.com/settings/billing";
                }
                return "💳 APIクレジットが不足しています\n\n" +
                       "Anthropic コンソールでクレジットを追加してください：\n" +
                       "  https://console.anthropic.com/settings/billing";
            }

            // 401 Authentication
            if (errorText.Contains("401") || errorText.Contains("authentication", StringComparison.OrdinalIgnoreCase))
            {
                // Checked after billing, so an authentication error whose text also mentions
                // credit still gets the billing message.
                if (!isJapanese)
                {
                    return "❌ Invalid API key. Please check your API key in settings.";
                }
                return "❌ APIキーが無効です。設定画面でAPIキーを確認してください。";
            }

            // 500 / Overloaded
            if (errorText.Contains("500") || errorText.Contains("502") || errorText.Contains("503") ||
                errorText.Contains("overloaded", StringComparison.OrdinalIgnoreCase))
            {
                // "500", "502", "503" or "overloaded" select this branch, which runs only when no
                // earlier check matched.
                if (!isJapanese)
                {
                    return "⚠ AI server is busy. Please wait 30-60 seconds and retry.";
                }
                return "⚠ AIサーバーが混雑しています。30秒〜1分待ってから再実行してください。";
            }

            // Generic fallback
            string shortError = errorText.Length > 200 ? errorText[..200] + "..." : errorText;
            // shortError keeps at most the first 200 characters and appends "..." when the text is
            // cut. A 350-character error shows 200 characters plus the ellipsis, while one of 200
            // or fewer characters is shown whole.
            if (!isJapanese)
                return $"❌ Error: {shortError}\n\nPlease retry after a moment.";
            return $"❌ エラーが発生しました: {shortError}\n\nしばらく待ってから再実行してください。";
        }
    }
}
