/*
 * A modal WPF window that lists the artifacts held by an ArtifactManager, lets the user filter
 * them by keyword, open one with a double-click, delete the selected ones, or open the storage
 * folder. The constructor builds the whole control tree in code and then loads the list, so every
 * control field is set before any filtering runs. RefreshList pulls a fresh array from the manager
 * into _allEntries, and ApplyFilter rebuilds the ListBox from that cached array whenever the
 * search text changes. Each ListBoxItem carries its ArtifactEntry in Tag, which the double-click
 * and delete handlers read back. UI text comes from L, which picks Japanese or English by locale.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuadeNo.AI.Artifact;

/// <summary>
/// 成果物一覧ダイアログ。
/// ArtifactManager の一覧を表示し、検索・プレビュー・管理機能を提供する。
/// </summary>
public class ArtifactListDialog : Window
{
    /// <summary>
    /// The manager is the only source of entries and the only way the dialog opens or deletes them.
    /// </summary>
    private readonly ArtifactManager _manager;
    private readonly string _locale;
    /// <summary>
    /// Control fields are assigned in BuildContent; the null-forgiving initializers rely on the
    /// constructor calling BuildContent before RefreshList.
    /// </summary>
    private ListBox _listBox = null!;
    private TextBox _searchBox = null!;
    private TextBlock _emptyLabel = null!;
    private TextBlock _countLabel = null!;
    private Button _deleteButton = null!;
    /// <summary>
    /// Unfiltered snapshot from the last RefreshList; ApplyFilter filters this cache without asking
    /// the manager again, and it starts empty so ApplyFilter never sees null.
    /// </summary>
    private ArtifactEntry[] _allEntries = [];

    // Warm Minimalism configuration
    private static readonly SolidColorBrush s_bgBrush = B("#FAF8F5");
    /// <summary>
    /// The brushes are static and frozen by B, so every dialog instance shares the same immutable
    /// objects.
    /// </summary>
    private static readonly SolidColorBrush s_cardBrush = B("#FFFFFF");
    private static readonly SolidColorBrush s_primaryBrush = B("#B8942F");
    private static readonly SolidColorBrush s_borderBrush = B("#E7E2DA");
    private static readonly SolidColorBrush s_textPrimary = B("#1C1917");
    private static readonly SolidColorBrush s_textSecondary = B("#57534E");
    private static readonly SolidColorBrush s_textTertiary = B("#A8A29E");
    private static readonly SolidColorBrush s_errorBrush = B("#DC2626");
    private static readonly SolidColorBrush s_linkBrush = B("#1976D2");
    private static readonly SolidColorBrush s_linkBgBrush = B("#F0F7FF");

    /// <summary>
    /// Private so callers go through Show.
    /// </summary>
    private ArtifactListDialog(ArtifactManager manager, string locale)
    {
        _manager = manager;
        _locale = locale;

        Title = L("Artifact_Title", "成果物一覧", "Artifacts");
        Width = 620;
        Height = 480;
        MinWidth = 480;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.CanResize;
        Background = s_bgBrush;
        FontFamily = new FontFamily("Yu Gothic UI, Meiryo, Segoe UI");

        // BuildContent must run first because RefreshList writes to _listBox, _emptyLabel,
        // _countLabel and _deleteButton.
        Content = BuildContent();
        RefreshList();
    }

    /// <summary>
    /// Blocks until the window closes because ShowDialog is modal; without an owner, CenterOwner
    /// has no window to centre on.
    /// </summary>
    public static void Show(ArtifactManager manager, Window? owner = null,
        string locale = "ja")
    {
        var dlg = new ArtifactListDialog(manager, locale);
        if (owner != null) dlg.Owner = owner;
        dlg.ShowDialog();
    }

    /// <summary>
    /// Lays out five grid rows (header, search, list, hint, buttons); only the list row is
    /// star-sized, so it takes all the height the window gains on resize.
    /// </summary>
    private UIElement BuildContent()
    {
        var root = new Grid { Margin = new Thickness(16) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // ヘッダー
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 検索
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // リスト
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // ヒント
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // ボタン

        // ヘッダー
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var titleLabel = new TextBlock
        {
            Text = L("Artifact_Title", "成果物一覧", "Artifacts"),
            FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = s_primaryBrush, VerticalAlignment = VerticalAlignment.Center,
        };
        _countLabel = new TextBlock
        {
            FontSize = 11, Foreground = s_textTertiary,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        var titleStack = new StackPanel { Orientation = Orientation.Horizontal };
        titleStack.Children.Add(titleLabel);
        titleStack.Children.Add(_countLabel);

        // 保存フォルダを開くボタン
        var openFolderBtn = MakeButton("\uE838", "Segoe MDL2 Assets", 13,
            L("Artifact_OpenFolder", "保存フォルダを開く", "Open folder"));
        openFolderBtn.Click += (_, _) => _manager.OpenFolder();
        // In a DockPanel, docked children must be added before the last child, which fills what is
        // left; adding the button first lets titleStack take the remaining width.
        DockPanel.SetDock(openFolderBtn, Dock.Right);

        header.Children.Add(openFolderBtn);
        header.Children.Add(titleStack);
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        // 検索バー
        var searchBorder = new Border
        {
            Background = s_cardBrush, BorderBrush = s_borderBrush,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 0, 8),
        };
        // The icon docks left by default and the search box, added last, fills the rest of the
        // row.
        var searchPanel = new DockPanel();
        var searchIcon = new TextBlock
        {
            Text = "\uE721", FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 12, Foreground = s_textTertiary, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 6, 0),
        };
        _searchBox = new TextBox
        {
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            FontSize = 12, Foreground = s_textPrimary, VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Yu Gothic UI, Meiryo, Segoe UI"),
        };
        // Every keystroke rebuilds the whole list through ApplyFilter.
        _searchBox.TextChanged += OnSearchTextChanged;
        searchPanel.Children.Add(searchIcon);
        searchPanel.Children.Add(_searchBox);
        searchBorder.Child = searchPanel;
        Grid.SetRow(searchBorder, 1);
        root.Children.Add(searchBorder);

        // リスト本体
        var listPanel = new Grid();
        // Extended selection allows Ctrl and Shift multi-select, which OnSelectionChanged and
        // OnDeleteClick count on.
        _listBox = new ListBox
        {
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Padding = new Thickness(0),
            SelectionMode = SelectionMode.Extended,
        };
        _listBox.SelectionChanged += OnSelectionChanged;
        _listBox.MouseDoubleClick += OnListDoubleClick;
        listPanel.Children.Add(_listBox);

        // 空表示
        _emptyLabel = new TextBlock
        {
            Text = L("Artifact_Empty", "まだ成果物がありません。\nAI にレポートやグラフの作成を依頼すると、ここに表示されます。", "No artifacts yet.\nAsk AI to create reports or charts, and they will appear here."),
            FontSize = 12, Foreground = s_textTertiary,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        // The label shares the grid cell with the ListBox and sits on top of it; ApplyFilter shows
        // it only when nothing matches.
        listPanel.Children.Add(_emptyLabel);

        Border listBorder = new()
        {
            Background = s_cardBrush,
            BorderBrush = s_borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(4),
            Child = listPanel,
        };
        Grid.SetRow(listBorder, 2);
        root.Children.Add(listBorder);

        // ヒント
        var hint = new TextBlock
        {
            Text = L("Artifact_Hint", "ダブルクリックで開く", "Double-click to open"),
            FontSize = 10, Foreground = s_textTertiary, Margin = new Thickness(2, 4, 0, 0),
        };
        Grid.SetRow(hint, 3);
        root.Children.Add(hint);

        // 下部ボタン
        var btnPanel = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };

        var rightBtns = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        // rightBtns is added before closeBtn so that it keeps the right edge of the DockPanel.
        DockPanel.SetDock(rightBtns, Dock.Right);

        _deleteButton = MakeActionButton(
            L("Artifact_Delete", "削除", "Delete"), s_errorBrush, System.Windows.Media.Brushes.White);
        // Disabled until OnSelectionChanged sees at least one selected item.
        _deleteButton.IsEnabled = false;
        _deleteButton.Click += OnDeleteClick;
        rightBtns.Children.Add(_deleteButton);

        var closeBtn = MakeActionButton(
            L("Artifact_Close", "閉じる", "Close"), s_borderBrush, s_textPrimary);
        closeBtn.Click += (_, _) => Close();

        btnPanel.Children.Add(rightBtns);
        btnPanel.Children.Add(closeBtn);
        Grid.SetRow(btnPanel, 4);
        root.Children.Add(btnPanel);

        return root;
    }

    // ── 一覧更新 ──

    private void RefreshList()
    {
        // Reloads from the manager; called at start and after deletions so removed entries
        // disappear.
        _allEntries = _manager.GetAll();
        ApplyFilter();
    }

    /// <summary>
    /// Rebuilds every ListBoxItem from _allEntries rather than hiding items, so selection is lost
    /// on each call.
    /// </summary>
    private void ApplyFilter()
    {
        _listBox.Items.Clear();
        // Trimming means a keyword of only spaces counts as empty and shows every entry.
        string keyword = _searchBox?.Text?.Trim() ?? "";

        // An entry matches if its title, prompt, model or type name contains the keyword, ignoring
        // case; null text fields simply fail to match. For example, the keyword "chart" matches an
        // entry whose type name is Chart even when its title does not contain the word.
        var filtered = string.IsNullOrEmpty(keyword)
            ? _allEntries
            : _allEntries.Where(e =>
                (e.Title?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (e.Prompt?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (e.Model?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false) ||
                e.Type.ToString().Contains(keyword, StringComparison.OrdinalIgnoreCase)
            ).ToArray();

        foreach (var entry in filtered)
            _listBox.Items.Add(BuildListItem(entry));

        // Based on the filtered count, so the same label covers both "no artifacts at all" and "no
        // match".
        _emptyLabel.Visibility = filtered.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Blank when there are no entries at all; with a keyword it shows matches over total, e.g.
        // 3 of 10 gives "(3/10 items)"; otherwise it shows just the total, e.g. "(10 items)".
        if (_allEntries.Length == 0)
            _countLabel.Text = "";
        else if (!string.IsNullOrEmpty(keyword))
            _countLabel.Text = $"({filtered.Length}/{_allEntries.Length} {L("Artifact_Items", "件", "items")})";
        else
            _countLabel.Text = $"({_allEntries.Length} {L("Artifact_Items", "件", "items")})";

        // The rebuilt list has no selection, so deletion is turned off until the user selects
        // again.
        _deleteButton.IsEnabled = false;
    }

    // ── リストアイテムの構築 ──

    private ListBoxItem BuildListItem(ArtifactEntry entry)
    {
        string icon = ArtifactParser.GetTypeIcon(entry.Type);
        string sizeStr = FormatSize(entry.FileSizeBytes);
        // In a custom format the "/" is the current culture's date separator, so the text can vary
        // by system culture.
        string dateStr = entry.CreatedAt.ToString("yyyy/MM/dd HH:mm");

        var trailPanel = new DockPanel();

        // アイコン
        var iconText = new TextBlock
        {
            Text = icon, FontSize = 20,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };

        // タイプバッジ
        var typeBadge = new Border
        {
            Background = s_linkBgBrush, CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 1, 5, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
            Child = new TextBlock
            {
                Text = entry.Type.ToString().ToUpperInvariant(),
                FontSize = 9, Foreground = s_linkBrush,
                FontWeight = FontWeights.SemiBold,
            },
        };
        // The badge docks right and is added before the title, so the title fills the rest of the
        // width and is cut with an ellipsis instead of pushing the badge out.
        DockPanel.SetDock(typeBadge, Dock.Right);

        var titleText = new TextBlock
        {
            Text = entry.Title, FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = s_textPrimary,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        trailPanel.Children.Add(typeBadge);
        trailPanel.Children.Add(titleText);

        // メタ情報行（日付・サイズ・AIモデル）
        var metaPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 3, 0, 0),
        };
        metaPanel.Children.Add(MakeMetaText(dateStr));
        metaPanel.Children.Add(MakeMetaSeparator());
        metaPanel.Children.Add(MakeMetaText(sizeStr));
        if (!string.IsNullOrEmpty(entry.Model))
        {
            metaPanel.Children.Add(MakeMetaSeparator());
            metaPanel.Children.Add(MakeMetaText(entry.Model));
        }

        // プロンプト（存在する場合のみ）
        StackPanel? promptPanel = null;
        if (!string.IsNullOrEmpty(entry.Prompt))
        {
            promptPanel = new StackPanel { Margin = new Thickness(0, 2, 0, 0) };
            promptPanel.Children.Add(new TextBlock
            {
                Text = entry.Prompt, FontSize = 10,
                Foreground = s_textTertiary, TextTrimming = TextTrimming.CharacterEllipsis,
                FontStyle = FontStyles.Italic,
            });
        }

        // タイトル＋メタ＋プロンプト（縦方向の積み上げ）
        var textPanel = new StackPanel();
        textPanel.Children.Add(trailPanel);
        textPanel.Children.Add(metaPanel);
        if (promptPanel is not null)
            textPanel.Children.Add(promptPanel);

        // Column 0 is sized to the icon, and column 1 takes all remaining width so the text
        // trimming has a fixed limit to work against.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(iconText, 0);
        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(iconText);
        grid.Children.Add(textPanel);

        // Tag holds the entry itself; OnListDoubleClick and OnDeleteClick read it back from here.
        var item = new ListBoxItem
        {
            Content = grid,
            Tag = entry,
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 1, 0, 1),
            Cursor = System.Windows.Input.Cursors.Hand,
            BorderBrush = s_borderBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
        };

        return item;
    }

    // ── イベントハンドラ ──

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        => ApplyFilter();

    /// <summary>
    /// Relabels the button with the count when more than one item is selected, e.g. three items
    /// give "Delete (3)" or "削除 (3件)".
    /// </summary>
    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        int count = _listBox.SelectedItems.Count;
        _deleteButton.IsEnabled = count > 0;
        if (count > 1)
            _deleteButton.Content = L("Artifact_DeleteN", $"削除 ({count}件)", $"Delete ({count})");
        else
            _deleteButton.Content = L("Artifact_Delete", "削除", "Delete");
    }

    /// <summary>
    /// Acts on SelectedItem rather than on the clicked element, and does nothing when no item is
    /// selected or its Tag is not an entry.
    /// </summary>
    private void OnListDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_listBox.SelectedItem is ListBoxItem item &&
            item.Tag is ArtifactEntry entry)
        {
            _manager.OpenInBrowser(entry.Id);
        }
    }

    /// <summary>
    /// Deletes only after a Yes in the confirmation box, then reloads the list from the manager.
    /// </summary>
    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        // Gathers the entries behind all selected items and drops any item whose Tag is not an
        // ArtifactEntry.
        var entries = _listBox.SelectedItems
            .OfType<ListBoxItem>()
            .Select(lbi => lbi.Tag as ArtifactEntry)
            .Where(c => c != null)
            .ToArray()!;

        if (entries.Length == 0) return;

        string message;
        if (entries.Length == 1)
            message = _locale == "ja"
                ? $"「{entries[0]!.Title}」を削除しますか？"
                : $"Delete \"{entries[0]!.Title}\"?";
        else
            message = _locale == "ja"
                ? $"{entries.Length} 件の成果物を削除しますか？"
                : $"Delete {entries.Length} artifacts?";

        // Owned by this window, so the box stays in front of the dialog; any answer other than Yes
        // cancels.
        var result = MessageBox.Show(this, message, Title,
            MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        // Deletes one entry at a time by Id; the list is reloaded only once, after the loop.
        foreach (var entry in entries)
            _manager.Delete(entry!.Id);
        RefreshList();
    }

    // ── ヘルパー ──

    private TextBlock MakeMetaText(string text) => new()
    {
        Text = text, FontSize = 10,
        Foreground = s_textSecondary,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Middle-dot divider placed between the date, size and model texts.
    /// </summary>
    private TextBlock MakeMetaSeparator() => new()
    {
        Text = " · ", FontSize = 10,
        Foreground = s_textTertiary,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>ボタンを作成する。</summary>
    private Button MakeButton(string icon, string fontFamily, double fontSize, string tooltip)
    {
        // A borderless, transparent icon button whose glyph comes from the given font; the tooltip
        // carries the only text.
        var btn = new Button
        {
            Content = new TextBlock
            {
                Text = icon,
                FontFamily = new FontFamily(fontFamily),
                FontSize = fontSize,
                Foreground = s_textSecondary,
            },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Padding = new Thickness(6, 4, 6, 4),
            ToolTip = tooltip,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return btn;
    }

    /// <summary>アクションボタンを作成する。</summary>
    private static Button MakeActionButton(string label, Brush background, Brush foreground)
    {
        // Builds a button whose look comes entirely from the custom template below, not from the
        // default button chrome.
        var btn = new Button
        {
            Padding = new Thickness(16, 6, 16, 6),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand,
            BorderThickness = new Thickness(0),
            FontFamily = new FontFamily("Yu Gothic UI, Meiryo, Segoe UI"),
        };

        // The template is a rounded Border with a centred ContentPresenter, so the background
        // brush is fixed on the Border and setting btn.Background later would not change it.
        var template = new ControlTemplate(typeof(Button));
        var bFactory = new FrameworkElementFactory(typeof(Border));
        bFactory.SetValue(Border.BackgroundProperty, background);
        bFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        bFactory.SetValue(Border.PaddingProperty, new Thickness(16, 6, 16, 6));
        var pFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        pFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        pFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bFactory.AppendChild(pFactory);
        template.VisualTree = bFactory;

        btn.Template = template;
        btn.Content = label;
        btn.Foreground = foreground;
        return btn;
    }

    /// <summary>
    /// Uses binary units with one decimal, e.g. 1023 gives "1023 B", 1536 gives "1.5 KB", and
    /// 5242880 gives "5.0 MB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024):F1} MB";
    }

    /// <summary>
    /// Returns the Japanese text only when the locale is exactly "ja" and the English text
    /// otherwise; the key plays no part in the choice.
    /// </summary>
    private string L(string key, string ja, string en)
    {
        return (_locale == "ja") ? ja : en;
    }

    /// <summary>
    /// Parses a "#RRGGBB" string; Freeze makes the brush read-only so it can be shared by all
    /// instances and threads.
    /// </summary>
    private static SolidColorBrush B(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
