using System.Collections.ObjectModel;
using System.ComponentModel;

namespace QuadeNo.UI.Reference
{
    /// <summary>
    /// 参考資料ツリーの 1 ノード（実在するファイルまたはフォルダ）。IsChecked は 3 状態で、
    /// フォルダをチェックすると子すべてに伝わり、親は子の状態から true / false / null（混在）になる。
    /// </summary>
    public class ReferenceTreeNode : INotifyPropertyChanged
    {
        private bool? _isChecked = false;

        public ReferenceTreeNode(string name, string fullPath, bool isFolder, ReferenceTreeNode? parent)
        {
            Name = name;
            FullPath = fullPath;
            IsFolder = isFolder;
            Parent = parent;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Name { get; }
        public bool IsFolder { get; }
        public string? FullPath { get; }
        public ReferenceTreeNode? Parent { get; }
        public ObservableCollection<ReferenceTreeNode> Children { get; } = [];

        public bool? IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;
                SetChecked(value, cascade: true);
                Parent?.UpdateFromChildren();
            }
        }

        /// <summary>子の状態から自分の状態を決める（全部 true / 全部 false / 混在は null）。</summary>
        internal void UpdateFromChildren()
        {
            if (Children.Count == 0) return;
            var state = Children.All(c => c.IsChecked == true) ? true
                : Children.All(c => c.IsChecked == false) ? false
                : (bool?)null;
            if (_isChecked == state) return;
            SetChecked(state, cascade: false);
            Parent?.UpdateFromChildren();
        }

        internal void SetChecked(bool? value, bool cascade)
        {
            _isChecked = value;
            if (cascade && value.HasValue)
                foreach (var child in Children) child.SetChecked(value, cascade: true);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }
}
