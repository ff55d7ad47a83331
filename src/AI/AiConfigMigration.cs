/*
 * Moves a product's older settings into the AiProviderConfig format once. MigrateIfNeeded looks in
 * the product's folder under the roaming application data directory, and a marker file or an
 * existing ai_provider.json ends the call. Otherwise, legacy key and model values come from the
 * arguments or, when none are passed, from settings.json and the ANTHROPIC_API_KEY environment
 * variable. The model is resolved through AiModelRegistry, the new config is saved, and the marker
 * is written so later calls return false at once. Read errors are swallowed and count as missing
 * values.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace QuadeNo.AI
{
    /// <summary>旧 settings.json 形式から新形式への後方互換移行</summary>
    public static class AiConfigMigration
    {
        private const string MigrationMarkerFile = ".ai_config_migrated";

        /// <summary>旧形式が存在し、新形式がない場合に移行を実行</summary>
        public static bool MigrateIfNeeded(string productCode, string? legacyApiKey = null, int legacyModelIndex = -1, string? legacyPersonaId = null)
        {
            var configDir = GetConfigDir(productCode);

            if (File.Exists(Path.Combine(configDir, MigrationMarkerFile)))
                return false;

            // The new-format config is already present, so nothing is overwritten. The marker is
            // still written so the next call stops at the cheaper first check.
            if (File.Exists(Path.Combine(configDir, "ai_provider.json")))
            {
                MarkAsMigrated(configDir);
                return false;
            }

            // Disk and environment are read only when the caller passed nothing at all. A caller
            // that passes just a persona id skips this; with no key and a negative index, it then
            // stops at the next check without migrating.
            if (string.IsNullOrEmpty(legacyApiKey) && legacyModelIndex < 0 && legacyPersonaId == null)
            {
                legacyApiKey = TryLoadLegacyApiKey(productCode);
                legacyModelIndex = TryLoadLegacyModelIndex(productCode);
            }

            // Nothing usable was found, so the marker is written and false is returned, and this
            // folder is not examined again.
            if (string.IsNullOrEmpty(legacyApiKey) && legacyModelIndex < 0)
            {
                MarkAsMigrated(configDir);
                return false;
            }

            // 旧 modelIndex / personaId を Claude model id に解決
            var modelId = ResolveModelId(legacyModelIndex, legacyPersonaId);

            var config = new AiProviderConfig
            {
                Provider = "claude",
                ModelId = modelId
            };

            // 旧 API キーを新形式へ移行
            if (!string.IsNullOrEmpty(legacyApiKey))
            {
                config.ApiKey = legacyApiKey;
                config.SetApiKey(AiProviderType.Claude, legacyApiKey);
            }

            // Save runs before the marker. If Save throws, the exception leaves this method before
            // MarkAsMigrated runs, so the next call attempts the migration again.
            config.Save(productCode);
            MarkAsMigrated(configDir);
            return true;
        }

        /// <summary>
        /// 旧 modelIndex / personaId を現在のレジストリにある model id に解決する。
        /// 最新世代の id を動的に引き、ハードコードを避ける。
        /// </summary>
        public static string ResolveModelId(int index = -1, string? personaId = null)
        {
            // A non-empty persona id takes precedence over the index, and an unrecognized id falls
            // back to the sonnet family.
            if (!string.IsNullOrEmpty(personaId))
            {
                return personaId switch
                {
                    "shunsuke" => GetLatestModelForFamily("haiku"),
                    "megumi" => GetLatestModelForFamily("sonnet"),
                    "manabu" => GetLatestModelForFamily("opus"),
                    _ => GetLatestModelForFamily("sonnet")
                };
            }
            // Index 0, 1 and 2 map to the haiku, sonnet and opus families. Any other value,
            // including the default -1 used when only a key was found, gives sonnet.
            return index switch
            {
                0 => GetLatestModelForFamily("haiku"),  // shunsuke
                1 => GetLatestModelForFamily("sonnet"), // megumi
                2 => GetLatestModelForFamily("opus"),   // manabu
                _ => GetLatestModelForFamily("sonnet")
            };
        }

        private static string GetLatestModelForFamily(string family)
        {
            // Takes the first model, in the order GetModels returns them, whose Family equals the
            // name ignoring case. The fixed ids below are used only when the registry has no such
            // family.
            var model = AiModelRegistry.GetModels(null)
                .FirstOrDefault(m => m.Family.Equals(family, StringComparison.OrdinalIgnoreCase));
            // フォールバック: どの世代も見つからない場合の安全な最新値
            return model?.Id ?? family switch
            {
                "haiku" => "claude-3-5-haiku-20241022",
                "sonnet" => "claude-sonnet-4-20250514",
                "opus" => "claude-opus-4-20250514",
                _ => "claude-sonnet-4-20250514",
            };
        }

        /// <summary>
        /// The key is looked up in order: claudeApiKey in settings.json, then apiKey, then the
        /// environment variable. Empty values are skipped, and an unreadable or malformed file goes
        /// straight to the environment check.
        /// </summary>
        private static string? TryLoadLegacyApiKey(string productCode)
        {
            var path = Path.Combine(GetConfigDir(productCode), "settings.json");
            if (File.Exists(path))
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(path));
                    if (doc.RootElement.TryGetProperty("claudeApiKey", out var v))
                    {
                        var key = v.GetString();
                        if (!string.IsNullOrEmpty(key)) return key;
                    }
                    if (doc.RootElement.TryGetProperty("apiKey", out var v2))
                    {
                        var key = v2.GetString();
                        if (!string.IsNullOrEmpty(key)) return key;
                    }
                }
                catch { }
            }

            var env = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
            if (!string.IsNullOrEmpty(env)) return env;

            return null;
        }

        /// <summary>
        /// If modelIndex exists but is not a 32-bit integer, GetInt32 throws into the catch and -1
        /// is returned without trying selectedModel.
        /// </summary>
        private static int TryLoadLegacyModelIndex(string productCode)
        {
            var path = Path.Combine(GetConfigDir(productCode), "settings.json");
            if (File.Exists(path))
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(path));
                    if (doc.RootElement.TryGetProperty("modelIndex", out var v))
                        return v.GetInt32();
                    if (doc.RootElement.TryGetProperty("selectedModel", out var v2))
                        return v2.GetInt32();
                }
                catch { }
            }
            return -1;
        }

        internal static string GetConfigDir(string productCode) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "JalneDor", productCode);

        private static void MarkAsMigrated(string configDir)
        {
            try
            {
                // The folder is created here because the paths that mark without saving may run
                // before it exists. Any write failure is ignored, and the checks simply repeat on
                // the next call.
                Directory.CreateDirectory(configDir);
                File.WriteAllText(Path.Combine(configDir, MigrationMarkerFile),
                    $"Migrated at {DateTime.UtcNow:O}");
            }
            catch { }
        }
    }
}
