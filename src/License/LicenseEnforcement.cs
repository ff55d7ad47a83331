/*
 * Checks a stored license key with the server at startup and, when the result blocks use, warns
 * the user, deactivates the manager and runs an optional callback. Thrown errors, a null result,
 * and the OK, NotConfigured and NetworkError codes all leave the app usable. UI work goes through
 * the WPF application dispatcher because the method resumes off the UI thread after
 * ConfigureAwait(false).
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace QuadeNo.License
{
    /// <summary>
    /// 起動時に呼び出し、サーバー照合の結果により直ちに利用を遮断する共通ヘルパー。
    /// 端末が無効化されたことが分かった時点で Deactivate する。
    /// </summary>
    public static class LicenseEnforcement
    {
        /// <summary>
        /// 起動直後の背景で呼び出す。ライセンスキーが無い、または判定できない場合は何もしない。
        /// サーバー検証エラーのときは利用を継続させる（オフライン耐性）。
        /// </summary>
        public static async Task EnforceOnStartupAsync(InsightLicenseManager manager, string productName, Action onRevoked = null, CancellationToken ct = default)
        {
            if (!manager.IsOnlineActivationEnabled || string.IsNullOrEmpty(manager.CurrentLicense.Key))
            {
                return;
            }

            ActivationResult result;
            try
            {
                result = await manager.VerifyOnStartupAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                return; // 照合できない場合は何もせず終了
            }

            // Every other code falls through to deactivation, including codes not named in the
            // switch below.
            if (result == null || result.Code == ActivationResultCode.NotConfigured || result.Code == ActivationResultCode.OK || result.Code == ActivationResultCode.NetworkError)
            {
                return;
            }

            // ライセンスが無効化された／他端末で使用中／期限切れ／見つからない／解除済み
            var title = "ライセンス検証";
            var message = result.Code switch
            {
                ActivationResultCode.OtherDevice => $"このライセンスは別の端末で使用中です。\n現在の端末では {productName} を利用できません。\n\n別の端末でサインアウトするか、サポートまでご連絡ください。",
                ActivationResultCode.Revoked => "このライセンスは無効化されました。\nサポートまでご連絡ください。",
                ActivationResultCode.Expired => "ライセンスの有効期限が切れました。更新をご検討ください。",
                ActivationResultCode.LicenseNotFound => "ライセンス情報が見つかりませんでした。再アクティベートしてください。",
                ActivationResultCode.ActivationMissing => "端末のアクティベーションが解除されています。再アクティベートしてください。",
                _ => result.Message ?? "ライセンスを確認できませんでした。"
            };

            try
            {
                // Invoke blocks until the box is closed, so the warning appears before
                // deactivation; display failures are swallowed so Deactivate still runs.
                Application.Current?.Dispatcher.Invoke(() => MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning));
            }
            catch
            {
            }

            // Runs even when Application.Current is null, though the callback below is then
            // skipped.
            manager.Deactivate();
            try
            {
                Application.Current?.Dispatcher.Invoke(() => onRevoked?.Invoke());
            }
            catch
            {
            }
        }
    }
}
