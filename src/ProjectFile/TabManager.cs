/*
 * Holds the list of open document tabs and which one is active. It runs the caller's hooks and the
 * TabChanged event in a fixed order on every open, switch and close. Opening or switching awaits
 * OnBeforeTabSwitch on the outgoing tab, flips the IsActive flags, sets ActiveTab (which calls
 * OnActiveTabChanged), raises TabChanged, and then awaits OnAfterTabSwitch on the incoming tab.
 * Closing the active tab reuses SwitchToTabAsync to pick a neighbour, and closing a project closes
 * its tabs one at a time through CloseTabAsync. The plan checks read the plan name from the
 * constructor's callback on each call and restrict only the FREE plan.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace QuadeNo.ProjectFile
{
    /// <summary>
    /// IDocumentTab を実装する任意の型を管理するジェネリック版 TabManager。
    /// </summary>
    /// <typeparam name="T">IDocumentTab を実装したタブ型</typeparam>
    public class TabManager<T> : ITabManager<T> where T : class, IDocumentTab
    {
        // =========================================================
        // プロパティ
        // =========================================================

        /// <summary>
        /// 現在開いているすべてのタブ
        /// </summary>
        public ObservableCollection<T> Tabs { get; } = new ObservableCollection<T>();

        private T _activeTab;

        /// <summary>
        /// 現在アクティブなタブ
        /// </summary>
        public T ActiveTab
        {
            get => _activeTab;
            protected set
            {
                // The comparison is by reference, since T is constrained to a class. Assigning the
                // same tab again does not call OnActiveTabChanged.
                if (_activeTab == value) return;
                var previous = _activeTab;
                _activeTab = value;
                OnActiveTabChanged(previous, value);
            }
        }

        /// <summary>
        /// 開いているタブが1つでもある場合 true
        /// タイトルバーの表示制御などに使用する
        /// </summary>
        public bool HasOpenFiles => Tabs.Count > 0;

        // =========================================================
        // イベント
        // =========================================================

        public event EventHandler<TabChangedEventArgs> TabChanged;

        /// <summary>
        /// These hooks are awaited in sequence. A hook that throws stops the operation partway,
        /// after any steps already taken.
        /// </summary>
        public Func<T, Task> OnBeforeTabSwitch { get; set; }
        public Func<T, Task> OnAfterTabSwitch { get; set; }
        public Func<T, Task> OnBeforeTabClose { get; set; }

        // =========================================================
        // プラン制御
        // =========================================================

        private readonly Func<string> _getCurrentPlan;
        private readonly Func<T> _tabFactory;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="getCurrentPlan">現在のプラン名を返す Func（FREE / Standard / Professional 等）</param>
        /// <param name="tabFactory">タブ型のインスタンスを生成する Func</param>
        public TabManager(Func<string> getCurrentPlan, Func<T> tabFactory)
        {
            _getCurrentPlan = getCurrentPlan;
            _tabFactory = tabFactory;
        }

        /// <summary>
        /// 新しいタブインスタンスを生成して返す（Tabs には追加しない）
        /// 追加は AddAndActivateTabAsync で行う
        /// </summary>
        public T CreateTab() => _tabFactory();

        /// <summary>
        /// タブを Tabs に追加してアクティブにする
        /// </summary>
        public async Task<T> AddAndActivateTabAsync(T tab)
        {
            // The outgoing tab's hook runs and its flag is cleared before the new tab is added.
            // Its handler therefore still sees the old tab as ActiveTab.
            if (ActiveTab != null)
            {
                if (OnBeforeTabSwitch != null)
                    await OnBeforeTabSwitch(ActiveTab);

                ActiveTab.IsActive = false;
            }

            Tabs.Add(tab);
            tab.IsActive = true;
            ActiveTab = tab;

            // Opened always reports PreviousTab as null, even when another tab was active before.
            TabChanged?.Invoke(this, new TabChangedEventArgs
            {
                PreviousTab = null,
                CurrentTab = tab,
                Reason = TabChangeReason.Opened
            });

            if (OnAfterTabSwitch != null)
                await OnAfterTabSwitch(tab);

            return tab;
        }

        /// <summary>
        /// 指定タブをアクティブにする
        /// </summary>
        public async Task SwitchToTabAsync(T tab)
        {
            // Switching to the tab that is already active does nothing: no hooks and no event.
            if (tab == ActiveTab) return;

            // 前のタブの非アクティブ化
            var previous = ActiveTab;
            if (previous != null)
            {
                if (OnBeforeTabSwitch != null)
                    await OnBeforeTabSwitch(previous);

                previous.IsActive = false;
            }

            // 新しいタブをアクティブにする
            tab.IsActive = true;
            ActiveTab = tab;

            TabChanged?.Invoke(this, new TabChangedEventArgs
            {
                PreviousTab = previous,
                CurrentTab = tab,
                Reason = TabChangeReason.Switched
            });

            if (OnAfterTabSwitch != null)
                await OnAfterTabSwitch(tab);
        }

        /// <summary>
        /// 指定タブを閉じる
        /// アクティブタブを閉じた場合は隣のタブに自動切替する
        /// </summary>
        public async Task CloseTabAsync(T tab)
        {
            var index = Tabs.IndexOf(tab);
            // A tab that is not in Tabs is ignored, and OnBeforeTabClose is not called for it.
            if (index < 0) return;

            if (OnBeforeTabClose != null)
                await OnBeforeTabClose(tab);

            if (tab == ActiveTab)
            {
                // アクティブタブを閉じる場合は先に次のアクティブを決める
                Tabs.Remove(tab);
                // The closed tab is still ActiveTab at this point. SwitchToTabAsync below
                // therefore passes it to OnBeforeTabSwitch and reports it as PreviousTab in its
                // Switched event.
                tab.IsActive = false;

                if (Tabs.Count > 0)
                {
                    // The tab that takes the closed tab's position becomes active, or the new last
                    // tab. For example, with [A,B,C], closing B (index 1) leaves [A,C] and picks
                    // min(1,1)=1, which is C. Closing C (index 2) leaves [A,B] and picks
                    // min(2,1)=1, which is B.
                    var nextIndex = Math.Max(0, Math.Min(index, Tabs.Count - 1));
                    var nextTab = Tabs.ElementAtOrDefault(nextIndex);
                    if (nextTab != null)
                        await SwitchToTabAsync(nextTab);
                }
                else
                {
                    ActiveTab = null;
                }
            }
            else
            {
                Tabs.Remove(tab);
            }

            // Closed is raised after any Switched event from the close. CurrentTab is whatever is
            // active by then, or null if no tabs remain.
            TabChanged?.Invoke(this, new TabChangedEventArgs
            {
                PreviousTab = tab,
                CurrentTab = ActiveTab,
                Reason = TabChangeReason.Closed
            });
        }

        /// <summary>
        /// プロジェクトを閉じる
        /// アクティブタブが IsProjectFile = true の場合に
        /// 同じプロジェクトの全タブを閉じる
        /// </summary>
        public async Task CloseProjectAsync()
        {
            if (ActiveTab == null || !ActiveTab.IsProjectFile)
                return;

            // The project is identified by the active tab's ProjectPath. Tabs from the same
            // project match it without regard to case.
            var projectPath = ActiveTab.ProjectPath;

            // プロジェクトに属するタブを収集して閉じる
            var projectTabs = Tabs
                .Where(t => string.Equals(t.ProjectPath, projectPath, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // A copy of the list is iterated because CloseTabAsync removes from Tabs. Each close
            // fires its own hooks and events, and ProjectClosed follows after all of them.
            foreach (var tab in projectTabs)
            {
                await CloseTabAsync(tab);
            }

            TabChanged?.Invoke(this, new TabChangedEventArgs
            {
                PreviousTab = null,
                CurrentTab = ActiveTab,
                Reason = TabChangeReason.ProjectClosed
            });
        }

        /// <summary>現在のファイル数でプランの上限を超えているか判定する</summary>
        public bool CanAddMoreFiles(int currentFileCount)
        {
            // With no plan callback, no limit applies.
            if (_getCurrentPlan == null)
                return true;  // プラン情報が取れない場合は制限しない

            var plan = _getCurrentPlan();
            // FREE allows a new file only while none are open. For example, a count of 0 gives
            // true, and a count of 1 gives false.
            if (string.Equals(plan, "FREE", StringComparison.OrdinalIgnoreCase))
                return currentFileCount < 1;

            return true;  // Standard / Professional は無制限
        }

        /// <summary>複数ファイル機能が使えるプランか判定する</summary>
        public bool IsMultiFileEnabled()
        {
            if (_getCurrentPlan == null)
                return true;

            // Any plan name other than FREE, compared without regard to case, enables multi-file
            // use, including null or unknown names.
            return !string.Equals(_getCurrentPlan(), "FREE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>FilePath でタブを検索する</summary>
        public T FindTabByFilePath(string filePath)
            => Tabs.FirstOrDefault(t => string.Equals(t.FilePath, filePath, StringComparison.OrdinalIgnoreCase));

        /// <summary>ProjectPath でタブを検索する</summary>
        public T FindTabByProjectPath(string projectPath)
            => Tabs.FirstOrDefault(t => string.Equals(t.ProjectPath, projectPath, StringComparison.OrdinalIgnoreCase));

        /// <summary>ProjectPath + ProjectFileId でタブを検索する</summary>
        public T FindTabByProjectFileId(string projectPath, string fileId)
            => Tabs.FirstOrDefault(t =>
                string.Equals(t.ProjectPath, projectPath, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(t.ProjectFileId, fileId, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// ActiveTab が変わったときに呼ばれる仮想メソッド
        /// 派生クラスで必要に応じてオーバーライドする
        /// </summary>
        protected virtual void OnActiveTabChanged(T previous, T current) { }
    }
}
