/*
 * Backs a reference-material panel that mirrors a folder on disk as a tree of ReferenceTreeNode
 * objects. Every change is made directly on disk and followed by Reload, which rebuilds RootNodes
 * from scratch. This covers adding, creating, renaming, moving, deleting, filtering and switching
 * folders. Check marks survive rebuilds because they are kept as full paths in a set. Build
 * reapplies them to matching file nodes, and NotifyCheckedChanged folds node state back into the
 * set and republishes a sorted list. ReferenceFileParser decides which extensions are accepted.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace QuadeNo.UI.Reference
{
    /// <summary>参考資料として受け付けるファイル形式（Excel, Word, PowerPoint, PDF, 画像）。</summary>
    public class ReferenceFileParser
    {
        private static readonly HashSet<string> s_extensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".xlsx", ".xlsm", ".docx", ".pptx", ".pdf", ".png", ".jpg", ".jpeg", ".bmp", ".gif",
        };

        /// <summary>
        /// Matches only the final extension, case-insensitively; a path with no extension is
        /// rejected.
        /// </summary>
        public bool IsSupportedFile(string path) => s_extensions.Contains(Path.GetExtension(path));
    }

    /// <summary>
    /// 参考資料パネルの ViewModel。開いているプロジェクトの参考資料フォルダ（ReferencesDirectory）の
    /// 実際のファイルとフォルダをツリーとして表示し、追加・作成・名前変更・移動・削除をディスク上で行う。
    /// ツリーは変更のたびにディスクから作り直す（チェック状態はパスで保持する）。
    /// </summary>
    public class ReferencePanelViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Case-sensitive full paths; MoveOnDisk rewrites them so checks follow moved items.
        /// </summary>
        private readonly HashSet<string> _checkedPaths = new(StringComparer.Ordinal);
        private string? _referencesDirectory;
        private string _filter = "";

        public event PropertyChangedEventHandler? PropertyChanged;

        public ObservableCollection<ReferenceTreeNode> RootNodes { get; } = [];
        public ReferenceFileParser Parser { get; } = new();

        /// <summary>開いているプロジェクトの参考資料フォルダ。null はプロジェクトなし。</summary>
        public string? ReferencesDirectory
        {
            get => _referencesDirectory;
            set
            {
                _referencesDirectory = value;
                // Checks are dropped whenever the folder is set, even to the same path.
                _checkedPaths.Clear();
                OnPropertyChanged(nameof(IsProjectOpen));
                Reload();
            }
        }

        public bool IsProjectOpen => _referencesDirectory != null;

        /// <summary>参考資料のファイル数（"3 files"）。</summary>
        public string MaterialCountText
        {
            get
            {
                // Counts every file in all subfolders, whatever its type and regardless of the
                // filter. Directory.Exists returns false for null, giving 0.
                var count = Directory.Exists(_referencesDirectory)
                    ? Directory.EnumerateFiles(_referencesDirectory, "*", SearchOption.AllDirectories).Count()
                    : 0;
                return count == 1 ? "1 file" : $"{count} files";
            }
        }

        /// <summary>チェックされたファイルのパス（AI に渡す参考資料）。</summary>
        public IReadOnlyList<string> CheckedFilePaths { get; private set; } = [];

        public void EnsureReferencesDirectory()
        {
            // Does nothing when no project is open.
            if (_referencesDirectory != null) Directory.CreateDirectory(_referencesDirectory);
        }

        /// <summary>フォルダを作る。名前が不正または重複する場合は作らず false。</summary>
        public bool CreateFolder(ReferenceTreeNode? parent, string name)
        {
            var dir = TargetDirectory(parent);
            // Exists also checks files, so a file with the same name blocks the folder too.
            if (dir == null || !IsValidName(name) || Exists(Path.Combine(dir, name))) return false;
            Directory.CreateDirectory(Path.Combine(dir, name));
            Reload();
            return true;
        }

        /// <summary>対応形式のファイルをフォルダへコピーする（同名があれば "name (2).ext"）。それ以外は追加しない。</summary>
        public async Task AddFilesAsync(ReferenceTreeNode? parent, IEnumerable<string> paths)
        {
            var dir = TargetDirectory(parent);
            if (dir == null) return;
            // Filters on the calling thread; missing paths and unsupported types are skipped
            // silently.
            var files = paths.Where(p => File.Exists(p) && Parser.IsSupportedFile(p)).ToList();
            await Task.Run(() =>
            {
                Directory.CreateDirectory(dir);
                foreach (var file in files)
                    File.Copy(file, UniquePath(dir, Path.GetFileName(file)));
            });
            Reload();
        }

        /// <summary>フォルダをその構成ごとコピーする（対応形式のファイルのみ）。</summary>
        public async Task AddFolderAsync(ReferenceTreeNode? parent, string folderPath)
        {
            var dir = TargetDirectory(parent);
            if (dir == null || !Directory.Exists(folderPath)) return;
            // The trailing separator is trimmed so Path.GetFileName returns the folder's own name.
            var source = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar);
            // Refuses to copy a folder into itself or a descendant, because CopyFolder would then
            // keep finding the new copy among the source's subfolders.
            if (IsSameOrInside(Path.GetFullPath(dir), source)) return;
            // The copy is named after the source folder and numbered like files when that name is
            // taken.
            await Task.Run(() => CopyFolder(source, UniquePath(dir, Path.GetFileName(source))));
            Reload();
        }

        /// <summary>名前を変更する。名前が不正または重複する場合は変更せず false。</summary>
        public bool RenameNode(ReferenceTreeNode node, string newName)
        {
            if (node.FullPath == null || !IsValidName(newName)) return false;
            // Stays in the same folder under a new name; MoveOnDisk refuses a target that already
            // exists.
            return MoveOnDisk(node, Path.Combine(Path.GetDirectoryName(node.FullPath)!, newName));
        }

        public void DeleteNode(ReferenceTreeNode node)
        {
            if (node.FullPath == null) return;
            // Folders are removed with all their contents. Stale check entries are pruned by the
            // File.Exists pass in NotifyCheckedChanged.
            if (node.IsFolder) Directory.Delete(node.FullPath, recursive: true);
            else File.Delete(node.FullPath);
            Reload();
        }

        /// <summary>フォルダへ移動する（null はルート）。自分自身や子孫への移動、同名の衝突は行わない。</summary>
        public bool MoveNode(ReferenceTreeNode node, ReferenceTreeNode? targetFolder)
        {
            var dir = TargetDirectory(targetFolder);
            // A file node given as target is refused rather than treated as its containing folder.
            if (node.FullPath == null || dir == null || (targetFolder != null && !targetFolder.IsFolder)) return false;
            // Stops a folder from moving into itself or one of its descendants.
            if (node.IsFolder && IsSameOrInside(dir, node.FullPath)) return false;
            return MoveOnDisk(node, Path.Combine(dir, node.Name));
        }

        /// <summary>チェック状態が変わったときに呼ぶ。チェックされたファイルの一覧を更新する。</summary>
        public void NotifyCheckedChanged()
        {
            // Syncs the set from the nodes currently built. Checks on files hidden by the filter
            // are not in the tree and are therefore kept.
            foreach (var file in Flatten(RootNodes).Where(n => !n.IsFolder))
            {
                if (file.IsChecked == true) _checkedPaths.Add(file.FullPath!);
                else _checkedPaths.Remove(file.FullPath!);
            }
            // Drops paths whose files no longer exist.
            _checkedPaths.RemoveWhere(p => !File.Exists(p));
            // Sorted ordinally so the published list has a stable order.
            CheckedFilePaths = _checkedPaths.Order(StringComparer.Ordinal).ToList();
            OnPropertyChanged(nameof(CheckedFilePaths));
        }

        /// <summary>名前（大文字小文字を区別しない）で絞り込む。一致したノードの親フォルダも残す。空文字は全件。</summary>
        public void ApplyFilter(string text)
        {
            // A null filter counts as empty.
            _filter = text ?? "";
            Reload();
        }

        private void Reload()
        {
            RootNodes.Clear();
            if (Directory.Exists(_referencesDirectory))
            {
                foreach (var node in Build(_referencesDirectory, null)) RootNodes.Add(node);
            }
            OnPropertyChanged(nameof(MaterialCountText));
            // Rebuilding creates new nodes, so the checked list is recomputed from them
            // afterwards.
            NotifyCheckedChanged();
        }

        private List<ReferenceTreeNode> Build(string dir, ReferenceTreeNode? parent)
        {
            var nodes = new List<ReferenceTreeNode>();
            // Folders come before files at each level, and each group is sorted
            // case-insensitively.
            foreach (var sub in Directory.GetDirectories(dir).Order(StringComparer.OrdinalIgnoreCase))
            {
                var folder = new ReferenceTreeNode(Path.GetFileName(sub), sub, true, parent);
                foreach (var child in Build(sub, folder)) folder.Children.Add(child);
                // A folder is kept when its own name matches or any descendant survived, so
                // matches stay reachable; with an empty filter every folder is kept.
                if (folder.Children.Count > 0 || Matches(folder.Name))
                {
                    folder.UpdateFromChildren();
                    nodes.Add(folder);
                }
            }
            foreach (var file in Directory.GetFiles(dir).Order(StringComparer.OrdinalIgnoreCase))
            {
                var node = new ReferenceTreeNode(Path.GetFileName(file), file, false, parent);
                if (!Matches(node.Name)) continue;
                if (_checkedPaths.Contains(file)) node.SetChecked(true, cascade: false);
                nodes.Add(node);
            }
            return nodes;
        }

        private bool Matches(string name) => _filter.Length == 0 || name.Contains(_filter, StringComparison.OrdinalIgnoreCase);

        private bool MoveOnDisk(ReferenceTreeNode node, string destination)
        {
            var source = node.FullPath!;
            // An unchanged path or an occupied target returns false before anything on disk is
            // touched.
            if (source == destination || Exists(destination)) return false;
            if (node.IsFolder) Directory.Move(source, destination);
            else File.Move(source, destination);
            // Rewrites every checked path at or under the source by swapping the prefix; for
            // example, moving folder A to B turns A\x.pdf into B\x.pdf.
            foreach (var path in _checkedPaths.Where(p => IsSameOrInside(p, source)).ToList())
            {
                _checkedPaths.Remove(path);
                _checkedPaths.Add(destination + path[source.Length..]);
            }
            Reload();
            return true;
        }

        /// <summary>
        /// A null folder means the root, and the result is still null when no project is open.
        /// </summary>
        private string? TargetDirectory(ReferenceTreeNode? folder) => folder?.FullPath ?? _referencesDirectory;

        /// <summary>
        /// Rejects blank names, "." and "..", and any separator or wildcard character, in addition
        /// to the platform's own invalid list.
        /// </summary>
        private static bool IsValidName(string name)
            => !string.IsNullOrWhiteSpace(name) && name != "." && name != ".." && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
               && name.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) < 0;

        private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

        /// <summary>
        /// Appending the separator keeps "Docs2" from counting as inside "Docs".
        /// </summary>
        private static bool IsSameOrInside(string path, string folder)
            => path == folder || path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal);

        private static string UniquePath(string dir, string name)
        {
            var path = Path.Combine(dir, name);
            // Numbering starts at 2 and keeps the extension: "a.png" becomes "a (2).png", then "a
            // (3).png".
            for (int i = 2; Exists(path); i++)
                path = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
            return path;
        }

        private void CopyFolder(string source, string destination)
        {
            Directory.CreateDirectory(destination);
            // Unsupported files are skipped, but every subfolder is still recreated, even when it
            // ends up empty.
            foreach (var file in Directory.GetFiles(source).Where(Parser.IsSupportedFile))
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
            foreach (var sub in Directory.GetDirectories(source))
                CopyFolder(sub, Path.Combine(destination, Path.GetFileName(sub)));
        }

        private static IEnumerable<ReferenceTreeNode> Flatten(IEnumerable<ReferenceTreeNode> nodes)
            => nodes.SelectMany(n => Flatten(n.Children).Prepend(n));

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
