/*
 * Builds a WPF window that lists content packs by kind and lets the user install, update, export,
 * remove or import them through a ContentPackManager, and shows the manager's operation history.
 * BuildUI runs once from the constructor and creates four tabs. Three of them render the installed
 * and available packs of one ContentPackType into StackPanels held in fields, and the fourth
 * renders history. Each action handler asks for confirmation or a file where needed, shows a wait
 * cursor while awaiting the manager and reports the result in a message box. It then re-renders
 * the panels from the manager's current state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using QuadeNo.Theme;

namespace QuadeNo.TemplatePack
{
    /// <summary>
    /// テンプレート集・プロンプト集・ソリューション管理ダイアログ。
    /// タブ構成でパック種別を分類して表示する。
    /// </summary>
    public class TemplateManagerDialog : Window
    {
        /// <summary>
        /// Kept so the action handlers can invoke the caller's OnChanged callback after a
        /// successful install, update, removal or import.
        /// </summary>
        private readonly TemplateManagerDialogOptions _options;
        private readonly InsightTheme _theme;
        private readonly ContentPackManager _manager;
        /// <summary>
        /// True only when Locale is exactly "ja"; any other value, including null, makes every L
        /// call and every name or description choice use the English text.
        /// </summary>
        private readonly bool _isJa;

        // タブごとのパネル（動的な更新をサポート）
        private StackPanel _templatePanel;
        private StackPanel _promptPanel;
        private StackPanel _solutionPanel;
        /// <summary>
        /// The three pack panels are assigned through out parameters of CreateTypeTab and this one
        /// inside CreateHistoryTab. They stay referenced so RefreshAllTabs can clear and refill
        /// them in place instead of rebuilding the tabs.
        /// </summary>
        private StackPanel _historyPanel;

        /// <summary>
        /// The theme and manager are read from options here and used by BuildUI below, so both must
        /// be set on options before the dialog is constructed.
        /// </summary>
        public TemplateManagerDialog(TemplateManagerDialogOptions options)
        {
            _options = options;
            _theme = options.Theme;
            _manager = options.PackManager;
            _isJa = options.Locale == "ja";

            this.Title = L("ソリューション管理", "Solution Management");
            this.Width = 680;
            this.Height = 700;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.ResizeMode = ResizeMode.NoResize;
            this.Background = _theme.BackgroundBrush;
            this.Foreground = _theme.TextPrimaryBrush;

            // Must run after the fields above are set, because every element it creates reads
            // _theme, _isJa or _manager.
            BuildUI();
        }

        #region 多言語対応

        /// <summary>
        /// Picks one of two literal strings at call time; no resource lookup is involved, so each
        /// caller supplies both translations inline.
        /// </summary>
        private string L(string ja, string en) => _isJa ? ja : en;

        #endregion

        #region UI構築

        /// <summary>
        /// Builds the whole layout once. DockPanel docks children in the order they are added, so
        /// the title, subtitle and bottom bar must be added before the tab control, which as the
        /// last child fills the remaining space.
        /// </summary>
        private void BuildUI()
        {
            // Root container; its 20-unit margin pads every edge of the window content.
            var mainPanel = new DockPanel { Margin = new Thickness(20) };

            // タイトル
            var titleText = new TextBlock
            {
                Text = L("ソリューション管理", "Solution Management"),
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = _theme.TextPrimaryBrush,
                Margin = new Thickness(0, 0, 0, 4)
            };
            DockPanel.SetDock(titleText, Dock.Top);
            mainPanel.Children.Add(titleText);

            var subtitleText = new TextBlock
            {
                Text = L("テンプレート集・プロンプト集・ソリューションの管理", "Manage template packs, prompt packs, and solutions"),
                FontSize = 12,
                Foreground = _theme.TextMutedBrush,
                Margin = new Thickness(0, 0, 0, 16)
            };
            DockPanel.SetDock(subtitleText, Dock.Top);
            mainPanel.Children.Add(subtitleText);

            // 下部ボタン
            var bottomPanel = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };

            var importBtn = CreateButton(L("インポート…", "Import…"), false);
            // The lambda becomes an async event handler; OnImportPackAsync catches failures of the
            // manager call itself, so errors there surface as a message box rather than escaping.
            importBtn.Click += async (_, __) => await OnImportPackAsync();
            DockPanel.SetDock(importBtn, Dock.Left);
            bottomPanel.Children.Add(importBtn);

            var closeBtn = CreateButton(L("閉じる", "Close"), false);
            // Inside the bottom DockPanel this button is the last child and fills the rest of the
            // row; right alignment pushes it to the far edge while the import button stays docked
            // left.
            closeBtn.HorizontalAlignment = HorizontalAlignment.Right;
            closeBtn.Click += (_, __) => Close();
            bottomPanel.Children.Add(closeBtn);

            // Docking to the bottom before the tab control is added keeps the button bar visible
            // under the tabs instead of being covered by them.
            DockPanel.SetDock(bottomPanel, Dock.Bottom);
            mainPanel.Children.Add(bottomPanel);

            // タブコントロール
            var tabControl = new TabControl();
            // A transparent background lets the window's theme brush show through behind the tabs.
            tabControl.Background = System.Windows.Media.Brushes.Transparent;
            tabControl.BorderThickness = new Thickness(0);

            // テンプレート集タブ
            tabControl.Items.Add(CreateTypeTab(
                ContentPackType.TemplatePack,
                L("テンプレート集", "Templates"),
                L("ドキュメント雛形の管理・配布", "Manage and distribute document templates"),
                out _templatePanel));

            // プロンプト集タブ
            tabControl.Items.Add(CreateTypeTab(
                ContentPackType.PromptPack,
                L("プロンプト集", "Prompts"),
                L("AIプロンプトプリセットの管理・配布", "Manage and distribute AI prompt presets"),
                out _promptPanel));

            // ソリューションタブ
            tabControl.Items.Add(CreateTypeTab(
                ContentPackType.SolutionPack,
                L("ソリューション", "Solutions"),
                L("テンプレート＋プロンプトの業種別パッケージ", "Industry-specific template + prompt packages"),
                out _solutionPanel));

            // 履歴タブ
            tabControl.Items.Add(CreateHistoryTab());

            // Added last and left undocked so it takes all space between the header texts and the
            // button bar.
            mainPanel.Children.Add(tabControl);

            // Assigning Content only after the tree is complete makes the window show the finished
            // layout in one step.
            Content = mainPanel;
        }

        /// <summary>
        /// The out parameter hands the new panel back to BuildUI so it can be stored in the
        /// matching field. The panel is filled immediately, so each tab already shows the manager's
        /// current lists when the window opens.
        /// </summary>
        private TabItem CreateTypeTab(ContentPackType type, string header, string description, out StackPanel panel)
        {
            panel = new StackPanel();
            RenderTypeTab(type, panel, description);

            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = panel
            };

            // The tab's Tag carries its ContentPackType alongside the header text.
            var tabItem = new TabItem
            {
                Header = header,
                Content = scrollViewer,
                Padding = new Thickness(12, 6, 12, 6),
                Tag = type
            };

            return tabItem;
        }

        /// <summary>
        /// Unlike the pack tabs, this assigns the field directly, and the assignment must come
        /// before RenderHistory, which returns without drawing when _historyPanel is null.
        /// </summary>
        private TabItem CreateHistoryTab()
        {
            _historyPanel = new StackPanel();
            RenderHistory();

            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = _historyPanel
            };

            return new TabItem
            {
                Header = L("履歴", "History"),
                Content = scrollViewer,
                Padding = new Thickness(12, 6, 12, 6)
            };
        }

        #endregion

        #region パックリスト描画

        /// <summary>
        /// Redraws one pack tab from scratch: optional description, an Installed section that
        /// always appears with its count, then an Available section only when there is something to
        /// install. Calls from RefreshAllTabs pass no description, so a re-render lists the packs
        /// without the description line.
        /// </summary>
        private void RenderTypeTab(ContentPackType type, StackPanel panel, string description = null)
        {
            // Guards against a call before the panel exists.
            if (panel == null) return;

            // Clearing first lets the same method serve both the first draw and every later
            // refresh without duplicating rows.
            panel.Children.Clear();

            if (!string.IsNullOrEmpty(description))
            {
                var descText = new TextBlock
                {
                    Text = description,
                    FontSize = 11,
                    Foreground = _theme.TextMutedBrush,
                    Margin = new Thickness(0, 2, 0, 8)
                };
                panel.Children.Add(descText);
            }

            // Both lists are fetched fresh on each render, so the tab always reflects the
            // manager's state at that moment rather than a cached copy.
            var installed = _manager.GetInstalledManifests(type);
            var available = _manager.GetAvailablePacks(type);
            // Only the Id of each updatable entry's latest manifest is used here. Putting the Ids
            // in a set keeps the check for each installed row a constant-time lookup. The list
            // covers packs of every kind, but only Ids of this tab's installed packs are ever
            // looked up.
            var updatableIds = _manager.GetUpdatablePacks().Select(u => u.Latest.Id).ToHashSet();

            // インストール済み
            panel.Children.Add(CreateSectionHeader(L("インストール済み", "Installed"), installed.Count));

            // With nothing installed, a message stands in for the rows so the section is not left
            // empty under its "(0)" header.
            if (installed.Count == 0)
            {
                panel.Children.Add(CreateEmptyMessage(L("インストール済みのパックはありません。", "No packs installed.")));
            }
            else
            {
                foreach (var manifest in installed)
                {
                    // An installed pack gets an Update button only when its Id appears among the
                    // latest manifests of updatable entries.
                    var hasUpdate = updatableIds.Contains(manifest.Id);
                    panel.Children.Add(CreateInstalledPackRow(manifest, hasUpdate));
                }
            }

            // 利用可能
            if (available.Count > 0)
            {
                // Skipped entirely when no pack is available, so a tab with nothing to offer shows
                // just the Installed section.
                panel.Children.Add(CreateSectionHeader(L("利用可能", "Available"), available.Count));

                foreach (var manifest in available)
                {
                    panel.Children.Add(CreateAvailablePackRow(manifest));
                }
            }
        }

        /// <summary>
        /// Formats a heading such as "Installed (3)" from the label and the count passed in.
        /// </summary>
        private TextBlock CreateSectionHeader(string text, int count)
        {
            return new TextBlock
            {
                Text = $"{text} ({count})",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = _theme.TextPrimaryBrush,
                Margin = new Thickness(0, 8, 0, 6)
            };
        }

        /// <summary>
        /// Redraws the history tab from the manager's State. At most the first 50 entries are
        /// shown, in the order State.History holds them.
        /// </summary>
        private void RenderHistory()
        {
            // Returns early when the panel has not been created yet.
            if (_historyPanel == null) return;

            _historyPanel.Children.Clear();

            var state = _manager.State;
            // An empty history shows a single message and stops, so no rows follow it.
            if (state.History.Count == 0)
            {
                _historyPanel.Children.Add(CreateEmptyMessage(L("操作履歴はありません。", "No history.")));
                return;
            }

            // Take(50) caps the number of rows built on each refresh; entries beyond the first 50
            // are not displayed.
            foreach (var entry in state.History.Take(50))
            {
                var row = CreateHistoryRow(entry);
                _historyPanel.Children.Add(row);
            }
        }

        #endregion

        #region UIロウ（行要素）生成

        /// <summary>
        /// One card per installed pack. A star column holds the name, detail line and optional
        /// description; an auto column on the right holds the buttons sized to their content. Each
        /// button's lambda captures this manifest, so clicks act on the pack the row was built for.
        /// </summary>
        private Border CreateInstalledPackRow(ContentPackManifest manifest, bool hasUpdate)
        {
            var border = CreateCard();

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var infoPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            infoPanel.Children.Add(new TextBlock
            {
                Text = _isJa ? manifest.NameJa : manifest.Name,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = _theme.TextPrimaryBrush
            });
            infoPanel.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", GetPackDetailParts(manifest)),
                FontSize = 11,
                Foreground = _theme.TextMutedBrush,
                Margin = new Thickness(0, 2, 0, 0)
            });

            // The description line is added only when at least one language has text; which text
            // is shown still follows _isJa.
            if (!string.IsNullOrEmpty(manifest.DescriptionJa) || !string.IsNullOrEmpty(manifest.Description))
            {
                infoPanel.Children.Add(new TextBlock
                {
                    Text = _isJa ? manifest.DescriptionJa : manifest.Description,
                    FontSize = 11,
                    Foreground = _theme.TextSecondaryBrush,
                    Margin = new Thickness(0, 4, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            Grid.SetColumn(infoPanel, 0);
            grid.Children.Add(infoPanel);

            var actionPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // Only updatable packs get the primary-styled Update button, placed first so it sits
            // left of Export and Remove.
            if (hasUpdate)
            {
                var updateBtn = CreateButton(L("更新", "Update"), true);
                updateBtn.Margin = new Thickness(4, 0, 0, 0);
                // Passes just the Id; the manager resolves which newer version to apply.
                updateBtn.Click += async (_, __) => await OnUpdatePackAsync(manifest.Id);
                actionPanel.Children.Add(updateBtn);
            }

            var exportBtn = CreateButton(L("エクスポート", "Export"), false);
            exportBtn.Margin = new Thickness(4, 0, 0, 0);
            exportBtn.Click += async (_, __) => await OnExportPackAsync(manifest);
            actionPanel.Children.Add(exportBtn);

            var removeBtn = CreateButton(L("削除", "Remove"), false);
            removeBtn.Margin = new Thickness(4, 0, 0, 0);
            // Removal asks for confirmation inside OnUninstallPackAsync before anything is
            // changed.
            removeBtn.Click += async (_, __) => await OnUninstallPackAsync(manifest);
            actionPanel.Children.Add(removeBtn);

            Grid.SetColumn(actionPanel, 1);
            grid.Children.Add(actionPanel);

            border.Child = grid;
            return border;
        }

        /// <summary>
        /// Same card layout as the installed row, but the right column holds a single primary
        /// Install button instead of the action buttons.
        /// </summary>
        private Border CreateAvailablePackRow(ContentPackManifest manifest)
        {
            var border = CreateCard();

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var infoPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            infoPanel.Children.Add(new TextBlock
            {
                Text = _isJa ? manifest.NameJa : manifest.Name,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = _theme.TextPrimaryBrush
            });
            infoPanel.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", GetPackDetailParts(manifest)),
                FontSize = 11,
                Foreground = _theme.TextMutedBrush,
                Margin = new Thickness(0, 2, 0, 0)
            });

            if (!string.IsNullOrEmpty(manifest.DescriptionJa) || !string.IsNullOrEmpty(manifest.Description))
            {
                infoPanel.Children.Add(new TextBlock
                {
                    Text = _isJa ? manifest.DescriptionJa : manifest.Description,
                    FontSize = 11,
                    Foreground = _theme.TextSecondaryBrush,
                    Margin = new Thickness(0, 4, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            Grid.SetColumn(infoPanel, 0);
            grid.Children.Add(infoPanel);

            // Vertically centered so the button lines up with the middle of the info text, which
            // may wrap to several lines.
            var installBtn = CreateButton(L("インストール", "Install"), true);
            installBtn.Margin = new Thickness(8, 0, 0, 0);
            installBtn.VerticalAlignment = VerticalAlignment.Center;
            installBtn.Click += async (_, __) => await OnInstallPackAsync(manifest);
            Grid.SetColumn(installBtn, 1);
            grid.Children.Add(installBtn);

            border.Child = grid;
            return border;
        }

        /// <summary>
        /// One compact card per history entry: a fixed-width colored action label on the left and
        /// the pack name, version and time on the right.
        /// </summary>
        private Border CreateHistoryRow(PackHistoryEntry entry)
        {
            var border = CreateCard();
            // Overrides CreateCard's default padding to make history rows shorter than pack cards.
            border.Padding = new Thickness(12, 8, 12, 8);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Maps each PackAction to a label and a theme brush; any value not listed falls
            // through to "?" in the muted brush rather than failing.
            var actionLabel = entry.Action switch
            {
                PackAction.Install => (text: L("インストール", "Install"), brush: _theme.SuccessBrush),
                PackAction.Uninstall => (text: L("削除", "Remove"), brush: _theme.ErrorBrush),
                PackAction.Update => (text: L("更新", "Update"), brush: _theme.PrimaryBrush),
                PackAction.Export => (text: L("エクスポート", "Export"), brush: _theme.TextSecondaryBrush),
                PackAction.Import => (text: L("インポート", "Import"), brush: _theme.PrimaryBrush),
                _ => (text: "?", brush: _theme.TextMutedBrush)
            };

            // The fixed width of 80 keeps the label column the same size in every row, so the pack
            // names line up vertically.
            var actionText = new TextBlock
            {
                Text = actionLabel.text,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = actionLabel.brush,
                VerticalAlignment = VerticalAlignment.Center,
                Width = 80
            };
            Grid.SetColumn(actionText, 0);
            grid.Children.Add(actionText);

            var infoPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            infoPanel.Children.Add(new TextBlock
            {
                Text = entry.PackNameJa + " v" + entry.PackVersion,
                FontSize = 12,
                Foreground = _theme.TextPrimaryBrush
            });

            // The timestamp is stored as text and parsed with the current culture. If parsing
            // fails, the time line is simply omitted and the row still shows. ToLocalTime treats a
            // parsed value of unspecified kind as UTC before converting, and the invariant culture
            // keeps the printed pattern fixed regardless of locale.
            if (DateTime.TryParse(entry.Timestamp, out var dt))
            {
                infoPanel.Children.Add(new TextBlock
                {
                    Text = dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                    FontSize = 10,
                    Foreground = _theme.TextMutedBrush
                });
            }

            // The info panel goes in the star column so long names take the remaining width.
            Grid.SetColumn(infoPanel, 1);
            grid.Children.Add(infoPanel);

            border.Child = grid;
            return border;
        }

        #endregion

        #region ビジネスロジック

        /// <summary>
        /// Confirms, then installs by Id through the manager. On success it redraws every tab,
        /// because installing can change the installed, available and history lists, and it
        /// notifies the owner through OnChanged.
        /// </summary>
        private async Task OnInstallPackAsync(ContentPackManifest manifest)
        {
            var packName = _isJa ? manifest.NameJa : manifest.Name;
            // The confirmation text names the pack in the current language and explains where its
            // templates and presets will appear.
            var result = System.Windows.MessageBox.Show(
                L($"コンテンツパック「{packName}」をインストールします。\n\n" +
                  "テンプレートが「新規作成」メニューに追加され、AIプロンプトプリセットが利用可能になります。",
                  $"Install content pack \"{packName}\"?\n\n" +
                  "Templates will be added to the \"New\" menu and AI prompt presets will become available."),
                L("コンテンツパックのインストール", "Install Content Pack"),
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Question);

            // Any answer other than OK, including closing the box, cancels without touching the
            // manager or the cursor.
            if (result != System.Windows.MessageBoxResult.OK) return;

            // Set before the await so the wait cursor shows for the whole operation; each path
            // below resets it.
            this.Cursor = System.Windows.Input.Cursors.Wait;

            try
            {
                var opResult = await _manager.InstallPackAsync(manifest.Id);
                // Reset before showing the result so the message box is not shown under a wait
                // cursor.
                this.Cursor = System.Windows.Input.Cursors.Arrow;

                System.Windows.MessageBox.Show(
                    opResult.GetMessage(_isJa),
                    L("コンテンツパック", "Content Pack"),
                    System.Windows.MessageBoxButton.OK,
                    opResult.Success ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Error);

                // Nothing is redrawn or reported to the owner on failure, so the lists stay as
                // they were.
                if (opResult.Success)
                {
                    RefreshAllTabs();
                    // Null-conditional: the owner may leave the callback unset.
                    _options.OnChanged?.Invoke();
                }
            }
            catch
            {
                // Any exception from the manager lands here; the cursor is restored and a generic
                // failure message replaces the result message.
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                System.Windows.MessageBox.Show(
                    L("インストールに失敗しました。", "Installation failed."),
                    L("エラー", "Error"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same confirm, await, report and refresh sequence as install, with a warning icon and
        /// text noting that existing documents are unaffected.
        /// </summary>
        private async Task OnUninstallPackAsync(ContentPackManifest manifest)
        {
            var packName = _isJa ? manifest.NameJa : manifest.Name;
            var result = System.Windows.MessageBox.Show(
                L($"コンテンツパック「{packName}」を削除します。\n\nこのパックのテンプレートとプリセットが利用できなくなります。既存のドキュメントには影響しません。",
                  $"Remove content pack \"{packName}\"?\n\nTemplates and presets from this pack will no longer be available. Existing documents are not affected."),
                L("コンテンツパックの削除", "Remove Content Pack"),
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Warning);

            if (result != System.Windows.MessageBoxResult.OK) return;

            this.Cursor = System.Windows.Input.Cursors.Wait;

            try
            {
                var opResult = await _manager.UninstallPackAsync(manifest.Id);
                this.Cursor = System.Windows.Input.Cursors.Arrow;

                System.Windows.MessageBox.Show(
                    opResult.GetMessage(_isJa),
                    L("コンテンツパック", "Content Pack"),
                    System.Windows.MessageBoxButton.OK,
                    opResult.Success ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Error);

                if (opResult.Success)
                {
                    RefreshAllTabs();
                    _options.OnChanged?.Invoke();
                }
            }
            catch
            {
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                System.Windows.MessageBox.Show(
                    L("削除に失敗しました。", "Removal failed."),
                    L("エラー", "Error"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs without a confirmation prompt, unlike install and removal; otherwise it follows the
        /// same wait-cursor, result message, refresh and OnChanged sequence.
        /// </summary>
        private async Task OnUpdatePackAsync(string packId)
        {
            this.Cursor = System.Windows.Input.Cursors.Wait;

            try
            {
                var opResult = await _manager.UpdatePackAsync(packId);
                this.Cursor = System.Windows.Input.Cursors.Arrow;

                System.Windows.MessageBox.Show(
                    opResult.GetMessage(_isJa),
                    L("コンテンツパック", "Content Pack"),
                    System.Windows.MessageBoxButton.OK,
                    opResult.Success ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Error);

                if (opResult.Success)
                {
                    RefreshAllTabs();
                    _options.OnChanged?.Invoke();
                }
            }
            catch
            {
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                System.Windows.MessageBox.Show(
                    L("更新に失敗しました。", "Update failed."),
                    L("エラー", "Error"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Exports one installed pack to a zip chosen by the user. The default file name is the
        /// pack Id plus ".zip", for example an Id of sales-basic gives "sales-basic.zip".
        /// </summary>
        private async Task OnExportPackAsync(ContentPackManifest manifest)
        {
            var packName = _isJa ? manifest.NameJa : manifest.Name;
            var dialog = new SaveFileDialog
            {
                Title = L("コンテンツパックのエクスポート", "Export Content Pack"),
                Filter = L("コンテンツパック (*.zip)|*.zip", "Content Pack (*.zip)|*.zip"),
                FileName = manifest.Id + ".zip"
            };

            // ShowDialog returns a nullable bool; comparing with true treats both cancel and no
            // result as "do nothing".
            if (dialog.ShowDialog(this) != true) return;

            this.Cursor = System.Windows.Input.Cursors.Wait;

            try
            {
                // The manager writes the pack to the chosen path; this dialog does not touch the
                // file itself.
                var result = await _manager.ExportPackAsync(manifest.Id, dialog.FileName);
                this.Cursor = System.Windows.Input.Cursors.Arrow;

                // On success the message is built here from the pack name; on failure the
                // manager's own message is shown.
                System.Windows.MessageBox.Show(
                    result.Success
                        ? L($"「{packName}」をエクスポートしました。",
                            $"Exported \"{packName}\".")
                        : result.GetMessage(_isJa),
                    L("コンテンツパック", "Content Pack"),
                    System.Windows.MessageBoxButton.OK,
                    result.Success ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Error);

                // Export does not change which packs are installed or available, so only the
                // history is redrawn and OnChanged is not invoked.
                if (result.Success)
                {
                    RenderHistory();
                }
            }
            catch
            {
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                System.Windows.MessageBox.Show(
                    L("エクスポートに失敗しました。", "Export failed."),
                    L("エラー", "Error"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Imports a pack from a zip the user picks. On success it redraws all tabs, since the
        /// imported pack can appear in any of the three kinds, and notifies the owner.
        /// </summary>
        private async Task OnImportPackAsync()
        {
            var dialog = new OpenFileDialog
            {
                Title = L("コンテンツパックのインポート", "Import Content Pack"),
                Filter = L("コンテンツパック (*.zip)|*.zip", "Content Pack (*.zip)|*.zip")
            };

            // A cancelled or dismissed file dialog ends the method before the cursor changes.
            if (dialog.ShowDialog(this) != true) return;

            this.Cursor = System.Windows.Input.Cursors.Wait;

            try
            {
                // The manager reads the file at the chosen path; all validation of its contents
                // happens there.
                var result = await _manager.ImportPackAsync(dialog.FileName);
                this.Cursor = System.Windows.Input.Cursors.Arrow;

                System.Windows.MessageBox.Show(
                    result.GetMessage(_isJa),
                    L("コンテンツパック", "Content Pack"),
                    System.Windows.MessageBoxButton.OK,
                    result.Success ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Error);

                if (result.Success)
                {
                    RefreshAllTabs();
                    _options.OnChanged?.Invoke();
                }
            }
            catch
            {
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                System.Windows.MessageBox.Show(
                    L("インポートに失敗しました。", "Import failed."),
                    L("エラー", "Error"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Re-renders all three pack tabs and the history from the manager's current state. Each
        /// pack call passes no description, and RenderTypeTab returns quietly for any panel that is
        /// still null.
        /// </summary>
        private void RefreshAllTabs()
        {
            RenderTypeTab(ContentPackType.TemplatePack, _templatePanel);
            RenderTypeTab(ContentPackType.PromptPack, _promptPanel);
            RenderTypeTab(ContentPackType.SolutionPack, _solutionPanel);
            RenderHistory();
        }

        #endregion

        #region ヘルパー

        /// <summary>
        /// Builds the pieces joined with " · " under a pack name. For example, a TemplatePack at
        /// version 1.2 with 3 templates gives "v1.2 · 3 templates". A SolutionPack with 0 templates
        /// and 2 prompts gives "v… · 2 presets", because zero counts are dropped only for solution
        /// and unknown kinds.
        /// </summary>
        private List<string> GetPackDetailParts(ContentPackManifest manifest)
        {
            var parts = new List<string> { $"v{manifest.Version}" };

            // Template and prompt packs always show their one count, even when it is zero.
            switch (manifest.Type)
            {
                case ContentPackType.TemplatePack:
                    parts.Add($"{manifest.Templates.Count} {L("テンプレート", "templates")}");
                    break;
                case ContentPackType.PromptPack:
                    parts.Add($"{manifest.Prompts.Count} {L("プリセット", "presets")}");
                    break;
                case ContentPackType.SolutionPack:
                // Unknown pack types share the solution branch, so they show whichever of the two
                // counts are above zero.
                default:
                    if (manifest.Templates.Count > 0)
                        parts.Add($"{manifest.Templates.Count} {L("テンプレート", "templates")}");
                    if (manifest.Prompts.Count > 0)
                        parts.Add($"{manifest.Prompts.Count} {L("プリセット", "presets")}");
                    break;
            }

            // The industry name is appended only in Japanese mode and only when it has text;
            // English mode never shows it.
            if (!string.IsNullOrEmpty(manifest.IndustryNameJa) && _isJa)
                parts.Add(manifest.IndustryNameJa);

            return parts;
        }

        /// <summary>
        /// Shared placeholder text for empty lists, wrapping so long messages stay inside the tab's
        /// width.
        /// </summary>
        private TextBlock CreateEmptyMessage(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 12,
                Foreground = _theme.TextMutedBrush,
                Margin = new Thickness(0, 12, 0, 8),
                TextWrapping = TextWrapping.Wrap
            };
        }

        /// <summary>
        /// Shared card frame for every row; callers set Child and may override Padding, as the
        /// history row does.
        /// </summary>
        private Border CreateCard()
        {
            return new Border
            {
                Background = _theme.SurfaceBrush,
                BorderBrush = _theme.BorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8)
            };
        }

        /// <summary>
        /// Creates a themed button whose default chrome is replaced by a plain rounded Border.
        /// Primary buttons use the primary brush with its contrast text; the rest use the surface
        /// and border brushes.
        /// </summary>
        private Button CreateButton(string text, bool isPrimary)
        {
            var button = new Button
            {
                Content = text,
                FontSize = 12,
                Padding = new Thickness(14, 6, 14, 6),
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(1)
            };

            // Colors are set on the button first because the template below copies them from these
            // properties.
            if (isPrimary)
            {
                button.Background = _theme.PrimaryBrush;
                button.Foreground = _theme.PrimaryContrastBrush;
                button.BorderBrush = _theme.PrimaryBrush;
            }
            else
            {
                button.Background = _theme.SurfaceBrush;
                button.Foreground = _theme.TextPrimaryBrush;
                button.BorderBrush = _theme.BorderBrush;
            }

            // Replacing the template removes the system button look. The new template has no
            // triggers, so the button shows no hover or pressed change of its own.
            var template = new ControlTemplate(typeof(Button));
            var factory = new FrameworkElementFactory(typeof(Border));
            // These are fixed values copied at creation, not template bindings, so changing the
            // button's Background, BorderBrush or Padding afterwards does not change how it looks.
            // Margin is unaffected because it applies outside the template, which is why callers
            // can set it later.
            factory.SetValue(Border.BackgroundProperty, button.Background);
            factory.SetValue(Border.BorderBrushProperty, button.BorderBrush);
            factory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            factory.SetValue(Border.PaddingProperty, button.Padding);

            // A ContentPresenter inside a Button template shows the button's Content by default,
            // and the text inherits the button's Foreground.
            var contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            contentFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            factory.AppendChild(contentFactory);

            // The template is assigned last, after the Border factory and its child are fully set
            // up.
            template.VisualTree = factory;
            button.Template = template;

            return button;
        }

        #endregion
    }
}
