/*
 * Saves artifacts found in an AI response as standalone HTML files and keeps a JSON index of them.
 * ProcessResponse runs ArtifactParser, writes one file per artifact and appends an entry for each
 * file written. GetAll, Delete, Cleanup and OpenInBrowser then work from the in-memory list, which
 * is read from index.json once, in the constructor. Public members touch that list only under a
 * lock on it, and each change rewrites the whole index. File and index write failures are
 * swallowed, so Cleanup also drops entries whose file no longer exists.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;

namespace QuadeNo.AI.Artifact;

/// <summary>保存済み Artifact 1 件のメタ情報。</summary>
public class ArtifactEntry
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Prompt { get; set; }
    public string? Model { get; set; }
    public ArtifactType Type { get; set; }
    public long FileSizeBytes { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>Artifact フォルダ内の HTML ファイル名。</summary>
    public string FileName { get; set; } = "";
}

/// <summary>ArtifactManager.ProcessResponse の結果。</summary>
public class ArtifactProcessResult
{
    public bool HasArtifacts { get; init; }
    public string DisplayText { get; init; } = "";
    public IReadOnlyList<ArtifactEntry> Entries { get; init; } = [];
}

/// <summary>
/// AI 応答の Artifact を製品フォルダ（ApplicationData/JalneDor/&lt;productCode&gt;/artifacts）に
/// 単体で開ける HTML ファイルとして保存し、一覧（index.json）を管理する。
/// </summary>
public class ArtifactManager
{
    private const string IndexFileName = "index.json";

    private readonly string _productName;
    private readonly string _folder;
    /// <summary>
    /// In-memory copy of index.json, and also the lock object every public member uses.
    /// </summary>
    private readonly List<ArtifactEntry> _entries;

    public ArtifactManager(string productCode, string productName)
    {
        _productName = productName;
        _folder = Path.Combine(AiConfigMigration.GetConfigDir(productCode), "artifacts");
        _entries = LoadIndex();
    }

    /// <summary>応答を解析し、Artifact を保存する。Artifact がなければ HasArtifacts は false。</summary>
    public ArtifactProcessResult ProcessResponse(string responseText, string? modelId = null, string? prompt = null)
    {
        var parsed = ArtifactParser.Parse(responseText);
        var saved = new List<ArtifactEntry>();
        // The lock also covers the file writes, so concurrent calls are serialized and the index
        // is always written from a complete list.
        lock (_entries)
        {
            foreach (var block in parsed.Artifacts)
            {
                var entry = new ArtifactEntry
                {
                    Id = Guid.NewGuid().ToString("N")[..12],
                    Title = block.Title,
                    Prompt = prompt,
                    Model = modelId,
                    Type = block.Type,
                    CreatedAt = DateTime.Now,
                };
                entry.FileName = entry.Id + ".html";
                try
                {
                    Directory.CreateDirectory(_folder);
                    var path = Path.Combine(_folder, entry.FileName);
                    File.WriteAllText(path, ToHtml(block), System.Text.Encoding.UTF8);
                    entry.FileSizeBytes = new FileInfo(path).Length;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A block whose file cannot be written gets no entry, so HasArtifacts and
                    // Entries reflect only files actually saved, and the remaining blocks are
                    // still processed.
                    continue;
                }
                _entries.Add(entry);
                saved.Add(entry);
            }
            // The index is rewritten once per call, and only when at least one file was saved.
            if (saved.Count > 0) SaveIndex();
        }
        // DisplayText comes from the parser even when no artifact could be saved.
        return new ArtifactProcessResult { HasArtifacts = saved.Count > 0, DisplayText = parsed.DisplayText, Entries = saved };
    }

    /// <summary>全件（新しい順）。</summary>
    public ArtifactEntry[] GetAll()
    {
        // Returns a copied array sorted newest CreatedAt first, so callers can iterate it without
        // holding the lock.
        lock (_entries) return _entries.OrderByDescending(e => e.CreatedAt).ToArray();
    }

    public int GetCount()
    {
        lock (_entries) return _entries.Count;
    }

    public bool Delete(string id)
    {
        lock (_entries)
        {
            // An unknown id returns false without touching disk. A file that fails to delete still
            // counts as a successful delete, because the entry is already gone from the index.
            var entry = _entries.FirstOrDefault(e => e.Id == id);
            if (entry == null) return false;
            _entries.Remove(entry);
            DeleteFile(entry);
            SaveIndex();
            return true;
        }
    }

    /// <summary>maxAgeDays 日より古いものとファイルが消えたものを削除し、削除件数を返す。</summary>
    public int Cleanup(int maxAgeDays = 30)
    {
        // With the default 30, entries created more than 30 days before now are removed. With 0,
        // everything created before this moment qualifies.
        var cutoff = DateTime.Now.AddDays(-maxAgeDays);
        lock (_entries)
        {
            // ToList materializes the matches first, because removing from _entries while the
            // Where query is still enumerating it would throw.
            var removed = _entries.Where(e => e.CreatedAt < cutoff || !File.Exists(Path.Combine(_folder, e.FileName))).ToList();
            if (removed.Count == 0) return 0;
            foreach (var entry in removed)
            {
                _entries.Remove(entry);
                DeleteFile(entry);
            }
            SaveIndex();
            return removed.Count;
        }
    }

    /// <summary>既定のブラウザで開く。不明な ID は何もしない。</summary>
    public void OpenInBrowser(string id)
    {
        ArtifactEntry? entry;
        lock (_entries) entry = _entries.FirstOrDefault(e => e.Id == id);
        // Only the lookup is locked, so launching the browser does not block other callers.
        if (entry != null) HtmlReportHelper.OpenInBrowser(Path.Combine(_folder, entry.FileName));
    }

    /// <summary>保存フォルダをファイルマネージャーで開く。</summary>
    public void OpenFolder()
    {
        try
        {
            Directory.CreateDirectory(_folder);
            // UseShellExecute lets the OS open the folder in its file manager. Failures, including
            // a Win32Exception when no handler is available, are ignored.
            Process.Start(new ProcessStartInfo { FileName = _folder, UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Html / Chart / Table はそのまま（断片ならレポートページで包む）、Mermaid は mermaid.js で描画、
    /// Markdown はテキストのまま、Svg は埋め込みで HTML ページにする。
    /// </summary>
    private string ToHtml(ArtifactBlock block)
    {
        // Mermaid and Markdown content is HTML-encoded inside a pre element, and the Mermaid page
        // loads the mermaid module, which renders the pre.mermaid block on load. Html, Chart,
        // Table and Svg content is passed through unchanged.
        var body = block.Type switch
        {
            ArtifactType.Mermaid =>
                $"<h1>{WebUtility.HtmlEncode(block.Title)}</h1>\n<pre class=\"mermaid\">{WebUtility.HtmlEncode(block.Content)}</pre>\n" +
                "<script type=\"module\">import mermaid from 'https://cdn.jsdelivr.net/npm/mermaid@11/dist/mermaid.esm.min.mjs'; mermaid.initialize({ startOnLoad: true });</script>",
            ArtifactType.Markdown =>
                $"<h1>{WebUtility.HtmlEncode(block.Title)}</h1>\n<pre style=\"white-space: pre-wrap\">{WebUtility.HtmlEncode(block.Content)}</pre>",
            _ => block.Content,
        };
        // A body containing "<html" anywhere, ignoring case, is treated as a full page and saved
        // as is; anything else is wrapped in the product report page. Because Mermaid and Markdown
        // text is encoded to "&lt;html", those two types are always wrapped.
        return body.Contains("<html", StringComparison.OrdinalIgnoreCase) ? body : HtmlReportHelper.WrapHtmlReport(body, _productName);
    }

    private void DeleteFile(ArtifactEntry entry)
    {
        try { File.Delete(Path.Combine(_folder, entry.FileName)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// A missing, unreadable or malformed index yields an empty list instead of an error. Any HTML
    /// files already in the folder then stay on disk without entries.
    /// </summary>
    private List<ArtifactEntry> LoadIndex()
    {
        try
        {
            var path = Path.Combine(_folder, IndexFileName);
            if (File.Exists(path))
                return JsonSerializer.Deserialize<List<ArtifactEntry>>(File.ReadAllText(path)) ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return [];
    }

    /// <summary>
    /// If the write fails, the in-memory list is ahead of the file until the next successful save.
    /// </summary>
    private void SaveIndex()
    {
        try
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(Path.Combine(_folder, IndexFileName), JsonSerializer.Serialize(_entries));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
