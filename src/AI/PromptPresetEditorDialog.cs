/*
 * Shows a modal WPF form for creating, editing or customizing one prompt preset and returns the
 * edited preset through Result. The constructor builds the controls, then fills them from the
 * options: from an existing preset, or in customize mode from a source prompt's name, category and
 * text. OnSave checks that the name and prompt are not blank and builds a new UserPromptPreset.
 * That preset keeps the original identity and usage data only when editing outside customize mode.
 * The two character counters are refreshed from the text boxes' TextChanged events and once after
 * the initial values are loaded.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuadeNo.Theme;

namespace QuadeNo.AI;

/// <summary>プロンプトプリセット編集ダイアログ</summary>
public class PromptPresetEditorDialog : Window
{
    private readonly PromptPresetEditorOptions _options;
    private readonly InsightTheme _theme;
    /// <summary>
    /// True only when Locale is exactly "ja"; any other value, including null or "ja-JP", selects
    /// the English strings.
    /// </summary>
    private readonly bool _isJa;

    /// <summary>
    /// The control fields below stay null until BuildContent assigns them, so the code that uses
    /// them must run after it.
    /// </summary>
    private TextBox? _nameBox;
    private TextBox? _descriptionBox;
    private ComboBox? _categoryCombo;
    private TextBox? _authorBox;
    private TextBox? _systemPromptBox;
    private CheckBox? _isDefaultCheck;
    private TextBlock? _descCharCount;
    private TextBlock? _promptCharCount;

    /// <summary>編集結果のプリセット（保存時に設定）</summary>
    public UserPromptPreset? Result { get; private set; }

    public PromptPresetEditorDialog(PromptPresetEditorOptions options)
    {
        _options = options;
        _theme = options.Theme;
        _isJa = options.Locale == "ja";

        Title = GetTitle();
        Width = 560;
        Height = 620;
        MinWidth = 440;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        WindowStyle = WindowStyle.ToolWindow;
        Background = new SolidColorBrush(_theme.Background);

        // BuildContent must run before ApplyInitialValues, which dereferences the control fields
        // with the null-forgiving operator.
        Content = BuildContent();
        ApplyInitialValues();

        // A preview (tunneling) handler sees Escape before the focused control does, and marking
        // it handled stops it from reaching the control.
        PreviewKeyDown += (s, e) =>
        {
            if (e.Key == Key.Escape) { DialogResult = false; Close(); e.Handled = true; }
        };
    }

    /// <summary>
    /// Customize mode is checked first, so it wins even when a preset is also supplied; otherwise
    /// an existing preset means edit and none means create.
    /// </summary>
    private string GetTitle()
    {
        if (_options.IsCustomizeMode)
            return _isJa ? "プロンプトをカスタマイズ登録" : "Customize & Register Prompt";
        if (_options.Preset != null)
            return _isJa ? "プロンプトプリセット編集" : "Edit Prompt Preset";
        return _isJa ? "プロンプトプリセット作成" : "Create Prompt Preset";
    }

    private Grid BuildContent()
    {
        var grid = new Grid { Margin = new Thickness(20) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Header hint
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Name
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Description
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Category + Author
        // This is the only star row, so the prompt editor takes all extra height when the window
        // is resized.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // SystemPrompt
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Checkboxes
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Buttons

        // ── Header hint (customize mode) ──
        string hintText = _options.IsCustomizeMode
            ? (_isJa ? "プロンプトを修正してマイプロンプトとして登録" : "Modify the prompt and register as a custom preset")
            : (_isJa ? "プロンプトプリセット" : "Prompt Preset");
        var hintBlock = new TextBlock
        {
            Text = hintText,
            FontSize = _options.IsCustomizeMode ? 13 : 16,
            FontWeight = _options.IsCustomizeMode ? FontWeights.Normal : FontWeights.SemiBold,
            Foreground = _options.IsCustomizeMode
                ? new SolidColorBrush(_theme.TextSecondary)
                : new SolidColorBrush(_theme.TextPrimary),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        };
        Grid.SetRow(hintBlock, 0);
        grid.Children.Add(hintBlock);

        // ── Name ──
        var nameSection = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        nameSection.Children.Add(CreateFieldLabel(_isJa ? "名前 *" : "Name *"));
        _nameBox = new TextBox
        {
            FontSize = 14,
            Padding = new Thickness(6, 4, 6, 4),
        };
        nameSection.Children.Add(_nameBox);
        Grid.SetRow(nameSection, 1);
        grid.Children.Add(nameSection);

        // ── Description ──
        var descSection = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        // The label and the character counter share one cell; the counter's right alignment keeps
        // them from overlapping.
        var descLabelGrid = new Grid();
        descLabelGrid.Children.Add(CreateFieldLabel(_isJa ? "説明" : "Description"));
        _descCharCount = new TextBlock
        {
            FontSize = 10,
            Foreground = new SolidColorBrush(_theme.TextMuted),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        descLabelGrid.Children.Add(_descCharCount);
        descSection.Children.Add(descLabelGrid);
        _descriptionBox = new TextBox
        {
            FontSize = 12,
            Padding = new Thickness(6, 4, 6, 4),
            MaxLength = 200,
            Margin = new Thickness(0, 4, 0, 0),
        };
        _descriptionBox.TextChanged += (_, _) => UpdateCharCounts();
        descSection.Children.Add(_descriptionBox);
        Grid.SetRow(descSection, 2);
        grid.Children.Add(descSection);

        // ── Category + Author ──
        var metaGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        metaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // A fixed 12-pixel gutter column between two equal star columns gives category and author
        // half of the remaining width each.
        metaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        metaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var catSection = new StackPanel();
        catSection.Children.Add(CreateFieldLabel(_isJa ? "カテゴリ" : "Category"));
        _categoryCombo = new ComboBox
        {
            FontSize = 12,
            IsEditable = true,
            Padding = new Thickness(4, 3, 4, 3),
        };
        catSection.Children.Add(_categoryCombo);
        Grid.SetColumn(catSection, 0);
        metaGrid.Children.Add(catSection);

        var authorSection = new StackPanel();
        authorSection.Children.Add(CreateFieldLabel(_isJa ? "作者" : "Author"));
        _authorBox = new TextBox
        {
            FontSize = 12,
            Padding = new Thickness(6, 4, 6, 4),
        };
        authorSection.Children.Add(_authorBox);
        Grid.SetColumn(authorSection, 2);
        metaGrid.Children.Add(authorSection);

        Grid.SetRow(metaGrid, 3);
        grid.Children.Add(metaGrid);

        // ── SystemPrompt ──
        var promptSection = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var promptHeaderGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        // DockPanel children are docked in the order they are added; the text box is added last,
        // so it fills the space left between the header and the bottom hint.
        DockPanel.SetDock(promptHeaderGrid, Dock.Top);
        promptHeaderGrid.Children.Add(CreateFieldLabel(_isJa ? "プロンプト *" : "Prompt *"));
        _promptCharCount = new TextBlock
        {
            FontSize = 10,
            Foreground = new SolidColorBrush(_theme.TextMuted),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        promptHeaderGrid.Children.Add(_promptCharCount);
        promptSection.Children.Add(promptHeaderGrid);

        var hintLabel = new TextBlock
        {
            Text = _isJa
                ? "AI に対するシステムプロンプトを記述してください。{context} でドキュメントデータが挿入されます。"
                : "Write the system prompt for AI. Use {context} to insert document data.",
            FontSize = 10,
            Foreground = new SolidColorBrush(_theme.TextMuted),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        };
        DockPanel.SetDock(hintLabel, Dock.Bottom);
        promptSection.Children.Add(hintLabel);

        _systemPromptBox = new TextBox
        {
            FontSize = 12,
            FontFamily = new FontFamily("Consolas"),
            Padding = new Thickness(6, 4, 6, 4),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            SpellCheck = { IsEnabled = true },
        };
        _systemPromptBox.TextChanged += (_, _) => UpdateCharCounts();
        promptSection.Children.Add(_systemPromptBox);

        Grid.SetRow(promptSection, 4);
        grid.Children.Add(promptSection);

        // ── Default checkbox ──
        _isDefaultCheck = new CheckBox
        {
            Content = _isJa ? "デフォルトプリセットに設定" : "Set as default preset",
            FontSize = 12,
            Foreground = new SolidColorBrush(_theme.TextPrimary),
            Margin = new Thickness(0, 0, 0, 8),
        };
        Grid.SetRow(_isDefaultCheck, 5);
        grid.Children.Add(_isDefaultCheck);

        // ── Buttons ──
        var buttonPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
        };
        var cancelBtn = CreateButton(_isJa ? "キャンセル" : "Cancel", false);
        cancelBtn.Click += (_, _) => { DialogResult = false; Close(); };
        cancelBtn.Margin = new Thickness(0, 0, 8, 0);
        buttonPanel.Children.Add(cancelBtn);

        string saveLabel = _options.IsCustomizeMode
            ? (_isJa ? "マイプロンプト登録" : "Register")
            : (_isJa ? "保存" : "Save");
        var saveBtn = CreateButton(saveLabel, true);
        saveBtn.Click += OnSave;
        buttonPanel.Children.Add(saveBtn);
        Grid.SetRow(buttonPanel, 6);
        grid.Children.Add(buttonPanel);

        return grid;
    }

    private void ApplyInitialValues()
    {
        // Categories
        if (_options.ExistingCategories != null)
        {
            // Blank entries are dropped, and Distinct uses ordinal, case-sensitive comparison, so
            // "Work" and "work" both appear.
            foreach (var cat in _options.ExistingCategories
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct())
            {
                _categoryCombo!.Items.Add(cat);
            }
        }

        // Preset data
        if (_options.Preset != null)
        {
            _nameBox!.Text = _options.Preset.Name;
            _descriptionBox!.Text = _options.Preset.Description;
            _categoryCombo!.Text = _options.Preset.Category;
            _authorBox!.Text = _options.Preset.Author;
            _systemPromptBox!.Text = _options.Preset.SystemPrompt;
            _isDefaultCheck!.IsChecked = _options.Preset.IsDefault;
        }
        else if (_options.IsCustomizeMode)
        {
            // カスタマイズモード: ソースプロンプトから初期値を設定
            string baseName = _options.SourcePromptName ?? "";
            // For example, a source name "Summarize" gives "Summarize (Custom)" in English; a null
            // source name gives just " (Custom)".
            _nameBox!.Text = $"{baseName}{(_isJa ? " (マイプロンプト)" : " (Custom)")}";
            _categoryCombo!.Text = _options.SourceCategory ?? "";
            _systemPromptBox!.Text = _options.SourcePromptText ?? "";
        }

        // Setting Text above raises TextChanged only when the value changes, so this explicit call
        // also initializes the counters when every field starts empty.
        UpdateCharCounts();
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Trimming means a whitespace-only name is rejected like an empty one; the dialog stays
        // open and focus returns to the field.
        string name = _nameBox!.Text?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            System.Windows.MessageBox.Show(
                _isJa ? "名前を入力してください。" : "Please enter a name.",
                "", MessageBoxButton.OK, MessageBoxImage.Warning);
            _nameBox.Focus();
            return;
        }

        string systemPrompt = _systemPromptBox!.Text?.Trim();
        if (string.IsNullOrEmpty(systemPrompt))
        {
            System.Windows.MessageBox.Show(
                _isJa ? "プロンプトを入力してください。" : "Please enter a prompt.",
                "", MessageBoxButton.OK, MessageBoxImage.Warning);
            _systemPromptBox.Focus();
            return;
        }

        // Customize mode always counts as a new preset, even when Preset is set: it gets a fresh
        // Id, is unpinned and has zero usage.
        bool isEdit = _options.Preset != null && !_options.IsCustomizeMode;
        var preset = new UserPromptPreset
        {
            Id = isEdit ? _options.Preset!.Id : PromptPresetService.GenerateId(),
            Name = name,
            SystemPrompt = systemPrompt,
            Description = _descriptionBox!.Text?.Trim() ?? "",
            Author = _authorBox!.Text?.Trim() ?? "",
            Category = _categoryCombo!.Text?.Trim() ?? "",
            Mode = _options.Preset?.Mode,
            IsDefault = _isDefaultCheck!.IsChecked == true,
            IsPinned = isEdit ? _options.Preset!.IsPinned : false,
            UsageCount = isEdit ? _options.Preset!.UsageCount : 0,
            LastUsedAt = isEdit ? _options.Preset!.LastUsedAt : null,
            CreatedAt = isEdit ? _options.Preset!.CreatedAt : DateTime.Now,
            ModifiedAt = DateTime.Now,
        };

        Result = preset;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Null-conditional access lets this run safely before both text boxes and both counters exist.
    /// </summary>
    private void UpdateCharCounts()
    {
        int descLen = _descriptionBox?.Text?.Length ?? 0;
        if (_descCharCount != null) _descCharCount.Text = $"{descLen}/200";

        int promptLen = _systemPromptBox?.Text?.Length ?? 0;
        // N0 formats with the current culture's group separator and no decimals, for example 12345
        // becomes "12,345" under an English culture.
        if (_promptCharCount != null) _promptCharCount.Text = $"{promptLen:N0}";
    }

    private TextBlock CreateFieldLabel(string text) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
        FontSize = 12,
        Foreground = new SolidColorBrush(_theme.TextPrimary),
        Margin = new Thickness(0, 0, 0, 4),
    };

    /// <summary>
    /// Only the primary button gets theme colors; the secondary one keeps the default WPF button
    /// look.
    /// </summary>
    private Button CreateButton(string text, bool isPrimary)
    {
        var btn = new Button
        {
            Content = text,
            Padding = new Thickness(16, 6, 16, 6),
            FontSize = 12,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        if (isPrimary)
        {
            btn.Background = new SolidColorBrush(_theme.Primary);
            btn.Foreground = new SolidColorBrush(_theme.PrimaryContrast);
        }
        return btn;
    }
}
