/*
 * Declares the contract for a ZIP-based project archive store and the data classes it reads and
 * writes. Callers point the repository at a project with SetFilePath, can narrow later calls to
 * one file with SetFileContext, and then read or save version snapshots, version binaries, the
 * working document, the change log and JSON entries. ArchiveManifest is the serialized index. Each
 * of its version entries either owns its snapshot or shares another version's, and each file entry
 * carries its own version list. VersionRecord adds snapshot text to the metadata that FileVersion
 * holds. ProjectFileInfo mirrors a file entry but holds a count in place of the version list.
 */
namespace QuadeNo.ProjectFile;

/// <summary>
/// プロジェクトアーカイブ（ZIP）のリポジトリ。バージョン履歴、作業中のドキュメント、変更ログ、
/// 付随 JSON、複数ファイルプロジェクトを扱う。
/// </summary>
public interface IProjectArchiveRepository
{
    void SetFilePath(string projectPath);
    string? ArchivePath { get; }
    string ProductCode { get; }
    bool Exists { get; }
    int FormatVersion { get; }
    string? ActiveFileId { get; }

    Task<VersionRecord?> GetLatestVersionAsync();
    /// <summary>
    /// Unlike GetLatestVersionAsync, the return type is not nullable, so an unknown id cannot be
    /// reported as a null result.
    /// </summary>
    Task<VersionRecord> GetVersionAsync(int versionId);
    /// <summary>
    /// The version object carries metadata only; the snapshot text is passed separately.
    /// </summary>
    Task SaveVersionAsync(FileVersion version, string snapshotJson);
    Task<List<FileVersion>> GetAllVersionsAsync();
    Task RenameVersionAsync(int versionId, string newName);
    Task DeleteVersionAsync(int versionId);
    Task SaveVersionBinaryAsync(int versionId, byte[] fileBytes);
    Task<byte[]?> GetVersionBinaryAsync(int versionId);

    Task UpdateDocumentAsync(byte[] documentBytes);
    Task<byte[]?> GetDocumentAsync();
    Task UpdateChangeLogAsync(byte[] jsonBytes);
    Task<byte[]?> GetChangeLogAsync();
    /// <summary>
    /// The class constraint makes T? a nullable reference, so a read can yield null.
    /// </summary>
    Task<T?> ReadJsonEntryAsync<T>(string entryPath) where T : class;
    Task WriteJsonEntryAsync<T>(string entryPath, T data);

    /// <summary>以降の操作の対象ファイルを切り替える（null でプロジェクト共有）。</summary>
    void SetFileContext(string? fileId);
    /// <summary>プロジェクト内のファイル一覧（Order 順）。</summary>
    List<ProjectFileInfo> GetAllFiles();
    /// <summary>ファイルを追加する（単一ファイル形式のアーカイブは複数ファイル形式へ移行する）。</summary>
    void AddFile(string fileId, string fileName, byte[] documentBytes);
    /// <summary>ファイルをプロジェクトから外す。</summary>
    void RemoveFile(string fileId);
    /// <summary>主ファイルを切り替える。</summary>
    void SetPrimaryFile(string fileId);
    /// <summary>プロジェクト内のファイル名を変更する。</summary>
    void RenameFileInProject(string fileId, string newFileName);
    /// <summary>無効なファイル名のエントリをマニフェストから取り除く。</summary>
    void CleanupInvalidFiles();
}

/// <summary>アーカイブの manifest.json。</summary>
public class ArchiveManifest
{
    /// <summary>2 以上が複数ファイル形式。未設定（古い形式）は 0。</summary>
    public int FormatVersion { get; set; }
    /// <summary>
    /// Top-level version list; each entry in Files keeps a separate list of its own.
    /// </summary>
    public List<ManifestVersionEntry> Versions { get; set; } = [];
    public List<ManifestFileEntry> Files { get; set; } = [];
}

/// <summary>マニフェスト上のバージョン 1 件。</summary>
public class ManifestVersionEntry
{
    public int Id { get; set; }
    public int VersionNumber { get; set; }
    public string Name { get; set; } = "";
    public string? Comment { get; set; }
    public string? Author { get; set; }
    public DateTime CreatedAt { get; set; }
    public int ChangeCount { get; set; }
    /// <summary>0 以下なら自身の versions/{Id}.json、正ならそのスナップショットを共有する。</summary>
    public int SnapshotFileId { get; set; }
}

/// <summary>マニフェスト上のプロジェクト内ファイル 1 件。</summary>
public class ManifestFileEntry
{
    public string FileId { get; set; } = "";
    public string FileName { get; set; } = "";
    /// <summary>
    /// GetAllFiles returns files sorted by this value.
    /// </summary>
    public int Order { get; set; }
    public DateTime AddedAt { get; set; }
    public bool IsPrimary { get; set; }
    public List<ManifestVersionEntry> Versions { get; set; } = [];
}

/// <summary>スナップショット付きのバージョン。</summary>
public class VersionRecord
{
    public int Id { get; set; }
    public int VersionNumber { get; set; }
    public string Name { get; set; } = "";
    public string? Comment { get; set; }
    public string? Author { get; set; }
    public DateTime CreatedAt { get; set; }
    public string SnapshotJson { get; set; } = "";
}

/// <summary>バージョン一覧の 1 件（保存時は Id が採番される）。</summary>
public class FileVersion
{
    public int Id { get; set; }
    public int VersionNumber { get; set; }
    public string Name { get; set; } = "";
    public string? Comment { get; set; }
    public string? Author { get; set; }
    public DateTime CreatedAt { get; set; }
    public int ChangeCount { get; set; }
}

/// <summary>プロジェクト内ファイルの表示用情報。</summary>
public class ProjectFileInfo
{
    public string FileId { get; set; } = "";
    public string FileName { get; set; } = "";
    public int Order { get; set; }
    public DateTime AddedAt { get; set; }
    public bool IsPrimary { get; set; }
    /// <summary>
    /// A count only; the version entries themselves stay in ManifestFileEntry.Versions.
    /// </summary>
    public int VersionCount { get; set; }
}
