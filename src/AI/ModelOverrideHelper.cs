/*
 * Builds the model choices for a drill or function's override dropdown and loads them into a WPF
 * ComboBox. BuildModelList puts a default row with a null model ID first. It then adds every model
 * that supports the requested capability, grouped by provider in a fixed order. Models of a
 * provider without an API key stay listed but are marked unavailable. PopulateModelCombo stores
 * each model ID in the item's Tag, and GetSelectedOverrideModelId reads that Tag back, so choosing
 * the default row yields null, meaning no override.
 */
using System.Collections.Generic;

namespace QuadeNo.AI;

/// <summary>
/// ドリル/関数のモデル上書き機能を支えるヘルパー。<see cref="IModelOverridable"/> を持つドリル/関数が
/// 自身の ComboBox にモデル一覧を投入するために使用する。
/// </summary>
public static class ModelOverrideHelper
{
    /// <summary>
    /// 全プロバイダのモデル一覧を構築する。先頭は「デフォルト（クライアント設定に従う）」。
    /// </summary>
    /// <param name="config">プロバイダ設定（APIキー有無判定に使用）</param>
    /// <param name="currentModelId">既定のモデルID（デフォルト行の表示に反映）</param>
    /// <param name="locale">表示言語（"ja" で日本語）</param>
    /// <param name="capability">抽出対象の機能。<see cref="AiCapability.Chat"/> ならチャット可能なモデルのみ、
    /// <see cref="AiCapability.DocumentExtraction"/> ならドキュメント抽出可能なモデルのみを対象とする。</param>
    /// <returns>ドロップダウンに投入するための表示アイテム一覧</returns>
    public static List<ModelOverrideItem> BuildModelList(AiProviderConfig config, string currentModelId, string locale = "ja", AiCapability capability = AiCapability.Chat)
    {
        // Only the exact string "ja" selects Japanese; "ja-JP" or "JA" fall through to the English
        // labels.
        bool isJa = locale == "ja";
        var items = new List<ModelOverrideItem>();

        // 先頭: デフォルト設定に従う（上書きなし）
        var currentModel = AiModelRegistry.GetModel(currentModelId);
        string defaultLabel = isJa ? "デフォルト" : "Default";
        // An ID the registry does not know is shown raw, e.g. "Default (my-model)".
        string currentDisplay = currentModel?.DisplayName ?? currentModelId;
        items.Add(new ModelOverrideItem
        {
            ModelId = null,
            DisplayName = $"{defaultLabel} ({currentDisplay})",
            Provider = null,
            IsAvailable = true
        });

        // プロバイダ別のモデル列挙
        foreach (var provider in s_providerOrder)
        {
            var models = AiModelRegistry.GetModelsWithCapability(capability, provider);
            // A provider with no model for this capability adds no rows and no header.
            if (models.Count == 0) continue;

            // The key is checked once per provider, and the result applies to all of that
            // provider's models.
            bool hasKey = HasApiKey(config, provider);
            foreach (var model in models)
            {
                // Without a key an entry reads, e.g., "Name (No API key)" and is later shown
                // disabled rather than hidden.
                string displayName = hasKey
                    ? model.DisplayName
                    : $"{model.DisplayName} ({(isJa ? "APIキー未設定" : "No API key")})";

                items.Add(new ModelOverrideItem
                {
                    ModelId = model.Id,
                    DisplayName = displayName,
                    Provider = provider,
                    IsAvailable = hasKey
                });
            }
        }

        return items;
    }

    /// <summary>
    /// ComboBoxにモデル一覧を投入する。
    /// </summary>
    public static void PopulateModelCombo(System.Windows.Controls.ComboBox combo, AiProviderConfig config, string currentModelId, string locale = "ja", AiCapability capability = AiCapability.Chat)
    {
        // Clearing first lets the method be called again, for example after a key changes, without
        // duplicating entries.
        combo.Items.Clear();
        var items = BuildModelList(config, currentModelId, locale, capability);
        foreach (var item in items)
        {
            combo.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = item.DisplayName,
                Tag = item.ModelId,
                IsEnabled = item.IsAvailable
            });
        }
        // Index 0 is always the default row, because BuildModelList adds it before any provider
        // models.
        combo.SelectedIndex = 0; // デフォルト（上書きなし）
    }

    /// <summary>
    /// ComboBoxの選択値から上書きモデルIDを取得する。nullなら上書きなし（全体設定に従う）。
    /// </summary>
    public static string? GetSelectedOverrideModelId(System.Windows.Controls.ComboBox combo)
    {
        // The default row's Tag is null, so the pattern fails and null is returned; the same
        // happens when nothing is selected.
        if (combo.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag is string modelId)
            return modelId;
        return null;
    }

    /// <summary>
    /// A key made only of whitespace counts as missing.
    /// </summary>
    public static bool HasApiKey(AiProviderConfig config, AiProviderType provider)
        => !string.IsNullOrWhiteSpace(config.GetApiKey(provider));

    /// <summary>
    /// Fixes the order in which the provider groups appear below the default row.
    /// </summary>
    private static readonly AiProviderType[] s_providerOrder =
    {
        AiProviderType.Claude,
        AiProviderType.OpenAi,
        AiProviderType.Gemini
    };
}
