/*
 * Stores an editor's document, its version snapshots, a changelog and arbitrary JSON entries
 * inside a single ZIP project archive next to the source file. SetFilePath must run first: it
 * fixes the archive path and product code and restores the next version id. SetFileContext can
 * then select a per-file subtree, and ResolvePath and ResolveVersionList route entry names and
 * version lists to "files/{id}/" and that file's manifest list. Every public member takes the same
 * lock and works synchronously, returning already-completed tasks. Each ZIP access goes through
 * RetryFileOperation. Most writes delete and recreate entries in Update mode, while version saves
 * go through a temporary copy that replaces the archive.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuadeNo.ProjectFile;

/// <summary>
/// プロジェクトアーカイブ（ZIPファイル）を操作するリポジトリ
/// 各エディタの ArchiveRepository として使用する
/// </summary>
public class ProjectArchiveRepository : IProjectArchiveRepository
{
    /// <summary>
    /// Null until SetFilePath runs; afterwards an absolute path whose extension is one of the three
    /// project extensions.
    /// </summary>
    private string? _archivePath;
    /// <summary>
    /// Selects the document extension through GetDocumentExtension, so it decides which
    /// "document.*" entry every read and write touches.
    /// </summary>
    private string _productCode = "";
    /// <summary>
    /// Next version Id to hand out. SetFilePath and SetFileContext set it to the max Id of the
    /// current version list plus one, and SaveVersionAsync consumes one per call even when the
    /// snapshot is reused.
    /// </summary>
    private int _nextId = 1;
    private string? _activeFileId; // null = プロジェクト共有ファイルパス、非null = per-file ZIPパス
    /// <summary>
    /// Serializes all members of this instance, so manifest read-modify-write sequences do not
    /// interleave. It is an in-process monitor only.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Used when writing manifests and generic JSON entries. ReadManifestFromZip deserializes with
    /// default options instead.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new() { WriteIndented = true };

    // リトライ設定
    private const int MaxRetries = 3;
    /// <summary>
    /// Backoff doubles per failed attempt: 100 ms after the first IOException, 200 ms after the
    /// second, and no wait after the third, which rethrows.
    /// </summary>
    private const int BaseRetryDelayMs = 100;

    /// <summary>
    /// 編集対象のファイルパスを設定し、アーカイブパスを決定する
    /// </summary>
    /// <param name="projectPath">元ファイルのパス（拡張子は自動変換される）</param>
    public void SetFilePath(string projectPath)
    {
        // The whole path switch, including the _activeFileId reset and the _nextId restore,
        // happens under the lock so readers never see a half-switched state.
        lock (_lock)
        {
            // Normalizing to an absolute path makes the comparison with the previous archive path
            // meaningful even if callers pass relative paths.
            var fullPath = Path.GetFullPath(projectPath);
            var ext = Path.GetExtension(fullPath).ToLowerInvariant();

            // プロジェクトファイル拡張子から製品コードを判定（後方互換）
            var projectExt = ext switch
            {
                ".iosh" => ".iosh",
                ".inss" => ".inss",
                ".iosd" => ".iosd",
                // レガシーファイル拡張子からも判定
                ".xlsx" or ".xls" or ".csv" => ".iosh",
                ".pptx" or ".ppt" => ".inss",
                ".docx" or ".doc" => ".iosd",
                _ => ".iosh",
            };

            // Example: "report.XLSX" lowercases to ".xlsx", maps to ".iosh" and then to "IOSH", so
            // the document entry becomes "document.xlsx".
            _productCode = projectExt switch
            {
                ".iosh" => "IOSH",
                ".inss" => "INSS",
                ".iosd" => "IOSD",
                _ => "IOSH",
            };

            // Example: "C:\data\report.xlsx" becomes "C:\data\report.iosh". Passing the archive
            // itself keeps the same path.
            var newArchivePath = Path.ChangeExtension(fullPath, projectExt);

            // パス経由でデータが混在しないよう、_archivePath 変更時に _activeFileId を確実にリセットする
            // SetFileContext は SetFilePath の後に呼ばれるため、ここでの リセットは安全。
            if (!string.Equals(_archivePath, newArchivePath, StringComparison.OrdinalIgnoreCase))
            {
                // The comparison ignores case, so reopening the same archive with different casing
                // keeps the current file context.
                _activeFileId = null;
            }

            // The path is stored before the existence check, so a later UpdateDocumentAsync can
            // create the archive here if it is missing.
            _archivePath = newArchivePath;

            // 既存ファイルを開くとき： max ID を復元して新規保存時の重複を防止する
            if (File.Exists(_archivePath))
            {
                try
                {
                    // Uses the version list of the current context. If the path is unchanged, that
                    // can still be a per-file list.
                    var manifest = ReadManifestSafe(_archivePath);
                    var versionList = ResolveVersionList(manifest);
                    // Example: ids 1, 2 and 5 in the list give _nextId 6. An empty list restarts
                    // at 1.
                    _nextId = versionList.Count > 0 ? versionList.Max(v => v.Id) + 1 : 1;
                }
                catch
                {
                    // アーカイブが壊れているかマニフェストがパース不能：破損ファイルをバックアップして続行
                    try
                    {
                        // Local time formatted to the second keeps successive backups apart unless
                        // two happen within the same second.
                        var corruptedPath = _archivePath + $".corrupted_{DateTime.Now:yyyyMMdd_HHmmss}";
                        // After the move or delete no archive remains at the path, so the next
                        // save starts a fresh one.
                        File.Move(_archivePath, corruptedPath);
                    }
                    catch
                    {
                        // バックアップ失敗・アーカイブを削除
                        try { File.Delete(_archivePath); }
                        catch { }
                    }
                    // Any manifest that could not be read is treated as having no versions.
                    _nextId = 1;
                }
            }
        }
    }

    /// <summary>アーカイブファイルのパス</summary>
    public string? ArchivePath => _archivePath;

    /// <summary>現在の製品コード</summary>
    public string ProductCode => _productCode;

    /// <summary>アーカイブファイルが存在するか</summary>
    public bool Exists => _archivePath != null && File.Exists(_archivePath);

    /// <summary>現在のファイル形式バージョンを取得</summary>
    public int FormatVersion
    {
        // Returns 0 both when no archive exists and when the manifest cannot be read, so 0 does
        // not distinguish these cases.
        get
        {
            if (!Exists)
                return 0;
            try
            {
                // Reads the manifest fresh on every access. Nothing is cached.
                return ReadManifestSafe(_archivePath!).FormatVersion;
            }
            catch
            {
                return 0;
            }
        }
    }

    /// <summary>現在アクティブなファイルのファイル ID を取得</summary>
    public string? ActiveFileId => _activeFileId;

    /// <summary>ドキュメントファイルの拡張子を取得</summary>
    private string GetDocumentExtension() => _productCode switch
    {
        "INSS" => ".pptx",
        "IOSH" => ".xlsx",
        "IOSD" => ".docx",
        _ => ".xlsx",
    };

    /// <summary>ドキュメントファイルの名前を取得</summary>
    private string GetDocumentFileName() => "document" + GetDocumentExtension();

    /// <summary>ZIPエントリパスを解決（アクティブファイルがあれば per-file パスに変換）</summary>
    private string ResolvePath(string relativePath)
    {
        // An empty id is treated like null, so relative paths stay at the archive root.
        if (string.IsNullOrEmpty(_activeFileId))
            return relativePath;
        // Example: with _activeFileId "ab12cd34", "versions/3.json" becomes
        // "files/ab12cd34/versions/3.json".
        return $"files/{_activeFileId}/{relativePath}";
    }

    /// <summary>バージョンリストを取得（v2d アクティブファイルがあればそのファイルのバージョン、なければプロジェクトバージョン）</summary>
    private List<ManifestVersionEntry> ResolveVersionList(ArchiveManifest manifest)
    {
        // The per-file list is only used for format 2 or later with an active file. The returned
        // list is the manifest's own object, so Add or Remove on it changes what is later
        // serialized.
        if (manifest.FormatVersion >= 2 && !string.IsNullOrEmpty(_activeFileId))
        {
            var file = manifest.Files.FirstOrDefault(f => f.FileId == _activeFileId);
            // An active id with no matching manifest file yields a new empty list that is not held
            // by the manifest.
            return file?.Versions ?? [];
        }
        // Root list, used for format below 2 or when no file is active.
        return manifest.Versions;
    }

    #region IUndoRepository メソッド

    /// <summary>
    /// Runs synchronously inside the lock and wraps the result, because a lock cannot be held
    /// across an await.
    /// </summary>
    public Task<VersionRecord?> GetLatestVersionAsync()
    {
        lock (_lock)
        {
            try
            {
                if (_archivePath == null || !File.Exists(_archivePath))
                    return Task.FromResult<VersionRecord?>(null);

                var manifest = ReadManifestSafe(_archivePath);
                // "Latest" means the highest VersionNumber, not the highest Id.
                var latest = ResolveVersionList(manifest)
                    .OrderByDescending(v => v.VersionNumber)
                    .FirstOrDefault();

                if (latest == null)
                    return Task.FromResult<VersionRecord?>(null);

                // A non-positive SnapshotFileId means the snapshot is stored under the entry's own
                // Id. Example: Id 7 with SnapshotFileId 4 reads "versions/4.json".
                var targetSnapshotId = latest.SnapshotFileId > 0 ? latest.SnapshotFileId : latest.Id;
                var snapshotJson = ReadSnapshotSafe(_archivePath, targetSnapshotId);
                return Task.FromResult<VersionRecord?>(new VersionRecord
                {
                    Id = latest.Id,
                    VersionNumber = latest.VersionNumber,
                    Name = latest.Name,
                    Comment = latest.Comment,
                    Author = latest.Author,
                    CreatedAt = latest.CreatedAt,
                    SnapshotJson = snapshotJson,
                });
            }
            catch
            {
                // マニフェスト解析・スナップショットの読み込みエラーが発生した場合に安全に処理
                return Task.FromResult<VersionRecord?>(null);
            }
        }
    }

    /// <summary>
    /// Unlike GetLatestVersionAsync this throws. It does so when no path is set, when the id is not
    /// in the current list, when the snapshot entry is missing, or when the archive is corrupt.
    /// </summary>
    public Task<VersionRecord> GetVersionAsync(int versionId)
    {
        lock (_lock)
        {
            EnsureArchiveExists();
            var manifest = ReadManifestSafe(_archivePath!);
            var entry = ResolveVersionList(manifest)
                .FirstOrDefault(v => v.Id == versionId)
                ?? throw new InvalidOperationException($"バージョン {versionId} が見つかりません");

            // Same snapshot indirection as GetLatestVersionAsync, so versions whose content was
            // deduplicated still load the shared snapshot.
            var targetSnapshotId = entry.SnapshotFileId > 0 ? entry.SnapshotFileId : entry.Id;
            var snapshotJson = ReadSnapshotSafe(_archivePath!, targetSnapshotId);
            return Task.FromResult(new VersionRecord
            {
                Id = entry.Id,
                VersionNumber = entry.VersionNumber,
                Name = entry.Name,
                Comment = entry.Comment,
                Author = entry.Author,
                CreatedAt = entry.CreatedAt,
                SnapshotJson = snapshotJson,
            });
        }
    }

    /// <summary>
    /// The archive file need not exist yet. In that case a fresh manifest is used and
    /// WriteToArchiveAtomic builds the ZIP in Create mode.
    /// </summary>
    public Task SaveVersionAsync(FileVersion version, string snapshotJson)
    {
        lock (_lock)
        {
            EnsureArchiveExists();

            // IDを採番
            version.Id = _nextId++;

            // 現在のマニフェストを読み込んで更新
            var manifest = File.Exists(_archivePath!) ? ReadManifestSafe(_archivePath!) : new ArchiveManifest();

            // 直近のバージョンのスナップショットとハッシュを比較し、内容が完全に「同一」であれば新規保存しない（インテリジェント保存）
            var lastVer = ResolveVersionList(manifest).OrderByDescending(v => v.VersionNumber).FirstOrDefault();
            // Defaults to storing the new snapshot under the new version's own Id.
            int targetSnapshotId = version.Id;
            string? snapshotToSave = snapshotJson;
            
            // Comparison is only against the version with the highest VersionNumber, not against
            // every stored snapshot.
            if (lastVer != null && File.Exists(_archivePath!))
            {
                // If the previous snapshot cannot be read, the empty catch below leaves the
                // defaults, so the full snapshot is written.
                try
                {
                    int oldSnapshotId = lastVer.SnapshotFileId > 0 ? lastVer.SnapshotFileId : lastVer.Id;
                    var oldSnapshotJson = ReadSnapshotSafe(_archivePath!, oldSnapshotId);
                    
                    // Example: the last entry has Id 4 and SnapshotFileId 2, and the new JSON
                    // hashes the same. The new entry then gets SnapshotFileId 2 and no
                    // "versions/5.json" is written.
                    if (ComputeHash(oldSnapshotJson) == ComputeHash(snapshotJson))
                    {
                        targetSnapshotId = oldSnapshotId; // Reuse previous snapshot
                        snapshotToSave = null;            // Skip saving snapshot to archive
                    }
                }
                catch { }
            }

            // バージョンエントリを追加
            ResolveVersionList(manifest).Add(new ManifestVersionEntry
            {
                Id = version.Id,
                VersionNumber = version.VersionNumber,
                Name = version.Name,
                Comment = version.Comment,
                Author = version.Author,
                CreatedAt = version.CreatedAt,
                ChangeCount = version.ChangeCount,
                SnapshotFileId = targetSnapshotId,
            });

            // アーカイブにスナップショットとマニフェストを書き込む（アトミック操作）
            WriteToArchiveAtomic(manifest, version.Id, snapshotToSave, targetSnapshotId);
        }
        // The snapshot and manifest are already on disk when this completed task is returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// The returned FileVersion objects carry metadata only. Snapshots must be fetched through
    /// GetVersionAsync.
    /// </summary>
    public Task<List<FileVersion>> GetAllVersionsAsync()
    {
        lock (_lock)
        {
            try
            {
                if (_archivePath == null || !File.Exists(_archivePath))
                    return Task.FromResult(new List<FileVersion>());

                var manifest = ReadManifestSafe(_archivePath);
                var list = ResolveVersionList(manifest)
                    .OrderByDescending(v => v.VersionNumber)
                    .Select(v => new FileVersion
                    {
                        Id = v.Id,
                        VersionNumber = v.VersionNumber,
                        Name = v.Name,
                        Comment = v.Comment,
                        Author = v.Author,
                        CreatedAt = v.CreatedAt,
                        ChangeCount = v.ChangeCount,
                    })
                    .ToList();
                // Sorted by descending VersionNumber, matching the order used to pick the latest
                // version.
                return Task.FromResult(list);
            }
            catch
            {
                // マニフェスト解析エラーが発生した場合は、空のリストを返却する
                return Task.FromResult(new List<FileVersion>());
            }
        }
    }

    /// <summary>
    /// Silently does nothing when the archive or the version is missing. Manifest read failures
    /// still propagate because nothing here catches them.
    /// </summary>
    public Task RenameVersionAsync(int versionId, string newName)
    {
        lock (_lock)
        {
            if (_archivePath == null || !File.Exists(_archivePath))
                return Task.CompletedTask;

            var manifest = ReadManifestSafe(_archivePath);
            var entry = ResolveVersionList(manifest).FirstOrDefault(v => v.Id == versionId);
            if (entry == null)
                return Task.CompletedTask;

            // The entry object belongs to the manifest list, so renaming it changes what
            // WriteManifestOnly serializes.
            entry.Name = newName;

            // マニフェストだけの軽量書き換え（スナップショットは変更しない）
            WriteManifestOnly(manifest);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Removes one version from the current context's list. Its snapshot is deleted only when no
    /// remaining entry still points at it.
    /// </summary>
    public Task DeleteVersionAsync(int versionId)
    {
        lock (_lock)
        {
            if (_archivePath == null || !File.Exists(_archivePath))
                return Task.CompletedTask;

            var manifest = ReadManifestSafe(_archivePath);
            var versionList = ResolveVersionList(manifest);
            var entry = versionList.FirstOrDefault(v => v.Id == versionId);
            if (entry == null)
                return Task.CompletedTask;

            // マニフェストからエントリを削除
            versionList.Remove(entry);

            // スナップショットが他で使われていないか確認（削除前に実施する）
            int snapshotId = entry.SnapshotFileId > 0 ? entry.SnapshotFileId : entry.Id;
            // Example: entry 2 stores its own snapshot and entry 5 has SnapshotFileId 2. Deleting
            // entry 2 keeps "versions/2.json" because entry 5 still resolves to it.
            bool isSnapshotUsed = versionList.Any(v => (v.SnapshotFileId > 0 ? v.SnapshotFileId : v.Id) == snapshotId);

            // アーカイブからスナップショットファイルと文書ファイルを削除
            RetryFileOperation(() =>
            {
                // The manifest rewrite and the entry removals happen in one Update-mode session
                // and are flushed together when the archive is disposed.
                using var zip = ZipFile.Open(_archivePath!, ZipArchiveMode.Update);

                // 更新したマニフェストを書き込む
                var manifestEntry = zip.GetEntry("manifest.json");
                manifestEntry?.Delete();
                var newManifest = zip.CreateEntry("manifest.json", CompressionLevel.SmallestSize);
                using (var stream = newManifest.Open())
                {
                    JsonSerializer.Serialize(stream, manifest, s_jsonOptions);
                }

                // 他のバージョンで参照されていないスナップショットのみ削除
                if (!isSnapshotUsed)
                {
                    // Only the context-resolved path is tried here, so a snapshot kept at the
                    // legacy root path is left in place.
                    var snapEntry = zip.GetEntry(ResolvePath($"versions/{snapshotId}.json"));
                    snapEntry?.Delete();
                }

                // このバージョンの文書バックアップを削除
                var docBackupEntry = zip.GetEntry(ResolvePath($"versions/{versionId}{GetDocumentExtension()}"));
                docBackupEntry?.Delete();

                return true;
            });
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing when the archive does not exist yet. A version snapshot or document must
    /// already have created it.
    /// </summary>
    public Task SaveVersionBinaryAsync(int versionId, byte[] fileBytes)
    {
        lock (_lock)
        {
            if (_archivePath == null || !File.Exists(_archivePath))
                return Task.CompletedTask;

            RetryFileOperation(() =>
            {
                using var zip = ZipFile.Open(_archivePath!, ZipArchiveMode.Update);
                // Example: version 3 in an "INSS" archive with no active file is stored as
                // "versions/3.pptx".
                var docBackupPath = ResolvePath($"versions/{versionId}{GetDocumentExtension()}");

                // 既存のバックアップがあれば削除
                var existing = zip.GetEntry(docBackupPath);
                // Deleting first avoids two entries with the same name, because CreateEntry does
                // not replace an existing one.
                if (existing != null)
                    existing.Delete();

                var entry = zip.CreateEntry(docBackupPath, CompressionLevel.SmallestSize);
                using var stream = entry.Open();
                stream.Write(fileBytes, 0, fileBytes.Length);
                return true;
            });
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns null when no backup exists or on any failure, including exhausted retries and a
    /// corrupt archive.
    /// </summary>
    public Task<byte[]?> GetVersionBinaryAsync(int versionId)
    {
        lock (_lock)
        {
            if (_archivePath == null || !File.Exists(_archivePath))
                return Task.FromResult<byte[]?>(null);

            try
            {
                return Task.FromResult(RetryFileOperation(() =>
                {
                    using var zip = ZipFile.OpenRead(_archivePath!);
                    var docBackupPath = ResolvePath($"versions/{versionId}{GetDocumentExtension()}");
                    var entry = zip.GetEntry(docBackupPath);
                    // Only the context-resolved path is checked, with no root fallback.
                    if (entry == null)
                        return null; // 文書バックアップがない場合はスナップショットから復元が必要
                    
                    using var stream = entry.Open();
                    using var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }));
            }
            catch
            {
                return Task.FromResult<byte[]?>(null);
            }
        }
    }

    #endregion

    #region ドキュメントファイル

    /// <summary>
    /// Throws if no path is set. If the archive does not exist, it is created with this document as
    /// its only content.
    /// </summary>
    public Task UpdateDocumentAsync(byte[] documentBytes)
    {
        lock (_lock)
        {
            if (_archivePath == null)
                throw new InvalidOperationException("ファイルパスが設定されていません。SetFilePathを先に呼んでください。");

            // CreateInitialArchive ignores the active file id and always writes the root and
            // "_primary" copies.
            if (!File.Exists(_archivePath))
            {
                // アーカイブがない場合は新規作成
                CreateInitialArchive(documentBytes);
                return Task.CompletedTask;
            }

            var docFileName = GetDocumentFileName();

            RetryFileOperation(() =>
            {
                using var zip = ZipFile.Open(_archivePath!, ZipArchiveMode.Update);
                // With a file active this targets "files/{id}/document.ext", otherwise the root
                // document.
                var docPath = ResolvePath(docFileName);

                // 既存のドキュメントを削除して新規書き込み
                var existing = zip.GetEntry(docPath);
                existing?.Delete();

                var entry = zip.CreateEntry(docPath, CompressionLevel.SmallestSize);
                using var stream = entry.Open();
                stream.Write(documentBytes, 0, documentBytes.Length);

                // [v2d/v2.1 per-file ドキュメント書き込み整合性]
                // このファイルがプロジェクトのプライマリファイルである場合、後方互換性および外部エディタ参照のために
                // ZIPのルートフォルダ上の document.*（Excelブック等の実体）を同時に更新するように改善
                if (!string.IsNullOrEmpty(_activeFileId))
                {
                    // Reads the manifest from the same open Update session, so it sees the
                    // archive's current state.
                    var currentManifest = ReadManifestFromZip(zip);
                    var currentFile = currentManifest.Files.FirstOrDefault(f => f.FileId == _activeFileId);
                    // Only the primary file is mirrored to the root document, which keeps the root
                    // copy in step with the primary.
                    if (currentFile?.IsPrimary == true)
                    {
                        var rootDocEntry = zip.GetEntry(docFileName);
                        rootDocEntry?.Delete();
                        var rootEntry = zip.CreateEntry(docFileName, CompressionLevel.SmallestSize);
                        using var rootStream = rootEntry.Open();
                        rootStream.Write(documentBytes, 0, documentBytes.Length);
                    }
                }
                // 共有パス（ルート）への書き込みは、プライマリファイルの per-file コピーにも反映する
                else if (ReadManifestFromZip(zip).Files.FirstOrDefault(f => f.IsPrimary) is { } primaryFile)
                {
                    // Only runs when the manifest lists a primary file. Legacy manifests without
                    // Files update just the root entry.
                    var primaryDocPath = $"files/{primaryFile.FileId}/{docFileName}";
                    zip.GetEntry(primaryDocPath)?.Delete();
                    using var primaryStream = zip.CreateEntry(primaryDocPath, CompressionLevel.SmallestSize).Open();
                    primaryStream.Write(documentBytes, 0, documentBytes.Length);
                }

                return true;
            });
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns null when no archive or document exists or when reading fails.
    /// </summary>
    public Task<byte[]?> GetDocumentAsync()
    {
        lock (_lock)
        {
            if (_archivePath == null || !File.Exists(_archivePath))
                return Task.FromResult<byte[]?>(null);

            try
            {
                var docFileName = GetDocumentFileName();
                return Task.FromResult(RetryFileOperation(() =>
                {
                    using var zip = ZipFile.OpenRead(_archivePath!);
                    // Per-file path first, then the root document. With no active file both
                    // lookups name the same entry.
                    var entry = zip.GetEntry(ResolvePath(docFileName)) ?? zip.GetEntry(docFileName);
                    if (entry == null)
                        return null;

                    using var stream = entry.Open();
                    using var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }));
            }
            catch
            {
                return Task.FromResult<byte[]?>(null);
            }
        }
    }

    #endregion

    // ============================================================
    // 変更履歴（changelog.json）読み書き
    // ============================================================

    /// <summary>
    /// 変更履歴（changelog.json）をZIP内に書き込む
    /// </summary>
    public Task UpdateChangeLogAsync(byte[] jsonBytes)
    {
        // Silently skips when no archive exists, so a changelog can only be stored after a
        // document or version has created the archive.
        lock (_lock)
        {
            if (_archivePath == null || !File.Exists(_archivePath))
                return Task.CompletedTask;

            RetryFileOperation(() =>
            {
                using var zip = ZipFile.Open(_archivePath!, ZipArchiveMode.Update);
                // The changelog lives per file when a file is active, otherwise at the root.
                var entryPath = ResolvePath("changelog.json");
                var existing = zip.GetEntry(entryPath);
                existing?.Delete();

                var entry = zip.CreateEntry(entryPath, CompressionLevel.SmallestSize);
                using var stream = entry.Open();
                stream.Write(jsonBytes, 0, jsonBytes.Length);
                return true;
            });
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// 変更履歴（changelog.json）をZIPから読み取る
    /// </summary>
    public Task<byte[]?> GetChangeLogAsync()
    {
        lock (_lock)
        {
            if (_archivePath == null || !File.Exists(_archivePath))
                return Task.FromResult<byte[]?>(null);

            try
            {
                return Task.FromResult(RetryFileOperation(() =>
                {
                    using var zip = ZipFile.OpenRead(_archivePath!);
                    // Falls back to the root changelog when the active file has none of its own.
                    var entry = zip.GetEntry(ResolvePath("changelog.json")) ?? zip.GetEntry("changelog.json");
                    if (entry == null)
                        return null;

                    using var stream = entry.Open();
                    using var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }));
            }
            catch
            {
                return Task.FromResult<byte[]?>(null);
            }
        }
    }

    // ============================================================
    // ZIP内エントリ汎用読み書き
    // ============================================================

    /// <summary>
    /// ZIP内の任意のエントリからJSONを読み取る
    /// </summary>
    public Task<T?> ReadJsonEntryAsync<T>(string entryPath) where T : class
    {
        // The entry path is used exactly as given, with no per-file resolution. Deserialization
        // errors also yield null.
        lock (_lock)
        {
            if (_archivePath == null || !File.Exists(_archivePath))
                return Task.FromResult<T?>(null);

            try
            {
                return Task.FromResult(RetryFileOperation(() =>
                {
                    using var zip = ZipFile.OpenRead(_archivePath!);
                    var entry = zip.GetEntry(entryPath);
                    if (entry == null)
                        return null;

                    using var stream = entry.Open();
                    using var reader = new StreamReader(stream, Encoding.UTF8);
                    var json = reader.ReadToEnd();
                    // Deserializes with the shared options. Reading does not depend on
                    // WriteIndented.
                    return JsonSerializer.Deserialize<T>(json, s_jsonOptions);
                }));
            }
            catch
            {
                return Task.FromResult<T?>(null);
            }
        }
    }

    /// <summary>
    /// ZIP内の任意のエントリにJSONの書き込み（上書き保存）
    /// </summary>
    public Task WriteJsonEntryAsync<T>(string entryPath, T data)
    {
        // Like ReadJsonEntryAsync, the path is not resolved against the active file. Nothing is
        // written when the archive does not exist.
        lock (_lock)
        {
            if (_archivePath == null || !File.Exists(_archivePath))
                return Task.CompletedTask;

            RetryFileOperation(() =>
            {
                using var zip = ZipFile.Open(_archivePath!, ZipArchiveMode.Update);
                var existing = zip.GetEntry(entryPath);
                existing?.Delete();

                var entry = zip.CreateEntry(entryPath, CompressionLevel.SmallestSize);
                using var stream = entry.Open();
                // Serializes to a string and writes UTF-8 bytes, which ReadJsonEntryAsync reads
                // back with a UTF-8 StreamReader.
                var json = JsonSerializer.Serialize(data, s_jsonOptions);
                var bytes = Encoding.UTF8.GetBytes(json);
                stream.Write(bytes, 0, bytes.Length);
                return true;
            });
        }
        return Task.CompletedTask;
    }

    // ============================================================
    // マルチファイルプロジェクト管理（v2d/v3 対応）
    // ============================================================

    /// <inheritdoc />
    public void SetFileContext(string? fileId)
    {
        // Does not check that the id exists. An unknown id makes ResolveVersionList return an
        // empty list, so _nextId becomes 1.
        lock (_lock)
        {
            // Null or empty switches back to the shared root paths.
            _activeFileId = string.IsNullOrEmpty(fileId) ? null : fileId;

            // ファイルコンテキスト切り替え時に _nextId をリセット
            // アクティブファイルのバージョンリストから _nextId を再計算
            if (_archivePath != null && File.Exists(_archivePath))
            {
                try
                {
                    var manifest = ReadManifestSafe(_archivePath);
                    var versionList = ResolveVersionList(manifest);
                    // Example: the selected file's versions have ids 1 and 3, so the next save
                    // gets id 4.
                    _nextId = versionList.Count > 0 ? versionList.Max(v => v.Id) + 1 : 1;
                }
                catch
                {
                    // An unreadable manifest resets numbering. Later reads of the same manifest
                    // will fail on their own.
                    _nextId = 1;
                }
            }
        }
    }

    /// <inheritdoc />
    public List<ProjectFileInfo> GetAllFiles()
    {
        // Lists project files in Order sequence, skipping names IsValidProjectFileName rejects.
        // Returns empty for format below 2, for no files, or on any error.
        lock (_lock)
        {
            if (_archivePath == null || !File.Exists(_archivePath))
                return [];

            try
            {
                var manifest = ReadManifestSafe(_archivePath);
                // Legacy single-file archives report no files even though they hold a document.
                if (manifest.FormatVersion < 2 || manifest.Files.Count == 0)
                    return [];

                // v2d 後方互換：FileName が保護プレフィックスを持つファイルを除外
                return manifest.Files
                    .Where(f => IsValidProjectFileName(f.FileName))
                    .OrderBy(f => f.Order)
                    .Select(f => new ProjectFileInfo
                    {
                        FileId = f.FileId,
                        FileName = f.FileName,
                        Order = f.Order,
                        AddedAt = f.AddedAt,
                        IsPrimary = f.IsPrimary,
                        VersionCount = f.Versions.Count,
                    })
                    .ToList();
            }
            catch
            {
                return [];
            }
        }
    }

    /// <inheritdoc />
    public void AddFile(string fileId, string fileName, byte[] documentBytes)
    {
        // v2d 後方互換：保護ファイル名の事前チェック
        if (!IsValidProjectFileName(fileName))
            throw new InvalidOperationException($"無効なファイル名: '{fileName}'。'.' や '~' で始まるファイル、またはプロジェクトファイルは追加できません。");

        lock (_lock)
        {
            // Only the path is checked here. ReadManifestSafe then fails with an IOException after
            // three attempts if the archive file is missing.
            EnsureArchiveExists();
            var manifest = ReadManifestSafe(_archivePath!);

            // v2→v2d マイグレーション遅延実行
            if (manifest.FormatVersion < 2)
                MigrateToV2(manifest);

            // Appends at the end. This relies on Order values being 0..n-1, which RemoveFile and
            // CleanupInvalidFiles keep by renumbering.
            var maxOrder = manifest.Files.Count;
            // The first file added to an empty list becomes primary, and later ones do not.
            var fileEntry = new ManifestFileEntry
            {
                FileId = fileId,
                FileName = fileName,
                Order = maxOrder,
                AddedAt = DateTime.Now,
                IsPrimary = manifest.Files.Count == 0,
            };
            // The manifest in memory already contains the new file before any ZIP write, so a
            // failed write leaves the disk unchanged.
            manifest.Files.Add(fileEntry);

            var docFileName = GetDocumentFileName();
            // Runs after any migration, which already committed its own ZIP update. This session
            // adds the document and rewrites the manifest again.
            RetryFileOperation(() =>
            {
                using var zip = ZipFile.Open(_archivePath!, ZipArchiveMode.Update);

                // The new file's document is stored per file only. No root copy is written, even
                // for a first, primary file.
                var docPath = $"files/{fileId}/{docFileName}";
                var entry = zip.CreateEntry(docPath, CompressionLevel.SmallestSize);
                using (var stream = entry.Open())
                {
                    stream.Write(documentBytes, 0, documentBytes.Length);
                }

                // The manifest is replaced last in the same session, so it lists the file whose
                // document was just added.
                var manifestEntry = zip.GetEntry("manifest.json");
                manifestEntry?.Delete();
                var newManifestEntry = zip.CreateEntry("manifest.json", CompressionLevel.SmallestSize);
                using (var mStream = newManifestEntry.Open())
                {
                    JsonSerializer.Serialize(mStream, manifest, s_jsonOptions);
                }

                return true;
            });
        }
    }

    /// <inheritdoc />
    public void RemoveFile(string fileId)
    {
        // Silently does nothing when the archive or the id is missing.
        lock (_lock)
        {
            if (_archivePath == null || !File.Exists(_archivePath))
                return;

            var manifest = ReadManifestSafe(_archivePath);
            var fileEntry = manifest.Files.FirstOrDefault(f => f.FileId == fileId);
            if (fileEntry == null)
                return;

            manifest.Files.Remove(fileEntry);

            // プライマリファイルを削除した場合、最初のファイルをプライマリに昇格
            if (fileEntry.IsPrimary && manifest.Files.Count > 0)
                manifest.Files[0].IsPrimary = true;

            // 順序を再採番
            for (var i = 0; i < manifest.Files.Count; i++)
                manifest.Files[i].Order = i;

            // Removes every entry under the file's folder, including its document, version
            // snapshots, binary backups and changelog.
            RetryFileOperation(() =>
            {
                using var zip = ZipFile.Open(_archivePath!, ZipArchiveMode.Update);
                // The trailing slash keeps an id such as "ab" from also matching entries of a file
                // with id "abc".
                var prefix = $"files/{fileId}/";

                // エントリ一括削除
                var entriesToDelete = zip.Entries
                    .Where(e => e.FullName.StartsWith(prefix, StringComparison.Ordinal))
                    .ToList();
                // Entries are collected with ToList first, because deleting while enumerating
                // zip.Entries would change the collection.
                foreach (var entry in entriesToDelete)
                    entry.Delete();

                // マニフェスト更新
                var manifestEntry = zip.GetEntry("manifest.json");
                manifestEntry?.Delete();
                var newManifestEntry = zip.CreateEntry("manifest.json", CompressionLevel.SmallestSize);
                using var stream = newManifestEntry.Open();
                JsonSerializer.Serialize(stream, manifest, s_jsonOptions);

                return true;
            });

            // アクティブファイルが削除対象ならコンテキストをクリア
            if (_activeFileId == fileId)
                _activeFileId = null;
        }
    }

    /// <inheritdoc />
    public void SetPrimaryFile(string fileId)
    {
        // Each entry's flag becomes whether its id matches. An id that is not in the list clears
        // the flag on every entry.
        lock (_lock)
        {
            if (_archivePath == null || !File.Exists(_archivePath))
                return;

            var manifest = ReadManifestSafe(_archivePath);
            foreach (var f in manifest.Files)
                f.IsPrimary = f.FileId == fileId;

            // Only the manifest changes. Root and per-file document copies are not resynchronized
            // here.
            WriteManifestOnly(manifest);
        }
    }

    /// <inheritdoc />
    public void RenameFileInProject(string fileId, string newFileName)
    {
        // Validation runs before the lock and before the archive is touched, so an invalid name
        // changes nothing.
        if (!IsValidProjectFileName(newFileName))
            throw new InvalidOperationException($"無効なファイル名: '{newFileName}'。'.' や '~' で始まるファイル、またはプロジェクトファイルは指定できません。");

        lock (_lock)
        {
            if (_archivePath == null || !File.Exists(_archivePath))
                return;

            var manifest = ReadManifestSafe(_archivePath);
            var fileEntry = manifest.Files.FirstOrDefault(f => f.FileId == fileId);
            if (fileEntry == null)
                return;

            // ZIP entries are keyed by FileId, not by name, so renaming moves no entries.
            fileEntry.FileName = newFileName;
            WriteManifestOnly(manifest);
        }
    }

    /// <inheritdoc />
    public void CleanupInvalidFiles()
    {
        // Drops manifest entries whose names IsValidProjectFileName rejects. Their ZIP entries
        // under "files/{id}/" are left in place.
        lock (_lock)
        {
            if (_archivePath == null || !File.Exists(_archivePath))
                return;

            var manifest = ReadManifestSafe(_archivePath);
            if (manifest.FormatVersion < 2)
                return; // v0/v1 はファイル配下構造を持たない

            // 保護プレフィックスを持つファイルエントリを除外
            var invalidFiles = manifest.Files
                .Where(f => !IsValidProjectFileName(f.FileName))
                .ToList();

            // Returns early so an archive without invalid entries is never rewritten.
            if (invalidFiles.Count == 0)
                return;

            foreach (var invalidFile in invalidFiles)
                manifest.Files.Remove(invalidFile);

            // プライマリファイルを除外した場合、RemoveFile と同じく最初のファイルをプライマリに昇格
            if (invalidFiles.Any(f => f.IsPrimary) && manifest.Files.Count > 0)
                manifest.Files[0].IsPrimary = true;

            // Order を再採番
            for (var i = 0; i < manifest.Files.Count; i++)
                manifest.Files[i].Order = i;

            // Primary promotion and renumbering follow the same rules as RemoveFile.
            WriteManifestOnly(manifest);
        }
    }

    // ============================================================
    // プライベートメソッド
    // ============================================================

    /// <summary>
    /// 初期アーカイブを作成（文書ファイルから）
    /// </summary>
    private void CreateInitialArchive(byte[] documentBytes)
    {
        // The same ".tmp" name as WriteToArchiveAtomic. Both run only under the lock, so they do
        // not collide within this instance.
        var tempPath = _archivePath + ".tmp";
        var docFileName = GetDocumentFileName();

        try
        {
            // Building the archive in a separate file means a failure never leaves a partial
            // archive at the real path.
            using (var zip = ZipFile.Open(tempPath, ZipArchiveMode.Create))
            {
                // マニフェスト（v2 固定）
                var manifest = new ArchiveManifest
                {
                    FormatVersion = 2,  // v2 で新規作成
                    Files =
                    [
                        new ManifestFileEntry
                        {
                            // New archives use the fixed id "_primary", while MigrateToV2
                            // generates a random one.
                            FileId = "_primary",
                            FileName = Path.GetFileName(Path.ChangeExtension(_archivePath!, GetDocumentExtension())),
                            Order = 0,
                            AddedAt = DateTime.Now,
                            IsPrimary = true,
                        }
                    ]
                };
                // The manifest is written first and lists the primary file, which both document
                // copies below belong to.
                var manifestEntry = zip.CreateEntry("manifest.json", CompressionLevel.SmallestSize);
                using (var stream = manifestEntry.Open())
                {
                    JsonSerializer.Serialize(stream, manifest, s_jsonOptions);
                }

                // 文書ファイル（v2 形式・ルートフォルダ：外部連携・後方互換用）
                var docEntry = zip.CreateEntry(docFileName, CompressionLevel.SmallestSize);
                // The root copy is what GetDocumentAsync and GetChangeLogAsync fall back to when
                // no file is active.
                using (var stream = docEntry.Open())
                {
                    stream.Write(documentBytes, 0, documentBytes.Length);
                }

                // 文書ファイル（v2d ファイル第一種：files ディレクトリ配下・活用用）
                var primaryDocPath = $"files/_primary/{docFileName}";
                // The per-file copy lets a "_primary" context find its document without the root
                // fallback.
                var primaryDocEntry = zip.CreateEntry(primaryDocPath, CompressionLevel.SmallestSize);
                using (var stream = primaryDocEntry.Open())
                {
                    stream.Write(documentBytes, 0, documentBytes.Length);
                }
            }

            File.Move(tempPath, _archivePath!, true); // 初期アーカイブは v2 なので _nextId は 1 に初期化
            // Only reached after a successful move, so a failed creation leaves the previous
            // counter.
            _nextId = 1;
        }
        catch
        {
            // Removes the partial temp file, then rethrows so UpdateDocumentAsync reports the
            // failure.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); }
            catch { }
            throw;
        }
    }

    /// <summary>
    /// レガシー v2 アーカイブから v2d （v3）形式へのマイグレーション
    /// </summary>
    private void MigrateToV2(ArchiveManifest manifest)
    {
        // The "N" format gives 32 hex digits without hyphens, and the first 8 become the folder
        // name under "files/".
        var primaryId = Guid.NewGuid().ToString("N")[..8];
        // Computed before the ZIP session, so the same document name is used for the copy and for
        // the manifest entry.
        var docFileName = GetDocumentFileName();

        // 単一ファイルアーカイブを files/{primaryId}/ 配下に変換
        var fileEntry = new ManifestFileEntry
        {
            FileId = primaryId,
            FileName = Path.GetFileName(_archivePath!).Replace(Path.GetExtension(_archivePath!), GetDocumentExtension()),
            Order = 0,
            AddedAt = DateTime.Now,
            IsPrimary = true,
            Versions = [.. manifest.Versions],
        };

        // The root Versions list stays in the manifest next to the copied per-file list.
        manifest.Files.Add(fileEntry);
        // From now on ResolveVersionList uses per-file lists whenever a file is active.
        manifest.FormatVersion = 2;

        // Migration commits in its own ZIP session before AddFile's own write.
        RetryFileOperation(() =>
        {
            using var zip = ZipFile.Open(_archivePath!, ZipArchiveMode.Update);

            // 既存エントリを新パス配下に移動
            var rootEntries = zip.Entries
                .Where(e => e.FullName.StartsWith("versions/", StringComparison.Ordinal)
                         && !e.FullName.StartsWith("files/", StringComparison.Ordinal))
                .ToList();
            // Entries are copied, not moved. Originals stay at the root, which the root-path
            // fallbacks in ReadSnapshotSafe, GetDocumentAsync and GetChangeLogAsync can still
            // read.
            foreach (var e in rootEntries)
            {
                // Example: "versions/3.json" becomes "files/{primaryId}/versions/3.json", which
                // matches what ResolvePath produces once that file is active.
                var newPath = $"files/{primaryId}/{e.FullName}";
                var newEntry = zip.CreateEntry(newPath, CompressionLevel.SmallestSize);
                using var src = e.Open();
                using var dst = newEntry.Open();
                src.CopyTo(dst);
            }

            // 文書ファイルを新パス配下に移動
            var rootDocEntry = zip.GetEntry(docFileName);
            // Archives without a root document simply get no per-file document.
            if (rootDocEntry != null)
            {
                var newDocEntry = zip.CreateEntry($"files/{primaryId}/{docFileName}", CompressionLevel.SmallestSize);
                using var src = rootDocEntry.Open();
                using var dst = newDocEntry.Open();
                src.CopyTo(dst);
            }

            // changelog.json が存在すれば移動
            var clEntry = zip.GetEntry("changelog.json");
            // The changelog is copied only if present, and its root copy remains.
            if (clEntry != null)
            {
                var newClEntry = zip.CreateEntry($"files/{primaryId}/changelog.json", CompressionLevel.SmallestSize);
                using var src = clEntry.Open();
                using var dst = newClEntry.Open();
                src.CopyTo(dst);
            }

            // 旧マニフェストを削除して新マニフェストを書き込む
            var oldManifestEntry = zip.GetEntry("manifest.json");
            // The manifest is replaced last so it reflects FormatVersion 2 and the new primary
            // file.
            oldManifestEntry?.Delete();

            var newManifestEntry = zip.CreateEntry("manifest.json", CompressionLevel.SmallestSize);
            using (var stream = newManifestEntry.Open())
            {
                JsonSerializer.Serialize(stream, manifest, s_jsonOptions);
            }

            return true;
        });
    }

    /// <summary>
    /// Checks only that a path was set, not that the file exists. Callers that write must still
    /// handle an absent archive.
    /// </summary>
    private void EnsureArchiveExists()
    {
        if (_archivePath == null)
            throw new InvalidOperationException("ファイルパスが設定されていません。SetFilePathを先に呼んでください。");
    }

    /// <summary>
    /// プロジェクトのファイル名として有効かどうかを判定する。
    /// v2d 後方互換の保護プレフィックス・拡張子チェック
    /// </summary>
    private static bool IsValidProjectFileName(string fileName)
    {
        // Rejects names starting with '.' or '~' and the project extensions themselves. These
        // rules are shared by AddFile, RenameFileInProject, GetAllFiles and CleanupInvalidFiles.
        if (string.IsNullOrWhiteSpace(fileName))
            return false;

        // 先頭 '.'（Unix 隠しファイル）は拒否
        if (fileName.StartsWith('.'))
            return false;

        // 先頭 '~'（バックアップファイル）は拒否
        if (fileName.StartsWith('~'))
            return false;

        // プロジェクトファイル自体（.iosh/.inss/.iosd）は拒否
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        // The comparison is case-insensitive. "~$book.xlsx" and "Data.IOSH" are rejected, while
        // "book.xlsx" is accepted.
        if (ext is ".iosh" or ".inss" or ".iosd")
            return false;

        return true;
    }

    /// <summary>
    /// マニフェストだけをアーカイブに書き込む（スナップショットは変更しない）
    /// </summary>
    private void WriteManifestOnly(ArchiveManifest manifest)
    {
        // Callers check that the archive exists before calling. Only "manifest.json" is replaced,
        // in one Update session.
        RetryFileOperation(() =>
        {
            using var zip = ZipFile.Open(_archivePath!, ZipArchiveMode.Update);

            var existing = zip.GetEntry("manifest.json");
            existing?.Delete();

            var entry = zip.CreateEntry("manifest.json", CompressionLevel.SmallestSize);
            using var stream = entry.Open();
            JsonSerializer.Serialize(stream, manifest, s_jsonOptions);
            return true;
        });
    }

    /// <summary>
    /// アーカイブ内のマニフェストを読み取る
    /// </summary>
    private static ArchiveManifest ReadManifestSafe(string archivePath)
    {
        // Static and unaware of the file context. It always returns the whole manifest, and
        // callers choose the list.
        return RetryFileOperation(() =>
        {
            using var zip = ZipFile.OpenRead(archivePath);
            return ReadManifestFromZip(zip);
        });
    }

    /// <summary>
    /// ZipArchiveからマニフェストを読み取る
    /// </summary>
    private static ArchiveManifest ReadManifestFromZip(ZipArchive zip)
    {
        var entry = zip.GetEntry("manifest.json");
        // An archive without a manifest reads as a new default ArchiveManifest instead of failing.
        if (entry == null)
            return new ArchiveManifest();

        using var stream = entry.Open();
        // Default System.Text.Json options are used, so property name matching is case-sensitive.
        return JsonSerializer.Deserialize<ArchiveManifest>(stream) ?? new ArchiveManifest();
    }

    /// <summary>
    /// アーカイブ内のスナップショットを安全に読み取る
    /// </summary>
    private string ReadSnapshotSafe(string archivePath, int versionId)
    {
        // Per-file path first, then the legacy root path. With no file active both lookups are
        // identical.
        return RetryFileOperation(() =>
        {
            using var zip = ZipFile.OpenRead(archivePath);
            var snapshotPath = ResolvePath($"versions/{versionId}.json");
            var snapshotEntry = zip.GetEntry(snapshotPath)
                ?? zip.GetEntry($"versions/{versionId}.json"); // v2 レガシー互換
            // This exception is not an IOException, so RetryFileOperation does not retry it.
            if (snapshotEntry == null)
                throw new InvalidOperationException($"バージョン {versionId} のスナップショットがアーカイブ内に見つかりません");

            using var stream = snapshotEntry.Open();
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        });
    }

    /// <summary>
    /// アーカイブに書き込む（アトミック操作）
    /// </summary>
    private void WriteToArchiveAtomic(ArchiveManifest manifest, int versionId, string? snapshotJson, int snapshotFileId)
    {
        // Writing a copy and swapping it in means a failure before the move leaves the original
        // archive untouched.
        var tempPath = _archivePath + ".tmp";
        
        // The whole copy-update-move sequence is retried. Each attempt recopies the archive, after
        // the catch below has removed the previous temp file.
        RetryFileOperation(() =>
        {
            try
            {
                // 一時ファイルにアーカイブをコピー
                if (File.Exists(_archivePath!))
                    File.Copy(_archivePath!, tempPath, overwrite: true);

                // ZIPアーカイブを開いて更新
                var mode = File.Exists(tempPath) ? ZipArchiveMode.Update : ZipArchiveMode.Create;
                // If no archive exists yet, no temp copy is made, so Create mode starts an empty
                // ZIP.
                using (var zip = ZipFile.Open(tempPath, mode))
                {
                    // mode が Update の場合のみ、なぜなら Create のときは削除は不要
                    if (mode == ZipArchiveMode.Update)
                    {
                        // 既存のマニフェストを削除
                        var existing = zip.GetEntry("manifest.json");
                        // Deleting before CreateEntry prevents duplicate "manifest.json" entries.
                        existing?.Delete();
                    }

                    // 新しいマニフェストを書き込む
                    var entry = zip.CreateEntry("manifest.json", CompressionLevel.SmallestSize);
                    using (var stream = entry.Open())
                    {
                        JsonSerializer.Serialize(stream, manifest, s_jsonOptions);
                    }

                    // スナップショットを書き込む（null の場合は再利用のため書き込まない）
                    if (snapshotJson != null)
                    {
                        // The snapshot is named by snapshotFileId and placed in the active file's
                        // folder when one is set.
                        var snapshotPath = ResolvePath($"versions/{snapshotFileId}.json");
                        var snapEntry = zip.CreateEntry(snapshotPath, CompressionLevel.SmallestSize);
                        using (var stream = snapEntry.Open())
                        using (var writer = new StreamWriter(stream))
                        {
                            // StreamWriter's default encoding is UTF-8, matching the StreamReader
                            // used in ReadSnapshotSafe.
                            writer.Write(snapshotJson);
                        }
                    }
                }

                // 一時ファイルを元のファイルに置換
                File.Move(tempPath, _archivePath!, overwrite: true);
            }
            catch
            {
                // Cleanup errors are swallowed so the original exception is the one that surfaces.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                catch { }
                throw;
            }
            return true;
        });
    }

    #region リトライユーティリティ

    /// <summary>
    /// ファイル操作をリトライ付きで実行
    /// </summary>
    private static T RetryFileOperation<T>(Func<T> operation)
    {
        // Holds the latest IOException so it can be rethrown once attempts run out.
        Exception? lastException = null;
        
        for (int i = 0; i < MaxRetries; i++)
        {
            try
            {
                // Exceptions of other types, such as InvalidOperationException from a missing
                // snapshot, propagate on the first attempt.
                return operation();
            }
            catch (IOException ex)
            {
                lastException = ex;
                // No sleep after the final attempt, so a call fails after at most 300 ms of
                // waiting.
                if (i < MaxRetries - 1)
                {
                    // 指数バックオフ
                    Thread.Sleep(BaseRetryDelayMs * (1 << i));
                }
            }
            catch (InvalidDataException ex)
            {
                // ZIP が壊れている
                throw new InvalidOperationException("アーカイブが破損しています。", ex);
            }
        }

        // Reached only after every attempt threw IOException, so lastException is non-null here.
        throw lastException!;
    }

    /// <summary>
    /// SHA-256 ハッシュ計算
    /// </summary>
    private static string ComputeHash(string content)
    {
        // Hashes the UTF-8 bytes and returns uppercase hex. Equal strings always give equal
        // hashes, so SaveVersionAsync can compare snapshots by string equality.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(content));
        return Convert.ToHexString(bytes);
    }

    #endregion
}
