/*
 * Code-behind for a WPF control that shows a tree of reference files and folders and passes user
 * actions on to a ReferencePanelViewModel taken from DataContext. Toolbar buttons, context menu
 * items, the inline delete button and drag and drop (within the tree and from Explorer) all end in
 * calls on the view model. Opening a file, closing the panel and asking for help are raised as
 * events for the hosting Grid or Window to handle. UpdateEmptyState swaps the drop zone and the
 * tree by root node count; it runs after most add or remove actions and when the view model
 * reports IsProjectOpen or MaterialCountText changes. Three fields shared by the mouse and drag
 * handlers track a drag that starts inside the tree.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace QuadeNo.UI.Reference
{
    /// <summary>
    /// Reusable references panel. Can be hosted in a Grid (inline panel) or
    /// Window (floating panel). Same XAML, same ViewModel, same behavior.
    /// </summary>
    public partial class ReferencePanelView : System.Windows.Controls.UserControl
    {
        /// <summary>Raised when user double-clicks a file to open internally.</summary>
        public event EventHandler<ReferenceTreeNode>? OpenFileRequested;

        /// <summary>Raised when user wants to open file in its OS-associated app.</summary>
        public event EventHandler<ReferenceTreeNode>? OpenExternalRequested;

        /// <summary>Raised when the panel is closed via the close button.</summary>
        public event EventHandler? ClosePanelRequested;

        /// <summary>Raised when the user clicks the help icon in the panel header.</summary>
        public event EventHandler? HelpRequested;

        /// <summary>Gets or sets the panel title text.</summary>
        public string PanelTitle
        {
            // There is no backing field; the value is stored in the named XAML TextBlock, so it is
            // available only after InitializeComponent has run.
            get => TitleText.Text;
            set => TitleText.Text = value;
        }

        /// <summary>Gets or sets the empty state message.</summary>
        public string EmptyText
        {
            get => EmptyStateText.Text;
            set => EmptyStateText.Text = value;
        }

        /// <summary>Gets or sets the supported formats text.</summary>
        public string SupportedFormats
        {
            get => SupportedFormatsText.Text;
            set => SupportedFormatsText.Text = value;
        }

        /// <summary>Returns the currently selected node in the TreeView (for automation).</summary>
        public ReferenceTreeNode? GetSelectedNode() => MaterialTreeView.SelectedItem as ReferenceTreeNode;

        /// <summary>Triggers Add File dialog (for automation).</summary>
        public void TriggerAddFile() => AddFile_Click(this, new RoutedEventArgs());

        /// <summary>Triggers Add Folder dialog (for automation).</summary>
        public void TriggerAddFolder() => AddFolder_Click(this, new RoutedEventArgs());

        /// <summary>
        /// This is null whenever DataContext is not a ReferencePanelViewModel, and each handler
        /// checks it and returns quietly, so the panel does nothing until a view model is assigned.
        /// </summary>
        private ReferencePanelViewModel? VM => DataContext as ReferencePanelViewModel;

        public ReferencePanelView()
        {
            InitializeComponent();
            // Subscribing through DataContextChanged, rather than reading DataContext once,
            // rewires property notifications each time the view model is swapped.
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// The handler is detached from the old view model so that its PropertyChanged event stops
        /// holding this view and stops driving updates for a model no longer shown.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribe old
            if (e.OldValue is ReferencePanelViewModel oldVm)
                oldVm.PropertyChanged -= OnViewModelPropertyChanged;

            // Subscribe new
            if (e.NewValue is ReferencePanelViewModel newVm)
                newVm.PropertyChanged += OnViewModelPropertyChanged;

            // This also runs when the new value is null, but UpdateEmptyState then returns early
            // and leaves visibility as it was.
            UpdateEmptyState();
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only these two property names trigger a refresh; all other property changes are
            // ignored.
            if (e.PropertyName is nameof(ReferencePanelViewModel.IsProjectOpen)
                or nameof(ReferencePanelViewModel.MaterialCountText))
            {
                // Dispatcher.Invoke runs the visibility update on the UI thread whichever thread
                // raised PropertyChanged; if it is already the UI thread, the call runs
                // synchronously.
                Dispatcher.Invoke(UpdateEmptyState);
            }
        }

        private void HelpIcon_Click(object sender, RoutedEventArgs e)
        {
            HelpRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ClosePanel_Click(object sender, RoutedEventArgs e)
        {
            ClosePanelRequested?.Invoke(this, EventArgs.Empty);
        }

        // ══════════════════════════════════════════════════════════
        //  Toolbar operations
        // ══════════════════════════════════════════════════════════

        private void NewFolder_Click(object sender, RoutedEventArgs e)
        {
            if (VM == null) return;
            // This is called before the prompt, so the references directory is created even if the
            // user then cancels.
            VM.EnsureReferencesDirectory();
            var name = ShowInputBox("New Folder", "");
            // Cancel returns null, and ShowInputBox trims the text, so both a cancel and an
            // all-space name stop here.
            if (string.IsNullOrWhiteSpace(name)) return;
            // A null parent places the folder at root level.
            VM.CreateFolder(null, name);
            UpdateEmptyState();
        }

        /// <summary>
        /// async void is required by the event handler signature; UpdateEmptyState runs only after
        /// the awaited add finishes, back on the UI thread.
        /// </summary>
        private async void AddFile_Click(object sender, RoutedEventArgs e)
        {
            if (VM == null) return;
            VM.EnsureReferencesDirectory();

            // The first filter entry is the default; choosing "All files" lets unsupported types
            // through to AddFilesAsync.
            var dlg = new OpenFileDialog
            {
                Filter = "All supported files|*.xlsx;*.xlsm;*.docx;*.pptx;*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.gif|" +
                         "All files|*.*",
                Title = "Add Reference Files",
                Multiselect = true
            };
            // ShowDialog returns bool?, so comparing with true treats a cancel (false) the same as
            // null. Passing the owner window makes the dialog modal to the host.
            if (dlg.ShowDialog(Window.GetWindow(this)) == true)
            {
                await VM.AddFilesAsync(null, dlg.FileNames);
                UpdateEmptyState();
            }
        }

        private async void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            if (VM == null) return;
            VM.EnsureReferencesDirectory();
            var dlg = new OpenFolderDialog { Title = "Add Reference Folder" };
            if (dlg.ShowDialog(Window.GetWindow(this)) == true)
            {
                await VM.AddFolderAsync(null, dlg.FolderName);
                UpdateEmptyState();
            }
        }

        // ══════════════════════════════════════════════════════════
        //  Context menu actions
        // ══════════════════════════════════════════════════════════

        private void ContextNewFolder_Click(object sender, RoutedEventArgs e)
        {
            // The node comes from the context menu rather than from the tree selection, so
            // right-clicking a row that is not selected still acts on that row.
            var node = GetNodeFromContext(sender);
            // Folder-only commands ignore file nodes.
            if (node == null || !node.IsFolder || VM == null) return;
            var name = ShowInputBox("New Folder", "");
            if (string.IsNullOrWhiteSpace(name)) return;
            // Unlike the toolbar version, this neither ensures the directory nor refreshes the
            // empty state, since an existing folder node already means the tree is non-empty.
            VM.CreateFolder(node, name);
        }

        private async void ContextAddFile_Click(object sender, RoutedEventArgs e)
        {
            var node = GetNodeFromContext(sender);
            if (node == null || !node.IsFolder || VM == null) return;

            var dlg = new OpenFileDialog
            {
                Filter = "All supported files|*.xlsx;*.xlsm;*.docx;*.pptx;*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.gif|" +
                         "All files|*.*",
                Title = "Add Reference Files",
                Multiselect = true
            };
            // The chosen files are added under the right-clicked folder instead of at root.
            if (dlg.ShowDialog(Window.GetWindow(this)) == true)
                await VM.AddFilesAsync(node, dlg.FileNames);
        }

        private async void ContextAddFolder_Click(object sender, RoutedEventArgs e)
        {
            var node = GetNodeFromContext(sender);
            if (node == null || !node.IsFolder || VM == null) return;
            var dlg = new OpenFolderDialog { Title = "Add Reference Folder" };
            if (dlg.ShowDialog(Window.GetWindow(this)) == true)
                await VM.AddFolderAsync(node, dlg.FolderName);
        }

        private void ContextOpen_Click(object sender, RoutedEventArgs e)
        {
            var node = GetNodeFromContext(sender);
            // Open commands apply only to file nodes; folders ignore them.
            if (node != null && !node.IsFolder)
                OpenFileInternal(node);
        }

        private void ContextOpenExternal_Click(object sender, RoutedEventArgs e)
        {
            var node = GetNodeFromContext(sender);
            if (node != null && !node.IsFolder)
                OpenFileExternal(node);
        }

        private void ContextRename_Click(object sender, RoutedEventArgs e)
        {
            var node = GetNodeFromContext(sender);
            if (node == null || VM == null) return;
            var newName = ShowInputBox("Rename", node.Name);
            // An unchanged name makes no rename call. The comparison is case-sensitive, so "Notes"
            // to "notes" is passed on.
            if (string.IsNullOrWhiteSpace(newName) || newName == node.Name) return;
            VM.RenameNode(node, newName);
        }

        private void ContextDelete_Click(object sender, RoutedEventArgs e)
        {
            var node = GetNodeFromContext(sender);
            if (node == null || VM == null) return;
            // Only Yes proceeds; No or closing the box leaves the node in place.
            if (MessageBox.Show($"Delete \"{node.Name}\"?", "",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // The empty state is refreshed so that deleting the last root node brings back the
            // drop zone.
            VM.DeleteNode(node);
            UpdateEmptyState();
        }

        /// <summary>Inline Del button on each tree row.</summary>
        private void InlineDelete_Click(object sender, RoutedEventArgs e)
        {
            // The node is the button's DataContext, which inside a row template is that row's
            // ReferenceTreeNode; the pattern also binds fe and node for the checks that follow.
            if (sender is not FrameworkElement fe || fe.DataContext is not ReferenceTreeNode node
                || VM == null) return;
            if (MessageBox.Show($"Delete \"{node.Name}\"?", "",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            VM.DeleteNode(node);
            UpdateEmptyState();
        }

        // ══════════════════════════════════════════════════════════
        //  Drag & drop in TreeView — move items between folders
        // ══════════════════════════════════════════════════════════

        private Point _treeDragStart;
        /// <summary>
        /// _treeDragStarting is armed on mouse down and cleared once a drag begins, so one press
        /// starts at most one drag. _draggedNode is set only while DoDragDrop runs, so DragOver can
        /// refuse a drop of a node onto itself.
        /// </summary>
        private bool _treeDragStarting;
        private ReferenceTreeNode? _draggedNode;

        private void TreeItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The position is taken relative to the tree so it can be compared with positions read
            // in PreviewMouseMove.
            _treeDragStart = e.GetPosition(MaterialTreeView);
            _treeDragStarting = true;
        }

        private void TreeItem_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_treeDragStarting || e.LeftButton != MouseButtonState.Pressed) return;
            var diff = e.GetPosition(MaterialTreeView) - _treeDragStart;
            // A drag begins once movement reaches the system threshold on either axis; if both
            // thresholds were 4, a move of (3, 5) would start one because Y reaches 4.
            if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance) return;

            _treeDragStarting = false;
            // The dragged item is the tree's current selection, not necessarily the row under the
            // press; with nothing selected no drag starts, and the flag stays cleared until the
            // next press.
            if (MaterialTreeView.SelectedItem is not ReferenceTreeNode node) return;

            _draggedNode = node;
            // This custom format name must match the string checked in TreeItem_DragOver and
            // TreeItem_Drop.
            var data = new DataObject("ReferenceTreeNode", node);
            // DoDragDrop blocks until the drop or cancel completes, so _draggedNode is set for the
            // whole operation and cleared right after it.
            DragDrop.DoDragDrop(MaterialTreeView, data, DragDropEffects.Move);
            _draggedNode = null;
        }

        private void TreeItem_DragOver(object sender, DragEventArgs e)
        {
            // The event is marked handled and refused by default; only the cases below enable
            // Move.
            e.Handled = true;
            e.Effects = DragDropEffects.None;
            if (!e.Data.GetDataPresent("ReferenceTreeNode")) return;

            // A null target means the pointer is not over any tree row.
            var target = GetTreeNodeFromEvent(e);
            if (target == null)
            {
                // Dropping on empty area = move to root
                e.Effects = DragDropEffects.Move;
                return;
            }
            // Allow drop on folders only
            // Don't allow dropping a node onto itself
            if (target.IsFolder && target != _draggedNode)
                e.Effects = DragDropEffects.Move;
        }

        private void TreeItem_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            if (!e.Data.GetDataPresent("ReferenceTreeNode")) return;
            // The as cast gives null if the data under this format is some other type.
            var draggedNode = e.Data.GetData("ReferenceTreeNode") as ReferenceTreeNode;
            if (draggedNode == null) return;
            if (VM == null) return;
            var target = GetTreeNodeFromEvent(e);
            // Drop target is null → move to root level (Parent = null)
            // If target is a folder → move into that folder
            // If target is a file → move into the file's parent folder
            var targetFolder = target == null ? null : (target.IsFolder ? target : target.Parent);
            VM.MoveNode(draggedNode, targetFolder);
        }

        private static ReferenceTreeNode? GetTreeNodeFromEvent(DragEventArgs e)
        {
            // OriginalSource is the innermost element hit, such as a TextBlock inside the row
            // template.
            var src = e.OriginalSource as DependencyObject;
            if (src == null) return null;

            // Walk up the visual tree to find the TreeViewItem that owns this node
            var dep = src;
            // The walk stops at the first TreeViewItem, so a nested row resolves to itself rather
            // than to its parent row.
            while (dep != null && dep is not TreeViewItem)
                dep = VisualTreeHelper.GetParent(dep);

            // TreeViewItem.DataContext is the actual ReferenceTreeNode bound from the ViewModel.
            return (dep as TreeViewItem)?.DataContext as ReferenceTreeNode;
        }

        // ══════════════════════════════════════════════════════════
        //  Drag & drop — drop from Explorer onto the panel
        // ══════════════════════════════════════════════════════════

        private async void OnReferenceDrop(object sender, DragEventArgs e)
        {
            // Marking the event handled first keeps it from bubbling to the host, even on the
            // early returns.
            e.Handled = true;
            // An exception leaving an async void handler would be rethrown on the dispatcher, so
            // the whole body sits inside the try.
            try
            {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // The FileDrop payload is a string array of full paths; an empty array ends the
            // handler.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
            if (VM == null) return;
            VM.EnsureReferencesDirectory();

            // Separate directories and files
            var folderPaths = paths.Where(Directory.Exists).ToArray();
            // Any path that is not an existing directory, including one that no longer exists, is
            // treated as a file.
            var filePaths = paths.Where(p => !Directory.Exists(p)).ToArray();

            // Add folders
            foreach (var folderPath in folderPaths)
                await VM.AddFolderAsync(null, folderPath);

            // Add files
            if (filePaths.Length > 0)
                await VM.AddFilesAsync(null, filePaths);

            UpdateEmptyState();
            }
            catch { /* non-fatal drag-drop handler — never propagate */ }
        }

        private void OnReferenceDragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
            try
            {
            // Without file data or a view model, the cursor shows that no drop is allowed.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop) || VM == null)
            {
                e.Effects = DragDropEffects.None;
                return;
            }
            // Copy is offered if any single path is a directory or a supported file; the drop then
            // passes on every path, unsupported ones included.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths &&
                paths.Any(p => Directory.Exists(p) || VM.Parser.IsSupportedFile(p)))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
            }
            catch { e.Effects = DragDropEffects.None; }
        }

        // ══════════════════════════════════════════════════════════
        //  Double-click: open file
        // ══════════════════════════════════════════════════════════

        private void MaterialTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The selected item is used, so a double-click anywhere in the tree acts on whatever
            // row is selected.
            if (MaterialTreeView.SelectedItem is ReferenceTreeNode node)
            {
                if (!node.IsFolder)
                    OpenFileInternal(node);
            }
        }

        private void CheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // No sender or state is passed on; the view model is only told that some check box
            // changed.
            VM?.NotifyCheckedChanged();
        }

        // ══════════════════════════════════════════════════════════
        //  Expand/Collapse all tree nodes
        // ══════════════════════════════════════════════════════════

        private void ExpandAll_Click(object sender, RoutedEventArgs e)
        {
            SetAllTreeItemsExpanded(MaterialTreeView, true);
        }

        private void CollapseAll_Click(object sender, RoutedEventArgs e)
        {
            SetAllTreeItemsExpanded(MaterialTreeView, false);
        }

        private static void SetAllTreeItemsExpanded(ItemsControl container, bool isExpanded)
        {
            foreach (var item in container.Items)
            {
                // Items with no generated container are skipped along with their descendants;
                // children of a node just expanded in this pass may not have containers yet, and
                // the recursion then finds none.
                if (container.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem tvi)
                {
                    tvi.IsExpanded = isExpanded;
                    SetAllTreeItemsExpanded(tvi, isExpanded);
                }
            }
        }

        // ══════════════════════════════════════════════════════════
        //  Filter / search
        // ══════════════════════════════════════════════════════════

        private void FilterBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The text is trimmed, and a null text becomes an empty filter.
            VM?.ApplyFilter(FilterBox.Text?.Trim() ?? "");
        }

        private void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            // Setting Text raises TextChanged, which already applies an empty filter; the explicit
            // call applies it once more.
            FilterBox.Text = "";
            VM?.ApplyFilter("");
        }

        // ══════════════════════════════════════════════════════════
        //  Open operations
        // ══════════════════════════════════════════════════════════

        private void OpenFileInternal(ReferenceTreeNode node)
        {
            // A node with no path, or whose file is missing from disk, raises no event and shows
            // no message; the external open below checks the same way.
            if (node.FullPath == null || !File.Exists(node.FullPath)) return;
            OpenFileRequested?.Invoke(this, node);
        }

        private void OpenFileExternal(ReferenceTreeNode node)
        {
            if (node.FullPath == null || !File.Exists(node.FullPath)) return;
            OpenExternalRequested?.Invoke(this, node);
        }

        // ══════════════════════════════════════════════════════════
        //  Empty state
        // ══════════════════════════════════════════════════════════

        public void UpdateEmptyState()
        {
            if (VM == null) return;
            // Only root nodes are counted, and the drop zone and tree are never visible at the
            // same time.
            bool hasItems = VM.RootNodes.Count > 0;
            DropZone.Visibility = hasItems ? Visibility.Collapsed : Visibility.Visible;
            MaterialTreeView.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;
        }

        // ══════════════════════════════════════════════════════════
        //  Context node lookup / input box
        // ══════════════════════════════════════════════════════════

        private ReferenceTreeNode? GetNodeFromContext(object sender)
        {
            // Walk up from the MenuItem to its enclosing ContextMenu, then PlacementTarget
            // is the element inside the TreeViewItem that owns this node.
            if (sender is not MenuItem mi) return null;
            // The logical tree is walked because a ContextMenu lives in its own popup outside the
            // row's visual tree; the logical parents of a MenuItem lead to its ContextMenu.
            DependencyObject? dep = mi;
            ContextMenu? cm = null;
            while (dep != null)
            {
                if (dep is ContextMenu ctx) { cm = ctx; break; }
                dep = LogicalTreeHelper.GetParent(dep);
            }
            // Without a placement target there is no row to resolve, so no node is returned.
            if (cm?.PlacementTarget == null) return null;
            // PlacementTarget is a visual element (typically the TreeViewItem header).
            // Walk its visual ancestors to find a TreeViewItem and return its node.
            DependencyObject? target = cm.PlacementTarget;
            while (target != null)
            {
                // The first TreeViewItem found is the innermost row that encloses the placement
                // target.
                if (target is TreeViewItem tvi) return tvi.DataContext as ReferenceTreeNode;
                target = VisualTreeHelper.GetParent(target);
            }
            return null;
        }

        /// <summary>
        /// A modal text prompt built in code: it returns the trimmed text on OK, or null on Cancel
        /// or when the window is closed.
        /// </summary>
        private string? ShowInputBox(string prompt, string defaultValue = "")
        {
            var dlg = new Window
            {
                Title = prompt,
                Width = 350,
                Height = 150,
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            var sp = new StackPanel { Margin = new Thickness(16) };
            var tb = new TextBox { Text = defaultValue, Margin = new Thickness(0, 0, 0, 12) };
            // The default text is selected so that, once the box has focus, typing replaces it, as
            // when renaming.
            tb.SelectAll();
            sp.Children.Add(new TextBlock { Text = prompt, Margin = new Thickness(0, 0, 0, 8) });
            sp.Children.Add(tb);
            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // IsDefault lets Enter press OK; IsCancel on the Cancel button lets Escape close the
            // window with a false result, without a handler.
            var okBtn = new Button { Content = "OK", Width = 80, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var cancelBtn = new Button { Content = "Cancel", Width = 80, IsCancel = true };
            // Setting DialogResult closes the window and makes ShowDialog return true.
            okBtn.Click += (_, _) => { dlg.DialogResult = true; };
            btnPanel.Children.Add(okBtn);
            btnPanel.Children.Add(cancelBtn);
            sp.Children.Add(btnPanel);
            dlg.Content = sp;
            return dlg.ShowDialog() == true ? tb.Text.Trim() : null;
        }
    }
}
