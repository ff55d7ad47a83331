/*
 * Contracts for a multi-document tab host. IDocumentTab describes an open file, which may sit
 * inside a project archive. ITabManager keeps an observable tab list and the active tab, offers
 * async open, switch and close operations with settable async hooks, and raises TabChanged with
 * the previous tab, the current tab and the reason.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace QuadeNo.ProjectFile
{
    /// <summary>
    /// タブとして開かれるドキュメント。
    /// </summary>
    public interface IDocumentTab
    {
        bool IsActive { get; set; }
        /// <summary>プロジェクト（アーカイブ）内のファイルか</summary>
        bool IsProjectFile { get; }
        string ProjectPath { get; }
        string FilePath { get; }
        /// <summary>プロジェクト内のファイル ID</summary>
        string ProjectFileId { get; }
    }

    /// <summary>タブ切替の理由</summary>
    public enum TabChangeReason
    {
        Opened,
        Switched,
        Closed,
        ProjectClosed
    }

    /// <summary>TabChanged イベントの引数</summary>
    public class TabChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Both tabs are nullable, so handlers must allow for either being absent.
        /// </summary>
        public IDocumentTab? PreviousTab { get; set; }
        public IDocumentTab? CurrentTab { get; set; }
        public TabChangeReason Reason { get; set; }
    }

    /// <summary>
    /// ドキュメントタブの管理。
    /// </summary>
    public interface ITabManager<T> where T : class, IDocumentTab
    {
        ObservableCollection<T> Tabs { get; }
        T ActiveTab { get; }
        bool HasOpenFiles { get; }

        event EventHandler<TabChangedEventArgs> TabChanged;

        /// <summary>
        /// Each hook is an async callback that receives a tab; the implementation decides when it
        /// is awaited.
        /// </summary>
        Func<T, Task> OnBeforeTabSwitch { get; set; }
        Func<T, Task> OnAfterTabSwitch { get; set; }
        Func<T, Task> OnBeforeTabClose { get; set; }

        T CreateTab();
        Task<T> AddAndActivateTabAsync(T tab);
        Task SwitchToTabAsync(T tab);
        Task CloseTabAsync(T tab);
        Task CloseProjectAsync();
        bool CanAddMoreFiles(int currentFileCount);
        bool IsMultiFileEnabled();
        T FindTabByFilePath(string filePath);
        T FindTabByProjectPath(string projectPath);
        /// <summary>
        /// Lookup by file ID needs the project path as well, so IDs are matched within one project.
        /// </summary>
        T FindTabByProjectFileId(string projectPath, string fileId);
    }
}
