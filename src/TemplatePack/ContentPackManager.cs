/*
 * Manages optional content packs that are distributed as .zip files, each holding a manifest.json
 * and a templates/ folder. A catalog folder supplies the available packs. Reading a pack validates
 * its manifest, and the catalog keeps only the newest version for each pack ID. Installing copies
 * the zip into content_packs, extracts the listed templates into a per-pack folder, and registers
 * the manifest's prompts as presets. Their IDs are derived from the pack ID and index, so removal
 * can find them again. Every public operation takes one lock and shares the in-memory State, which
 * is written to state.json whenever a history entry is added.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuadeNo.AI;

namespace QuadeNo.TemplatePack
{
    /// <summary>コンテンツパックの種別。</summary>
    public enum ContentPackType
    {
        TemplatePack,
        PromptPack,
        SolutionPack
    }

    /// <summary>履歴に残る操作。</summary>
    public enum PackAction
    {
        Install,
        Uninstall,
        Update,
        Export,
        Import
    }

    /// <summary>パック .zip の manifest.json。Templates はパック内 templates/ のファイル名。</summary>
    public class ContentPackManifest
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string NameJa { get; set; } = "";
        public string Description { get; set; } = "";
        public string DescriptionJa { get; set; } = "";
        public string Version { get; set; } = "";
        public ContentPackType Type { get; set; }
        public List<string> Templates { get; set; } = [];
        public List<UserPromptPreset> Prompts { get; set; } = [];
        /// <summary>ソリューションの業種名。</summary>
        public string? IndustryNameJa { get; set; }
    }

    /// <summary>操作履歴の 1 件。Timestamp は UTC の ISO 8601 文字列。</summary>
    public class PackHistoryEntry
    {
        public PackAction Action { get; set; }
        public string PackNameJa { get; set; } = "";
        public string PackVersion { get; set; } = "";
        public string Timestamp { get; set; } = "";
    }

    /// <summary>インストール済みパックと操作履歴（新しい順）。</summary>
    public class ContentPackState
    {
        public List<ContentPackManifest> Installed { get; set; } = [];
        public List<PackHistoryEntry> History { get; set; } = [];
    }

    /// <summary>操作の結果。想定内の失敗は例外ではなく Success = false で返す。</summary>
    public class PackOperationResult
    {
        private readonly string _messageJa;
        private readonly string _messageEn;

        /// <summary>
        /// The constructor is private, so results come only from Ok and Fail, and every result
        /// carries both a Japanese and an English message.
        /// </summary>
        private PackOperationResult(bool success, string messageJa, string messageEn)
        {
            Success = success;
            _messageJa = messageJa;
            _messageEn = messageEn;
        }

        public bool Success { get; }

        /// <summary>
        /// Any false value selects the English text.
        /// </summary>
        public string GetMessage(bool isJa) => isJa ? _messageJa : _messageEn;

        internal static PackOperationResult Ok(string messageJa, string messageEn) => new(true, messageJa, messageEn);
        internal static PackOperationResult Fail(string messageJa, string messageEn) => new(false, messageJa, messageEn);
    }

    /// <summary>
    /// テンプレート集・プロンプト集・ソリューションのパックを管理する。
    /// 利用可能なパックはホストが指定するカタログフォルダの .zip（manifest.json と templates/ のファイル）。
    /// インストールすると .zip を製品フォルダの content_packs/ に保存し、テンプレートを templates/&lt;パック ID&gt;/ に
    /// コピーし、プロンプトを PromptPresetService に追加する。状態と履歴は content_packs/state.json。
    /// </summary>
    public class ContentPackManager
    {
        private const string ManifestEntry = "manifest.json";
        private const string TemplatesPrefix = "templates/";

        /// <summary>
        /// Web defaults give camelCase, case-insensitive property names, and the enum converter
        /// writes pack types and actions by name. The same options serve manifest.json and
        /// state.json.
        /// </summary>
        private static readonly JsonSerializerOptions s_json = new(JsonSerializerDefaults.Web)
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() },
        };

        private readonly string _catalogFolder;
        private readonly string _packsFolder;
        private readonly string _templatesFolder;
        private readonly PromptPresetService _presets;
        /// <summary>
        /// Guards State and the pack folders. The read methods and every operation passed through
        /// Run take it, so operations never interleave.
        /// </summary>
        private readonly object _lock = new();

        public ContentPackManager(string productCode, string catalogFolder)
        {
            var dataFolder = AiConfigMigration.GetConfigDir(productCode);
            _catalogFolder = catalogFolder;
            _packsFolder = Path.Combine(dataFolder, "content_packs");
            _templatesFolder = Path.Combine(dataFolder, "templates");
            _presets = new PromptPresetService(productCode);
            // State is loaded once here and afterwards changed in place, never replaced.
            State = LoadState();
        }

        public ContentPackState State { get; }

        public IReadOnlyList<ContentPackManifest> GetInstalledManifests(ContentPackType type)
        {
            // Copies into a new list inside the lock, so callers can enumerate it while later
            // operations run.
            lock (_lock) return State.Installed.Where(m => m.Type == type).ToList();
        }

        /// <summary>カタログにあってインストールされていないパック（同じ ID は最新版）。</summary>
        public IReadOnlyList<ContentPackManifest> GetAvailablePacks(ContentPackType type)
        {
            // Rescans the catalog folder on every call. A pack whose ID is installed is hidden
            // even when the catalog holds a newer version; GetUpdatablePacks reports that case
            // instead.
            lock (_lock) return Catalog().Select(p => p.Manifest).Where(m => m.Type == type && FindInstalled(m.Id) == null).ToList();
        }

        /// <summary>カタログに新しい版があるインストール済みパック。</summary>
        public List<(ContentPackManifest Installed, ContentPackManifest Latest)> GetUpdatablePacks()
        {
            lock (_lock)
            {
                var catalog = Catalog();
                return State.Installed
                    .Select(i => (Installed: i, Latest: catalog.FirstOrDefault(c => c.Manifest.Id == i.Id).Manifest))
                    .Where(p => p.Latest != null && IsNewer(p.Latest.Version, p.Installed.Version))
                    .ToList()!;
            }
        }

        public Task<PackOperationResult> InstallPackAsync(string packId) => Run(() =>
        {
            if (FindInstalled(packId) is { } installed)
                return PackOperationResult.Fail($"「{installed.NameJa}」はインストール済みです。", $"\"{installed.Name}\" is already installed.");
            // When the ID is absent, this deconstructs a default tuple and leaves manifest null.
            var (path, manifest) = Catalog().FirstOrDefault(p => p.Manifest.Id == packId);
            if (manifest == null) return NotFound(packId);
            Install(path, manifest, PackAction.Install);
            return PackOperationResult.Ok($"「{manifest.NameJa}」をインストールしました。", $"Installed \"{manifest.Name}\".");
        });

        public Task<PackOperationResult> UninstallPackAsync(string packId) => Run(() =>
        {
            if (FindInstalled(packId) is not { } manifest) return NotFound(packId);
            // Remove does not write state.json; AddHistory below persists the removal together
            // with the history entry.
            Remove(manifest);
            AddHistory(PackAction.Uninstall, manifest);
            return PackOperationResult.Ok($"「{manifest.NameJa}」を削除しました。", $"Removed \"{manifest.Name}\".");
        });

        public Task<PackOperationResult> UpdatePackAsync(string packId) => Run(() =>
        {
            if (FindInstalled(packId) is not { } installed) return NotFound(packId);
            var (path, latest) = Catalog().FirstOrDefault(p => p.Manifest.Id == packId);
            // A catalog version that is equal or older counts as up to date, and so does a pack
            // that has left the catalog.
            if (latest == null || !IsNewer(latest.Version, installed.Version))
                return PackOperationResult.Fail($"「{installed.NameJa}」は最新です。", $"\"{installed.Name}\" is up to date.");
            // Removing first deletes the whole template folder and the old presets, so templates
            // dropped from the new version do not remain. Install then adds the latest manifest
            // and records an Update entry.
            Remove(installed);
            Install(path, latest, PackAction.Update);
            return PackOperationResult.Ok($"「{latest.NameJa}」を v{latest.Version} に更新しました。", $"Updated \"{latest.Name}\" to v{latest.Version}.");
        });

        /// <summary>インストール済みパックを .zip として書き出す。</summary>
        public Task<PackOperationResult> ExportPackAsync(string packId, string zipPath) => Run(() =>
        {
            if (FindInstalled(packId) is not { } manifest) return NotFound(packId);
            // Copies the zip stored by Install, not a catalog file.
            File.Copy(InstalledZip(packId), zipPath, overwrite: true);
            AddHistory(PackAction.Export, manifest);
            return PackOperationResult.Ok($"「{manifest.NameJa}」をエクスポートしました。", $"Exported \"{manifest.Name}\".");
        });

        /// <summary>.zip を検証してインストールする（同じ ID のパックは置き換える）。</summary>
        public Task<PackOperationResult> ImportPackAsync(string zipPath) => Run(() =>
        {
            // Validated the same way as catalog packs; an invalid file fails before anything
            // installed is touched.
            var manifest = ReadPack(zipPath);
            if (manifest == null)
                return PackOperationResult.Fail("有効なコンテンツパックではありません。", "Not a valid content pack.");
            // An installed pack with the same ID is replaced whatever its version, because no
            // version comparison is made here.
            if (FindInstalled(manifest.Id) is { } old) Remove(old);
            Install(zipPath, manifest, PackAction.Import);
            return PackOperationResult.Ok($"「{manifest.NameJa}」をインポートしました。", $"Imported \"{manifest.Name}\".");
        });

        /// <summary>
        /// Every mutating operation runs here on the thread pool, holding the lock for its whole
        /// duration. I/O, access, bad-zip and JSON errors become a failed result; other exceptions
        /// still fault the returned task.
        /// </summary>
        private Task<PackOperationResult> Run(Func<PackOperationResult> operation) => Task.Run(() =>
        {
            lock (_lock)
            {
                try
                {
                    return operation();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
                {
                    return PackOperationResult.Fail("操作に失敗しました: " + ex.Message, "The operation failed: " + ex.Message);
                }
            }
        });

        private void Install(string zipPath, ContentPackManifest manifest, PackAction action)
        {
            Directory.CreateDirectory(_packsFolder);
            var installedZip = InstalledZip(manifest.Id);
            // The pack is copied into content_packs before extraction, so later Export and Remove
            // work from this copy rather than from the source path.
            File.Copy(zipPath, installedZip, overwrite: true);
            using (var zip = ZipFile.OpenRead(installedZip))
            {
                var templateDir = Path.Combine(_templatesFolder, manifest.Id);
                Directory.CreateDirectory(templateDir);
                foreach (var template in manifest.Templates)
                    zip.GetEntry(TemplatesPrefix + template)!.ExtractToFile(Path.Combine(templateDir, template), overwrite: true);
            }
            for (int i = 0; i < manifest.Prompts.Count; i++)
            {
                var prompt = manifest.Prompts[i];
                // Replaces the manifest's own preset IDs; for example, the second prompt of pack
                // "biz" becomes "pack-biz-1". Remove rebuilds the same IDs from the stored
                // manifest by index.
                prompt.Id = PresetId(manifest.Id, i);
                prompt.CreatedAt = prompt.ModifiedAt = DateTime.Now;
                _presets.Add(prompt);
            }
            // The manifest object itself goes into State, so the preset IDs set above are
            // persisted with it.
            State.Installed.Add(manifest);
            AddHistory(action, manifest);
        }

        private void Remove(ContentPackManifest manifest)
        {
            var templateDir = Path.Combine(_templatesFolder, manifest.Id);
            // A missing template folder is tolerated.
            if (Directory.Exists(templateDir)) Directory.Delete(templateDir, recursive: true);
            for (int i = 0; i < manifest.Prompts.Count; i++)
                _presets.Remove(PresetId(manifest.Id, i));
            File.Delete(InstalledZip(manifest.Id));
            // Removes by reference; callers pass the instance found in State.Installed.
            State.Installed.Remove(manifest);
        }

        private void AddHistory(PackAction action, ContentPackManifest manifest)
        {
            // Inserting at index 0 keeps History newest first.
            State.History.Insert(0, new PackHistoryEntry
            {
                Action = action,
                PackNameJa = manifest.NameJa,
                PackVersion = manifest.Version,
                Timestamp = DateTime.UtcNow.ToString("o"),
            });
            Directory.CreateDirectory(_packsFolder);
            // Rewrites the whole state, including Installed. This is the only point where install
            // and removal changes reach disk.
            File.WriteAllText(Path.Combine(_packsFolder, "state.json"), JsonSerializer.Serialize(State, s_json));
        }

        /// <summary>カタログの有効なパック（同じ ID は最新版のみ）。</summary>
        private List<(string Path, ContentPackManifest Manifest)> Catalog()
        {
            // A missing catalog folder means no packs are available.
            if (!Directory.Exists(_catalogFolder)) return [];
            return Directory.GetFiles(_catalogFolder, "*.zip")
                .Select(path => (Path: path, Manifest: ReadPack(path)!))
                .Where(p => p.Manifest != null)
                .GroupBy(p => p.Manifest.Id)
                .Select(g => g.Aggregate((a, b) => IsNewer(b.Manifest.Version, a.Manifest.Version) ? b : a))
                .ToList();
        }

        /// <summary>パックの manifest。ID と版があり、記載されたテンプレートがすべて入っていなければ null。</summary>
        private static ContentPackManifest? ReadPack(string zipPath)
        {
            try
            {
                using var zip = ZipFile.OpenRead(zipPath);
                var entry = zip.GetEntry(ManifestEntry);
                if (entry == null) return null;
                using var stream = entry.Open();
                var manifest = JsonSerializer.Deserialize<ContentPackManifest>(stream, s_json);
                // The ID must be non-empty and equal to its own file name, so it holds no
                // directory separators. It later names both the stored zip and the template
                // folder.
                bool valid = manifest != null && manifest.Id.Length > 0 && manifest.Id == Path.GetFileName(manifest.Id)
                    && manifest.Version.Length > 0
                    && manifest.Templates.All(t => t == Path.GetFileName(t) && zip.GetEntry(TemplatesPrefix + t) != null);
                return valid ? manifest : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
            {
                return null;
            }
        }

        private ContentPackState LoadState()
        {
            try
            {
                var path = Path.Combine(_packsFolder, "state.json");
                // A file holding the JSON literal null yields a fresh, empty state.
                if (File.Exists(path)) return JsonSerializer.Deserialize<ContentPackState>(File.ReadAllText(path), s_json) ?? new();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
            return new();
        }

        /// <summary>
        /// Compares IDs with ordinal, case-sensitive equality.
        /// </summary>
        private ContentPackManifest? FindInstalled(string packId) => State.Installed.FirstOrDefault(m => m.Id == packId);

        private string InstalledZip(string packId) => Path.Combine(_packsFolder, packId + ".zip");

        private static string PresetId(string packId, int index) => $"pack-{packId}-{index}";

        private static PackOperationResult NotFound(string packId)
            => PackOperationResult.Fail($"パック「{packId}」が見つかりません。", $"Pack \"{packId}\" was not found.");

        /// <summary>版の比較（"1.2.0" 形式は数値で、それ以外は文字列で）。</summary>
        private static bool IsNewer(string candidate, string current)
            => Version.TryParse(candidate, out var a) && Version.TryParse(current, out var b)
                ? a > b
                : string.CompareOrdinal(candidate, current) > 0;
    }
}
