/*
 * Drives an AI chat panel. It keeps chat threads and their messages, and sends typed or preset
 * prompts either to an agentic text session or to an image service. Each text run is recorded in
 * an execution log, and call and token counters are summed. Both execute commands funnel through
 * ExecutePromptCoreAsync, which sets IsSending, shares a cancellation source with
 * CancelProcessing, and clears the per-run preset, log entry and pending reply in its finally
 * block. For every text run, SendWithSessionAsync builds a new AgenticSessionManager with an
 * assembled system prompt. Built-in and user-saved prompts are projected into grouped view models,
 * and the user groups are rebuilt after each save, edit or delete.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Threading;
using QuadeNo.UI;
using QuadeNo.AI.Artifact;

namespace QuadeNo.AI;

/// <summary>
/// Implements the abstract panel members of AiPanelViewModelBase. Dispose releases the AI service
/// and any cancellation source still held.
/// </summary>
public class AiChatViewModel : AiPanelViewModelBase, IDisposable
{
    /// <summary>
    /// Host-supplied settings and delegates, such as language, system prompt, presets, tools and
    /// callbacks. They are read again on every run, so a language change takes effect without
    /// rebuilding the view model.
    /// </summary>
    private readonly AiChatViewModelOptions _options;
    /// <summary>
    /// Holds the provider, current model and key state. Runs switch its model temporarily for
    /// presets, and Dispose disposes it.
    /// </summary>
    private readonly AiService _aiService;
    /// <summary>
    /// Store for user-saved prompts. LoadAll feeds RefreshUserPromptGroups, while Add, Update,
    /// Remove and IncrementUsage write back to it.
    /// </summary>
    private readonly PromptPresetService _promptPresetService;
    /// <summary>
    /// Parses artifact blocks out of replies, stores them and opens them. Entries older than the
    /// age passed at construction are purged.
    /// </summary>
    private readonly ArtifactManager _artifactManager;

    /// <summary>
    /// Replaced by a new manager on every text run, so it always refers to the latest run.
    /// ClearChat clears its history and the Session property exposes it.
    /// </summary>
    private AgenticSessionManager? _session;
    /// <summary>
    /// Cancellation source of the run in progress, or null when idle. A finishing run clears it
    /// only if it still points at that run's own source.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Backing field for CurrentThread. EnsureInitialThread and DeleteCurrentThread write it
    /// directly to skip the setter's save-back step.
    /// </summary>
    private ChatThread? _currentThread;

    /// <summary>
    /// Live messages of the current thread only. The CurrentThread setter copies them to and from
    /// ChatThread.Messages when switching threads.
    /// </summary>
    public ObservableCollection<ChatMessageVm> ChatMessages { get; } = [];
    public ObservableCollection<ChatThread> Threads { get; } = [];
    /// <summary>
    /// Newest run first, because each run inserts its entry at index 0.
    /// </summary>
    public ObservableCollection<ExecutionLogEntry> ExecutionLog { get; } = [];
    private string _inputText = "";
    private bool _isSending;
    /// <summary>
    /// Empty means no explicit choice, so SelectedModelId falls back to the service's current
    /// model. OpenSettings resets it to empty.
    /// </summary>
    private string _selectedModelId = "";
    private string _selectedPromptId = "";
    /// <summary>
    /// Text of the latest reply, cancellation notice or error. HasResult is true whenever it is
    /// non-empty.
    /// </summary>
    private string _lastResult = "";
    private bool _isApiKeySettingsVisible;
    private string _processingText = "";
    private string _processingModelName = "";

    // Concierge mode
    private readonly bool _isConciergeActive;
    /// <summary>
    /// Set only when concierge mode is active; otherwise it stays null and ConciergeRole returns an
    /// empty string.
    /// </summary>
    private ConciergePersona? _conciergePersona;

    // ========== Image Mode ==========
    private bool _isImageMode;
    /// <summary>
    /// Passed as Size in each image request. The default equals the first entry of
    /// ImageSizeOptions.
    /// </summary>
    private string _selectedImageSize = "1024x1024";
    public string[] ImageSizeOptions { get; } = ["1024x1024", "1792x1024", "1024x1792"];
    /// <summary>
    /// Display text only. It labels image presets and the processing indicator while image mode is
    /// on.
    /// </summary>
    private string _selectedImageModelDisplay = "DALL-E 3 (OpenAI)";

    // ========== Preset Prompts ==========
    public ObservableCollection<PresetPromptGroupVm> PresetPromptGroups { get; } = [];
    private bool _isPresetPromptsVisible;

    // ========== User Prompts ==========
    public ObservableCollection<UserPromptGroupVm> UserPromptGroups { get; } = [];
    /// <summary>
    /// Starts true, so the user prompt list is shown until the user toggles it.
    /// </summary>
    private bool _isUserPromptsVisible = true;

    // ========== Cost Tracking ==========
    private int _apiCalls;
    /// <summary>
    /// Input and output token totals accumulate over successful text runs until ClearChat.
    /// </summary>
    private int _inputTokens;
    private int _outputTokens;

    // ========== Save Prompt Panel ==========
    private bool _isSavePromptPanelOpen;
    /// <summary>
    /// Save-panel fields are filled by BeginSavePrompt or DuplicatePreset and reset by
    /// ConfirmSavePrompt and CancelSavePrompt.
    /// </summary>
    private string _savePromptLabel = "";
    private string _savePromptCategory = "";
    /// <summary>
    /// Null while the panel is closed; ConfirmSavePrompt refuses to save while it is blank.
    /// </summary>
    private string? _savePromptText;

    // ========== Edit Prompt Panel ==========
    private bool _isEditingPrompt;
    private string _editLabel = "";
    private string _editPrompt = "";
    private string _editCategory = "";
    /// <summary>
    /// Default icon. It is also used when a saved prompt has no icon or an edit leaves the icon
    /// blank.
    /// </summary>
    private string _editIcon = "📌";
    /// <summary>
    /// User prompt being edited. ConfirmEdit modifies its Source object in place.
    /// </summary>
    private UserPromptVm? _editingUserPrompt;

    // ========== Loaded Preset/UserPrompt tracking ==========
    private PresetPromptVm? _loadedPreset;
    /// <summary>
    /// Loaded user prompt. A run only uses it to count usage and to label the log entry.
    /// </summary>
    private UserPromptVm? _loadedUserPrompt;

    // 直近実行時に使用したメモリキャッシュ（コールバック用）
    private AiMemoryHotCache? _currentMemoryCache;

    // Current execution tracking (for completion after session return)
    private ExecutionLogEntry? _currentLogEntry;
    private ChatMessageVm? _currentPendingMessage;

    /// <summary>
    /// Wires the commands, purges old artifacts, builds both prompt lists, resolves concierge mode,
    /// and seeds a thread and a welcome message. The thread is ensured before the welcome message
    /// is added, so the message belongs to that thread when a later switch saves ChatMessages back.
    /// </summary>
    public AiChatViewModel(AiChatViewModelOptions options)
        : base(options.LicenseManager)
    {
        _options = options;
        // Each service is created with the product code from the options.
        _aiService = new AiService(options.ProductCode);
        _promptPresetService = new PromptPresetService(options.ProductCode);
        _artifactManager = new ArtifactManager(options.ProductCode, options.ProductName);

        // Commands
        ExecutePromptCommand = new AsyncRelayCommand(ExecuteSelectedPromptAsync,
            () => !IsSending && !string.IsNullOrWhiteSpace(SelectedPromptId) && (HasApiKey || IsImageMode));
        // Both execute commands are disabled while sending. They need an API key unless image mode
        // is on, because ExecuteImagePromptAsync checks for an OpenAI or Gemini key itself.
        ExecuteFromInputCommand = new AsyncRelayCommand(ExecuteFromInputAsync,
            () => !IsSending && !string.IsNullOrWhiteSpace(InputText) && (HasApiKey || IsImageMode));
        // Enabled only while a run is in progress. The IsSending setter raises its
        // CanExecuteChanged.
        CancelExecutingCommand = new RelayCommand(CancelProcessing, () => IsSending);
        ClearChatHistoryCommand = new RelayCommand(ClearChat);
        LoadPromptToEditorCommand = new RelayCommand<object>(LoadPresetToEditorFromObject);
        SaveAsUserPromptCommand = new RelayCommand(BeginSavePrompt);
        SetApiKeyCommand = new RelayCommand(OpenSettings);
        SelectModelCommand = new RelayCommand<string>(SelectModel);
        // Flips the panel between shown and hidden; the property setter raises the change
        // notification.
        ToggleApiKeySettingsCommand = new RelayCommand(() =>
        {
            IsApiKeySettingsVisible = !IsApiKeySettingsVisible;
        });
        OpenSettingsCommand = new RelayCommand(OpenSettings);
        // Copies the latest result only when there is one and leaves the clipboard untouched
        // otherwise.
        CopyResultCommand = new RelayCommand(() =>
        {
            if (!string.IsNullOrEmpty(LastResult))
                System.Windows.Clipboard.SetText(LastResult);
        });
        // Can run only with a non-blank label; ConfirmSavePrompt repeats the check and also
        // requires non-blank text.
        ConfirmSavePromptCommand = new RelayCommand(ConfirmSavePrompt, () => !string.IsNullOrWhiteSpace(SavePromptLabel));
        CancelSavePromptCommand = new RelayCommand(CancelSavePrompt);
        EditUserPromptCommand = new RelayCommand<UserPromptVm>(BeginEditPrompt);
        // Can run only with a non-blank label; ConfirmEdit checks again and also needs a prompt
        // under edit.
        ConfirmEditCommand = new RelayCommand(ConfirmEdit, () => !string.IsNullOrWhiteSpace(EditLabel));
        CancelEditCommand = new RelayCommand(CancelEdit);
        DeleteUserPromptCommand = new RelayCommand<UserPromptVm>(DeleteUserPrompt);
        DuplicatePresetCommand = new RelayCommand<PresetPromptVm>(DuplicatePreset);
        LoadUserPromptToEditorCommand = new RelayCommand<UserPromptVm>(LoadUserPromptToEditor);

        // Artifact command
        OpenArtifactCommand = new RelayCommand<string>(id =>
        {
            // Empty ids are ignored; any other id is handed to the artifact manager to open.
            if (!string.IsNullOrEmpty(id))
                _artifactManager.OpenInBrowser(id);
        });

        ShowArtifactListCommand = new RelayCommand(() =>
        {
            var win = System.Windows.Application.Current?.MainWindow;
            // Any language other than EN opens the list dialog in Japanese.
            string lang = _options.GetLanguage().ToUpperInvariant() == "EN" ? "en" : "ja";
            ArtifactListDialog.Show(_artifactManager, win, lang);
        });

        // Cleanup old artifacts on startup (30日以上前のものを削除)
        _artifactManager.Cleanup(30);

        // Preset prompt groups
        BuildPresetPromptGroups();

        // User prompt groups
        RefreshUserPromptGroups();

        // Concierge mode initialization
        _isConciergeActive = options.EnableConcierge && AiConciergeConfig.IsSupported(options.ProductCode);
        // The persona is looked up only when concierge mode is enabled and supported for this
        // product.
        if (_isConciergeActive)
            _conciergePersona = AiConciergeConfig.GetPersona(options.ProductCode);

        // Ensure at least one thread exists
        EnsureInitialThread();

        // Add welcome message
        AddWelcomeMessage();

        // Show settings only if not configured
        IsApiKeySettingsVisible = !HasApiKey;
    }

    /// <summary>AiServiceへの公開アクセス（スキルイニシャライザ等から参照可能）。</summary>
    public AiService AiService => _aiService;

    /// <summary>成果物管理マネージャー。</summary>
    public ArtifactManager ArtifactManager => _artifactManager;

    /// <summary>永続メモリ参照用のセッションマネージャー。</summary>
    public AgenticSessionManager? Session => _session;



    /// <summary>
    /// Switch to a thread, saving current messages back to the old thread.
    /// </summary>
    public ChatThread? CurrentThread
    {
        get => _currentThread;
        set
        {
            // Assigning the thread that is already current does nothing, so the live messages are
            // never copied onto themselves.
            if (_currentThread == value) return;
            // Save current messages back
            if (_currentThread != null)
            {
                // The old thread's list is rebuilt from ChatMessages, which holds everything added
                // since the last switch. Without this step, the messages of the thread being left
                // would be lost.
                _currentThread.Messages.Clear();
                foreach (var msg in ChatMessages)
                    _currentThread.Messages.Add(msg);
            }
            _currentThread = value;
            // The live collection is cleared and refilled, not replaced, so bindings to
            // ChatMessages stay attached.
            ChatMessages.Clear();
            if (value != null)
            {
                foreach (var msg in value.Messages)
                    ChatMessages.Add(msg);
            }
            OnPropertyChanged(nameof(CurrentThread));
        }
    }

    /// <summary>
    /// Creates a thread with a localized title, appends it and switches to it. The setter saves the
    /// previous thread's messages first.
    /// </summary>
    public void NewThread()
    {
        string label = _options.GetLanguage()?.ToUpperInvariant() == "EN" ? "New chat" : "新しいチャット";
        var thread = new ChatThread { Title = label };
        Threads.Add(thread);
        CurrentThread = thread;
    }

    public void DeleteCurrentThread()
    {
        // The last remaining thread cannot be deleted, so the panel always has a thread to show.
        if (_currentThread == null || Threads.Count <= 1) return;
        var old = _currentThread;
        int idx = Threads.IndexOf(old);
        // Clear _currentThread first to prevent setter from saving messages to deleted thread
        _currentThread = null;
        Threads.Remove(old);
        // Selects the previous neighbour, or the new first thread when the first was deleted. For
        // example, deleting index 2 of 4 selects index 1, and deleting index 0 selects the former
        // index 1, now at 0.
        int newIdx = Math.Max(0, idx - 1);
        CurrentThread = Threads[newIdx];
    }

    /// <summary>
    /// Acts only when no thread exists. It assigns the field directly because there are no earlier
    /// messages to save, and ChatMessages stays the live list of the new thread.
    /// </summary>
    protected void EnsureInitialThread()
    {
        if (Threads.Count == 0)
        {
            string label = _options.GetLanguage()?.ToUpperInvariant() == "EN" ? "New chat" : "新しいチャット";
            var thread = new ChatThread { Title = label };
            Threads.Add(thread);
            _currentThread = thread;
        }
    }

    public ICommand OpenArtifactCommand { get; private set; } = null!;
    public ICommand ShowArtifactListCommand { get; private set; } = null!;

    /// <summary>成果物の総数（UI表示用）。</summary>
    public int ArtifactCount => _artifactManager.GetCount();

    /// <summary>成果物があるかどうか。</summary>
    public bool HasAnyArtifacts => ArtifactCount > 0;

    // ========== Abstract Properties ==========

    public override bool HasApiKey => _aiService.IsConfigured;

    /// <summary>
    /// Every change of this flag notifies the alias properties and re-evaluates both execute
    /// commands and the cancel command, which enables or disables the buttons.
    /// </summary>
    public override bool IsSending
    {
        get => _isSending;
        protected set
        {
            if (_isSending == value) return;
            _isSending = value;
            OnPropertyChanged(nameof(IsSending));
            OnPropertyChanged(nameof(IsNotSending));
            OnPropertyChanged(nameof(IsAiProcessing));
            ((AsyncRelayCommand)ExecuteFromInputCommand).RaiseCanExecuteChanged();
            ((AsyncRelayCommand)ExecutePromptCommand).RaiseCanExecuteChanged();
            ((RelayCommand)CancelExecutingCommand).RaiseCanExecuteChanged();
        }
    }

    /// <summary>送信中でないか（AiInputAreaのキャンセルボタン表示用）。</summary>
    public bool IsNotSending => !IsSending;

    /// <summary>
    /// Also notifies the AiInput alias and re-evaluates the input execute command, whose CanExecute
    /// depends on non-blank text.
    /// </summary>
    public override string InputText
    {
        get => _inputText;
        set
        {
            if (_inputText == value) return;
            _inputText = value;
            OnPropertyChanged(nameof(InputText));
            OnPropertyChanged(nameof(AiInput));
            ((AsyncRelayCommand)ExecuteFromInputCommand).RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Re-evaluates only the preset execute command, which needs a non-blank id.
    /// </summary>
    public override string SelectedPromptId
    {
        get => _selectedPromptId;
        set
        {
            if (_selectedPromptId == value) return;
            _selectedPromptId = value;
            OnPropertyChanged(nameof(SelectedPromptId));
            ((AsyncRelayCommand)ExecutePromptCommand).RaiseCanExecuteChanged();
        }
    }

    public override string SelectedModelId
    {
        // With no stored choice, returns whatever model the service currently uses.
        get => _selectedModelId.Length > 0 ? _selectedModelId : _aiService.CurrentModel;
        set
        {
            if (_selectedModelId == value) return;
            _selectedModelId = value;
            // Switching the service here makes the choice apply to later runs, unless a loaded
            // preset's persona overrides it for one run.
            _aiService.SetModel(value);
            OnPropertyChanged(nameof(SelectedModelId));
            OnPropertyChanged(nameof(CurrentModelDisplay));
            OnPropertyChanged(nameof(ActiveModelDisplay));
        }
    }

    /// <summary>
    /// Plain notifying flag; the constructor starts it shown only when no key is configured.
    /// </summary>
    public override bool IsApiKeySettingsVisible
    {
        get => _isApiKeySettingsVisible;
        set
        {
            if (_isApiKeySettingsVisible == value) return;
            _isApiKeySettingsVisible = value;
            OnPropertyChanged(nameof(IsApiKeySettingsVisible));
        }
    }

    // ========== Commands ==========

    public override ICommand ExecutePromptCommand { get; }
    public override ICommand ExecuteFromInputCommand { get; }
    public override ICommand CancelExecutingCommand { get; }
    public override ICommand ClearChatHistoryCommand { get; }
    public override ICommand LoadPromptToEditorCommand { get; }
    public override ICommand SaveAsUserPromptCommand { get; }
    public override ICommand SetApiKeyCommand { get; }
    public override ICommand SelectModelCommand { get; }
    public override ICommand ToggleApiKeySettingsCommand { get; }
    public ICommand OpenSettingsCommand { get; }
    public ICommand CopyResultCommand { get; }
    public ICommand ConfirmSavePromptCommand { get; }
    public ICommand CancelSavePromptCommand { get; }
    public ICommand EditUserPromptCommand { get; }
    public ICommand ConfirmEditCommand { get; }
    public ICommand CancelEditCommand { get; }
    public ICommand DeleteUserPromptCommand { get; }
    public ICommand DuplicatePresetCommand { get; }
    public ICommand LoadUserPromptToEditorCommand { get; }

    // ========== Legacy Property Aliases ==========

    /// <summary>AIが処理中かどうか。</summary>
    public bool IsAiProcessing => IsSending;

    /// <summary>AI入力テキスト（InputTextのエイリアス）。</summary>
    public string AiInput { get => InputText; set => InputText = value; }

    /// <summary>AI結果テキスト（LastResultのエイリアス）。</summary>
    public string LastAiResult { get => LastResult; set => LastResult = value; }

    /// <summary>AI回答表示エリアを表示すべきかどうか。</summary>
    public bool IsLastAiResultVisible => HasResult;

    /// <summary>処理中テキスト（ProcessingTextのエイリアス）。</summary>
    public string AiProcessingText { get => ProcessingText; set => ProcessingText = value; }

    /// <summary>処理中モデル名（ProcessingModelNameのエイリアス）。</summary>
    public string AiProcessingModelName { get => ProcessingModelName; set => ProcessingModelName = value; }

    /// <summary>APIキーが設定済みか。</summary>
    public bool IsApiKeySet => HasApiKey;

    /// <summary>コマンドエイリアス（レガシーXAML互換）。</summary>
    public ICommand CancelCommand => CancelExecutingCommand;

    /// <summary>AI設定を開くコマンド（レガシーXAML互換）。</summary>
    public ICommand OpenAiSettingsCommand => OpenSettingsCommand;

    // ========== Concierge ==========

    public override bool IsConciergeActive => _isConciergeActive;

    /// <summary>
    /// Without concierge mode this returns a fixed English or Japanese title. Otherwise the
    /// concierge config supplies a product-specific title, and the language must equal exactly EN
    /// to get the English variant.
    /// </summary>
    public override string PanelTitle
    {
        get
        {
            if (!_isConciergeActive) return _options.GetLanguage() == "EN" ? "AI Assistant" : "AI アシスタント";
            string lang = _options.GetLanguage() == "EN" ? "en" : "ja";
            return AiConciergeConfig.GetPanelTitle(_options.ProductCode, lang);
        }
    }

    /// <summary>
    /// Empty when no persona was resolved at construction.
    /// </summary>
    public override string ConciergeRole =>
        _conciergePersona?.GetRole(_options.GetLanguage() == "EN" ? "en" : "ja") ?? "";

    // ========== Result Properties ==========

    public string LastResult
    {
        get => _lastResult;
        set
        {
            // The equality check skips notifications when the text is unchanged.
            if (_lastResult == value) return;
            _lastResult = value;
            // The alias and visibility properties are computed from this value, so they are
            // notified together with it.
            OnPropertyChanged(nameof(LastResult));
            OnPropertyChanged(nameof(HasResult));
            OnPropertyChanged(nameof(LastAiResult));
            OnPropertyChanged(nameof(IsLastAiResultVisible));
        }
    }

    /// <summary>
    /// True for any non-empty text, including cancellation and error notices.
    /// </summary>
    public bool HasResult => !string.IsNullOrEmpty(LastResult);

    public string ProcessingText
    {
        get => _processingText;
        set
        {
            // Only ProcessingText itself is notified; the AiProcessingText alias has no separate
            // notification.
            if (_processingText == value) return;
            _processingText = value;
            OnPropertyChanged(nameof(ProcessingText));
        }
    }

    public string ProcessingModelName
    {
        get => _processingModelName;
        set
        {
            // Only ProcessingModelName itself is notified; the alias has no separate notification.
            if (_processingModelName == value) return;
            _processingModelName = value;
            OnPropertyChanged(nameof(ProcessingModelName));
        }
    }

    // ========== Model Properties ==========

    /// <summary>現在のモデルの表示名。</summary>
    public string CurrentModelDisplay =>
        _aiService.CurrentModelInfo?.Label ?? _aiService.CurrentModel;

    /// <summary>UI表示名。ImageMode時はSelectedImageModelDisplay、それ以外はCurrentModelDisplay。</summary>
    public string ActiveModelDisplay => IsImageMode ? SelectedImageModelDisplay : CurrentModelDisplay;

    // ========== Image Mode Properties ==========

    public bool IsImageMode
    {
        // Text runs are skipped while this is true, and the execute commands no longer need an API
        // key.
        get => _isImageMode;
        set
        {
            // Ignored entirely when the host disabled image mode, so the flag then stays false.
            if (!_options.EnableImageMode) return;
            if (_isImageMode == value) return;
            _isImageMode = value;
            OnPropertyChanged(nameof(IsImageMode));
            OnPropertyChanged(nameof(ActiveModelDisplay));
            // Presets are filtered by mode, so the list is rebuilt whenever the mode flips.
            BuildPresetPromptGroups();
        }
    }

    /// <summary>
    /// Mirrors the host option that also gates the IsImageMode setter.
    /// </summary>
    public bool CanUseImageMode => _options.EnableImageMode;

    public string SelectedImageSize
    {
        get => _selectedImageSize;
        set
        {
            // Any string is accepted; ImageSizeOptions lists the sizes the view offers.
            if (_selectedImageSize == value) return;
            _selectedImageSize = value;
            OnPropertyChanged(nameof(SelectedImageSize));
        }
    }

    public string SelectedImageModelDisplay
    {
        get => _selectedImageModelDisplay;
        set
        {
            // Changes also notify ActiveModelDisplay, which shows this label while image mode is
            // on.
            if (_selectedImageModelDisplay != value)
            {
                _selectedImageModelDisplay = value;
                OnPropertyChanged(nameof(SelectedImageModelDisplay));
                OnPropertyChanged(nameof(ActiveModelDisplay));
            }
        }
    }

    // ========== Preset Prompt Properties ==========

    public bool IsPresetPromptsVisible
    {
        get => _isPresetPromptsVisible;
        set
        {
            if (_isPresetPromptsVisible == value) return;
            _isPresetPromptsVisible = value;
            OnPropertyChanged(nameof(IsPresetPromptsVisible));
        }
    }

    // ========== User Prompt Properties ==========

    public bool IsUserPromptsVisible
    {
        get => _isUserPromptsVisible;
        set
        {
            if (_isUserPromptsVisible == value) return;
            _isUserPromptsVisible = value;
            OnPropertyChanged(nameof(IsUserPromptsVisible));
        }
    }

    /// <summary>ユーザープロンプトが存在するか（空状態表示用）。</summary>
    public bool HasUserPrompts => UserPromptGroups.Count > 0;

    // ========== Cost Properties ==========

    public int ApiCalls
    {
        get => _apiCalls;
        // Each counter setter notifies only on a real change, so resetting an already-zero counter
        // raises nothing.
        set { if (_apiCalls != value) { _apiCalls = value; OnPropertyChanged(nameof(ApiCalls)); } }
    }

    public int InputTokens
    {
        get => _inputTokens;
        set { if (_inputTokens != value) { _inputTokens = value; OnPropertyChanged(nameof(InputTokens)); } }
    }

    public int OutputTokens
    {
        get => _outputTokens;
        set { if (_outputTokens != value) { _outputTokens = value; OnPropertyChanged(nameof(OutputTokens)); } }
    }

    // ========== Save Prompt Panel Properties ==========

    public bool IsSavePromptPanelOpen
    {
        get => _isSavePromptPanelOpen;
        set
        {
            if (_isSavePromptPanelOpen == value) return;
            _isSavePromptPanelOpen = value;
            OnPropertyChanged(nameof(IsSavePromptPanelOpen));
        }
    }

    public string SavePromptLabel
    {
        get => _savePromptLabel;
        set
        {
            if (_savePromptLabel == value) return;
            _savePromptLabel = value;
            OnPropertyChanged(nameof(SavePromptLabel));
        }
    }

    public string SavePromptCategory
    {
        get => _savePromptCategory;
        set
        {
            if (_savePromptCategory == value) return;
            _savePromptCategory = value;
            OnPropertyChanged(nameof(SavePromptCategory));
        }
    }

    public string? SavePromptText
    {
        get => _savePromptText;
        set
        {
            if (_savePromptText == value) return;
            _savePromptText = value;
            OnPropertyChanged(nameof(SavePromptText));
        }
    }

    // ========== Edit Prompt Panel Properties ==========

    public bool IsEditingPrompt
    {
        get => _isEditingPrompt;
        set
        {
            if (_isEditingPrompt == value) return;
            _isEditingPrompt = value;
            OnPropertyChanged(nameof(IsEditingPrompt));
        }
    }

    public string EditLabel
    {
        get => _editLabel;
        set
        {
            if (_editLabel == value) return;
            _editLabel = value;
            OnPropertyChanged(nameof(EditLabel));
        }
    }

    public string EditPrompt
    {
        get => _editPrompt;
        set
        {
            if (_editPrompt == value) return;
            _editPrompt = value;
            OnPropertyChanged(nameof(EditPrompt));
        }
    }

    public string EditCategory
    {
        get => _editCategory;
        set
        {
            if (_editCategory == value) return;
            _editCategory = value;
            OnPropertyChanged(nameof(EditCategory));
        }
    }

    public string EditIcon
    {
        get => _editIcon;
        set
        {
            if (_editIcon == value) return;
            _editIcon = value;
            OnPropertyChanged(nameof(EditIcon));
        }
    }

    // ========== Execution ==========

    private async Task ExecuteFromInputAsync()
    {
        // Sends the trimmed text and leaves the input box unchanged.
        if (string.IsNullOrWhiteSpace(InputText)) return;
        await ExecutePromptCoreAsync(InputText.Trim());
    }

    private async Task ExecuteSelectedPromptAsync()
    {
        // Looks the id up in all built-in presets, not in the filtered groups, and runs the prompt
        // in the current language. Unknown ids and blank prompts do nothing.
        if (string.IsNullOrWhiteSpace(SelectedPromptId)) return;
        string lang = _options.GetLanguage();
        var preset = FindPresetById(SelectedPromptId);
        if (preset == null) return;
        string prompt = preset.GetPrompt(lang);
        if (string.IsNullOrWhiteSpace(prompt)) return;
        await ExecutePromptCoreAsync(prompt);
    }

    /// <summary>
    /// In text mode, shows the user message at once and keeps the assistant reply hidden until the
    /// run ends. Cancellation and other exceptions still append the reply, carrying a notice, and
    /// the finally block restores the model and clears all per-run state.
    /// </summary>
    private async Task ExecutePromptCoreAsync(string prompt)
    {
        if (IsImageMode)
        {
            await ExecuteImagePromptAsync(prompt);
            // As in the text path, a loaded preset or user prompt applies to one run only.
            _loadedPreset = null;
            _loadedUserPrompt = null;
            return;
        }

        // Without a key the text path returns silently, and the loaded preset stays in place for a
        // later run.
        if (!HasApiKey) return;

        // プリセット/プロンプトのモデル切り替え
        string prevModelId = _aiService.CurrentModel;
        // Tells the finally block whether prevModelId must be restored.
        bool modelSwitched = false;

        // A loaded preset whose recommended persona uses another model switches the service for
        // this run only.
        if (_loadedPreset?.Source is { } preset)
        {
            var persona = AiPersona.FindById(preset.RecommendedPersonaId);
            if (persona != null && persona.ModelId != _aiService.CurrentModel)
            {
                _aiService.SetModel(persona.ModelId);
                modelSwitched = true;
            }
        }
        // Usage is counted before the send, so a failed or cancelled run still counts.
        if (_loadedUserPrompt?.Source is { } userPrompt)
        {
            _promptPresetService.IncrementUsage(userPrompt.Id);
        }

        // The user message appears at once; the assistant reply is added only after the run ends.
        ChatMessages.Add(new ChatMessageVm { Role = ChatRole.User, Content = prompt });

        // Execution log entry
        var logEntry = new ExecutionLogEntry
        {
            PromptName = _loadedPreset?.Label ?? _loadedUserPrompt?.Label
                ?? (prompt.Length > 30 ? prompt[..30] + "..." : prompt),
            ModelName = CurrentModelDisplay,
            PromptText = prompt,
        };
        // Inserted at index 0 so the log reads newest first. A typed 45-character prompt with no
        // loaded preset is labelled by its first 30 characters plus an ellipsis.
        ExecutionLog.Insert(0, logEntry);

        // Pending assistant message — will be added to collection when execution completes
        var pendingMessage = new ChatMessageVm { Role = ChatRole.Assistant, Content = "" };

        // Set before sending, so both execute commands disable and cancel enables for the whole
        // run.
        IsSending = true;
        ProcessingModelName = CurrentModelDisplay;
        ProcessingText = GetLocalizedString("Ai.Processing", "Processing...");
        // Clearing the result hides the previous answer while this run is processing.
        LastResult = "";

        // Store current execution context for OnIterationCompleted callback
        _currentLogEntry = logEntry;
        // Read by SendWithSessionAsync to build the callback that mirrors tool steps into this log
        // entry and reply.
        _currentPendingMessage = pendingMessage;

        // A local reference is kept so that the finally block disposes this run's source even if
        // _cts has been replaced.
        var cts = new CancellationTokenSource();
        _cts = cts;

        try
        {
            var response = await SendWithSessionAsync(prompt, cts.Token);

            // 成果物解析
            var artifactResult = _artifactManager.ProcessResponse(
                response.Text, _aiService.CurrentModel, prompt);
            // When artifacts are found, the reply shows the manager's display text instead of the
            // raw response; OnPromptExecuted still receives the raw text.
            LastResult = artifactResult.HasArtifacts ? artifactResult.DisplayText : response.Text;
            pendingMessage.Content = LastResult;

            // 成果物リンクを追加
            if (artifactResult.HasArtifacts)
            {
                // Each stored artifact becomes a link on the reply, with an icon chosen from its
                // type.
                foreach (var art in artifactResult.Entries)
                {
                    pendingMessage.Artifacts.Add(new ArtifactLink
                    {
                        Id = art.Id,
                        Title = art.Title,
                        Icon = ArtifactParser.GetTypeIcon(art.Type),
                        Type = art.Type
                    });
                }
                // The count comes from the manager, so its bindings are refreshed only when new
                // artifacts were stored.
                OnPropertyChanged(nameof(ArtifactCount));
                OnPropertyChanged(nameof(HasAnyArtifacts));
            }

            // All processing done — now add messages to collection
            ChatMessages.Add(pendingMessage);

            // The call counter adds the session's iteration count, not one per send.
            ApiCalls += response.Iterations;
            InputTokens += response.InputTokens;
            OutputTokens += response.OutputTokens;
            logEntry.Result = LastResult;
            logEntry.Status = "completed";
            // Invoked only on success, with the unprocessed reply text and the full response.
            _options.OnPromptExecuted?.Invoke(response.Text, response);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run is logged with status "error", and its result is the localized
            // cancellation text.
            LastResult = GetLocalizedString("Ai.Cancelled", "Cancelled.");
            pendingMessage.Content = LastResult;
            ChatMessages.Add(pendingMessage);
            logEntry.Status = "error";
            logEntry.Result = LastResult;
        }
        catch (Exception ex)
        {
            // Any other failure shows the exception message both as the result and in the chat.
            LastResult = $"Error: {ex.Message}";
            pendingMessage.Content = LastResult;
            ChatMessages.Add(pendingMessage);
            logEntry.Status = "error";
            logEntry.Result = LastResult;
        }
        finally
        {
            // モデルを元に戻す
            if (modelSwitched)
                _aiService.SetModel(prevModelId);
            // Cleared on every outcome, so a loaded preset or user prompt affects one run only.
            _loadedPreset = null;
            _loadedUserPrompt = null;
            _currentLogEntry = null;
            _currentPendingMessage = null;
            IsSending = false;
            // Clears the shared field only if no other run has replaced it, then disposes this
            // run's source.
            if (_cts == cts) _cts = null;
            cts.Dispose();
        }
    }

    /// <summary>
    /// AgenticSessionManager を使ってマルチターン対話を実行する。
    /// コード生成結果は SessionCallback 経由でUIにリアルタイム反映される。
    /// </summary>
    private async Task<AgenticResponse> SendWithSessionAsync(string userPrompt, CancellationToken ct)
    {
        // Builds the system prompt in a fixed order, with a blank line between parts: host prompt,
        // concierge extension, artifact instructions, preset extension.
        string lang = _options.GetLanguage();
        string systemPrompt = _options.GetSystemPrompt(lang);

        // Concierge mode: ペルソナプロンプトを付加
        if (_isConciergeActive)
        {
            // Languages other than EN map to the Japanese concierge text.
            string langCode = lang == "EN" ? "en" : "ja";
            string conciergePrompt = AiConciergeConfig.GetSystemPromptExtension(_options.ProductCode, langCode);
            if (!string.IsNullOrEmpty(conciergePrompt))
                systemPrompt += "\n\n" + conciergePrompt;
        }

        // 成果物出力指令（#ARTIFACT記法）を常に付加
        string artifactLangCode = lang == "EN" ? "en" : "ja";
        // Artifact instructions are appended on every run, whatever the mode, preset or concierge
        // setting.
        string artifactExtension = ArtifactParser.GetSystemPromptExtension(artifactLangCode);
        systemPrompt += "\n\n" + artifactExtension;

        // プリセットのsystemPromptExtensionを付加
        if (_loadedPreset?.Source?.HasSystemPromptExtension == true)
        {
            // Added only when the loaded preset declares an extension and it is non-empty for the
            // current language.
            string presetExtension = _loadedPreset.Source.GetSystemPromptExtension(lang);
            if (!string.IsNullOrEmpty(presetExtension))
                systemPrompt += "\n\n" + presetExtension;
        }

        // Bridge AgenticSessionManager callbacks to ExecutionLogEntry for real-time UI
        var internalCallback = _currentLogEntry != null
            ? new InternalSessionCallback(_currentLogEntry, _currentPendingMessage, _options.SessionCallback)
            : null;

        // Tool 配線
        var tools = _options.GetToolDefinitions?.Invoke();
        // Both tool delegates are optional; when the host supplies none, tools and executor stay
        // null.
        var toolExecutor = _options.CreateToolExecutor?.Invoke();

        // Uses the wrapping callback when a log entry is active and otherwise the host's callback.
        // The memory cache set through UpdateMemoryCache takes precedence over the host's cache.
        var sessionOptions = new SessionOptions
        {
            SystemPrompt = systemPrompt,
            Tools = tools,
            ToolExecutor = toolExecutor,
            Callback = internalCallback ?? _options.SessionCallback,
            MemoryHotCache = _currentMemoryCache ?? _options.MemoryHotCache,
            Locale = lang == "EN" ? "en" : "ja",
        };

        // セッションを都度作成（Provider切り替えに対応）
        _session = new AgenticSessionManager(_aiService.Provider, sessionOptions);

        // The previous manager is dropped, so ClearChat and the Session property always refer to
        // this run's manager.
        return await _session.SendAsync(userPrompt, ct);
    }

    /// <summary>
    /// SessionCallback wrapper that updates ExecutionLogEntry.Steps on the UI thread.
    /// Also adds the steps to the pending message's ToolSteps for CoT step display.
    /// </summary>
    private sealed class InternalSessionCallback : ISessionCallback
    {
        /// <summary>
        /// Log entry and pending reply of the single run this callback was built for. The pending
        /// reply may be null.
        /// </summary>
        private readonly ExecutionLogEntry _logEntry;
        private readonly ChatMessageVm? _pendingMessage;
        private readonly ISessionCallback? _externalCallback;

        public InternalSessionCallback(ExecutionLogEntry logEntry, ChatMessageVm? pendingMessage, ISessionCallback? externalCallback)
        {
            _logEntry = logEntry;
            _pendingMessage = pendingMessage;
            _externalCallback = externalCallback;
        }

        /// <summary>
        /// Adds the step through Dispatcher.Invoke, so both bound collections change on the UI
        /// thread whichever thread the session calls from, and then forwards the event to the host
        /// callback.
        /// </summary>
        public void OnToolExecuting(string toolName)
        {
            var step = $"🔧 {toolName}";
            System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
            {
                _logEntry.Steps.Add(step);
                // CoTステップメッセージとしても記録
                _pendingMessage?.ToolSteps.Add(step);
            });
            _externalCallback?.OnToolExecuting(toolName);
        }

        /// <summary>
        /// Only failures add a step; successful tool runs are forwarded without a log line.
        /// </summary>
        public void OnToolExecuted(string toolName, bool isError)
        {
            if (isError)
            {
                var step = $"❌ {toolName} failed";
                System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                {
                    _logEntry.Steps.Add(step);
                    _pendingMessage?.ToolSteps.Add(step);
                });
            }
            _externalCallback?.OnToolExecuted(toolName, isError);
        }

        /// <summary>
        /// Passes iteration progress straight to the host callback without touching the log.
        /// </summary>
        public void OnIterationCompleted(int current, int max)
        {
            _externalCallback?.OnIterationCompleted(current, max);
        }

        public void OnMemoryExtracted(IReadOnlyList<MemoryEntry> entries)
        {
            _externalCallback?.OnMemoryExtracted(entries);
        }
    }

    /// <summary>
    /// Returns at once, with an explanatory result, when neither image provider has a key. This
    /// path adds no chat messages or log entries, but it shares IsSending and _cts with the text
    /// path so the cancel command works.
    /// </summary>
    private async Task ExecuteImagePromptAsync(string prompt)
    {
        var config = _aiService.Config;
        if (string.IsNullOrEmpty(config.GetApiKey(AiProviderType.OpenAi)) &&
            string.IsNullOrEmpty(config.GetApiKey(AiProviderType.Gemini)))
        {
            LastResult = GetLocalizedString("Ai.ImageKeyRequired",
                "Image generation requires an OpenAI or Gemini API key. Open AI Settings to configure.");
            return;
        }

        // Shows the image model label as the processing model instead of the chat model.
        IsSending = true;
        ProcessingModelName = SelectedImageModelDisplay;
        ProcessingText = GetLocalizedString("Ai.Processing", "Processing...");
        LastResult = "";

        var cts = new CancellationTokenSource();
        _cts = cts;

        try
        {
            // A new image service is created per request and disposed when the try block ends.
            using var imageService = new AiImageService(config);
            var result = await imageService.GenerateImageAsync(new AiImageRequest
            {
                Prompt = prompt,
                Size = SelectedImageSize
            }, cts.Token);

            if (result.Success)
            {
                LastResult = GetLocalizedString("Ai.ImageGenerated", "Image generated.");
                // On success the image path is passed to the hook, which does nothing unless a
                // subclass overrides it.
                OnImageGenerated(result.ImagePath!);
            }
            else
            {
                // A failure without a message falls back to a fixed English text.
                LastResult = result.ErrorMessage ?? "Image generation failed.";
            }
        }
        catch (OperationCanceledException)
        {
            LastResult = GetLocalizedString("Ai.Cancelled", "Cancelled.");
        }
        catch (Exception ex)
        {
            LastResult = $"Error: {ex.Message}";
        }
        finally
        {
            // The cleanup matches the text path, releasing the shared source only if it is still
            // this request's.
            IsSending = false;
            if (_cts == cts) _cts = null;
            cts.Dispose();
        }
    }

    /// <summary>画像生成完了時のフック（サブクラスでオーバーライド可能）。</summary>
    protected virtual void OnImageGenerated(string imagePath) { }

    /// <summary>
    /// Only signals the running request's token; disposal stays with that request's finally block.
    /// </summary>
    private void CancelProcessing()
    {
        _cts?.Cancel();
    }

    /// <summary>
    /// Parents the dialog to the active window, falling back to the main window, and does nothing
    /// when neither exists.
    /// </summary>
    private void OpenSettings()
    {
        var win = System.Windows.Application.Current.Windows.OfType<System.Windows.Window>()
                      .FirstOrDefault(w => w.IsActive) ?? System.Windows.Application.Current.MainWindow;
        if (win == null) return;

        // The dialog always uses the light theme; any language other than EN gives the Japanese
        // UI.
        var theme = Theme.InsightTheme.Create(Theme.InsightThemeMode.Light);
        string lang = _options.GetLanguage() == "EN" ? "en" : "ja";
        _aiService.ShowSettingsDialog(win, theme, _options.ProductName, lang);
        // The key, provider and model may have changed in the dialog, so after it closes the model
        // selection falls back to the service's current model and the bindings are refreshed.
        _selectedModelId = "";
        OnPropertyChanged(nameof(HasApiKey));
        OnPropertyChanged(nameof(SelectedModelId));
        OnPropertyChanged(nameof(CurrentModelDisplay));
        OnPropertyChanged(nameof(ActiveModelDisplay));
    }

    /// <summary>
    /// Clears the latest session's history, the current thread's messages, the log and the
    /// counters, then re-adds the welcome message. Other threads keep their messages.
    /// </summary>
    private void ClearChat()
    {
        _session?.ClearHistory();
        ChatMessages.Clear();
        ExecutionLog.Clear();
        LastResult = "";
        ApiCalls = 0;
        InputTokens = 0;
        OutputTokens = 0;
        AddWelcomeMessage();
    }

    // ========== Preset Prompt Methods ==========

    public void BuildPresetPromptGroups()
    {
        // Rebuilds the list from the host's presets, filtered by the current mode and the optional
        // host filter. Groups follow the order in which each category first appears, because
        // Distinct keeps first occurrences.
        PresetPromptGroups.Clear();
        string lang = _options.GetLanguage();

        var allPresets = _options.GetBuiltInPresets?.Invoke() ?? [];
        var filtered = allPresets.Where(p => p.IsImageMode == _isImageMode);

        if (_options.FilterPresets != null)
            filtered = filtered.Where(_options.FilterPresets);

        var presets = filtered.ToArray();

        var categories = presets.Select(p => p.GetCategory(lang)).Distinct().ToArray();

        for (int i = 0; i < categories.Length; i++)
        {
            string category = categories[i];
            var group = new PresetPromptGroupVm
            {
                CategoryName = category
            };

            foreach (var preset in presets.Where(p => p.GetCategory(lang) == category))
            {
                string promptText = preset.GetPrompt(lang);
                // Tooltips show at most 100 characters; a 250-character prompt shows the first 100
                // followed by an ellipsis.
                string tooltip = promptText.Length > 100
                    ? promptText[..100] + "..."
                    : promptText;

                // Image presets show the image model label. Text presets show the persona model's
                // label with its cost indicator.
                group.Prompts.Add(new PresetPromptVm
                {
                    Id = preset.Id,
                    Label = preset.GetLabel(lang),
                    Icon = preset.Icon,
                    Tooltip = tooltip,
                    RecommendedModelIndex = preset.RecommendedModelIndex,
                    ModelDisplay = preset.IsImageMode
                        ? SelectedImageModelDisplay
                        : FormatModelDisplay(preset.RecommendedPersonaId, lang),
                    Source = preset
                });
            }

            PresetPromptGroups.Add(group);
        }
    }

    // ========== User Prompt Methods ==========

    public void RefreshUserPromptGroups()
    {
        // Groups saved prompts by category, putting blank categories under General, and sorts the
        // groups by name. Within a group the most recently used prompts come first, and never-used
        // ones sort last through DateTime.MinValue.
        UserPromptGroups.Clear();
        string lang = _options.GetLanguage();

        var allPresets = _promptPresetService.LoadAll();

        var grouped = allPresets
            .GroupBy(p => string.IsNullOrWhiteSpace(p.Category) ? "General" : p.Category);

        foreach (var group in grouped.OrderBy(g => g.Key))
        {
            var vmGroup = new UserPromptGroupVm { CategoryName = group.Key };

            foreach (var p in group.OrderByDescending(p => p.LastUsedAt ?? DateTime.MinValue))
            {
                // Uses the same 100-character tooltip cut as the built-in presets.
                string tooltip = p.SystemPrompt.Length > 100
                    ? p.SystemPrompt[..100] + "..."
                    : p.SystemPrompt;

                // The model label stays empty when no model id is stored or the registry does not
                // know it.
                vmGroup.Prompts.Add(new UserPromptVm
                {
                    Id = p.Id,
                    Label = p.Name,
                    Icon = p.Icon ?? "📌",
                    Tooltip = tooltip,
                    IsFavorite = p.IsPinned,
                    ModelDisplay = string.IsNullOrEmpty(p.ModelId)
                        ? ""
                        : AI.AiModelRegistry.GetModel(p.ModelId)?.Label ?? "",
                    Source = p
                });
            }

            UserPromptGroups.Add(vmGroup);
        }

        // HasUserPrompts is computed, so it is notified explicitly after the rebuild.
        OnPropertyChanged(nameof(HasUserPrompts));
    }

    /// <summary>言語切り替え時のリフレッシュ。</summary>
    public void RefreshForLanguageChange()
    {
        // Rebuilds only the built-in presets, because their labels and categories depend on the
        // language.
        BuildPresetPromptGroups();
        OnPropertyChanged(nameof(CurrentModelDisplay));
        OnPropertyChanged(nameof(ActiveModelDisplay));
        // The concierge title and role depend on the language only in concierge mode.
        if (_isConciergeActive)
        {
            OnPropertyChanged(nameof(PanelTitle));
            OnPropertyChanged(nameof(ConciergeRole));
        }
    }

    /// <summary>
    /// Accepts either a preset view model or a preset id from the view; any other parameter is
    /// ignored.
    /// </summary>
    private void LoadPresetToEditorFromObject(object? param)
    {
        if (param is PresetPromptVm preset)
        {
            LoadPresetVmToEditor(preset);
        }
        else if (param is string presetId)
        {
            LoadPresetByIdToEditor(presetId);
        }
    }

    /// <summary>プリセットVMをエディタに展開。</summary>
    private void LoadPresetVmToEditor(PresetPromptVm vm)
    {
        // Null items and view models without a source are ignored.
        if (vm?.Source == null) return;
        string lang = _options.GetLanguage();
        InputText = vm.Source.GetPrompt(lang);
        // Switching mode to match the preset may rebuild the preset groups. The stored vm stays
        // usable, because later runs read only its Source and Label.
        IsImageMode = vm.Source.IsImageMode;
        // Loading a preset drops any loaded user prompt, so only one source applies to the next
        // run.
        _loadedPreset = vm;
        _loadedUserPrompt = null;
        // Setting the id also enables the preset execute command.
        SelectedPromptId = vm.Id;
    }

    /// <summary>プリセットIDからエディタに展開。</summary>
    private void LoadPresetByIdToEditor(string presetId)
    {
        if (string.IsNullOrEmpty(presetId)) return;
        // Searches only the groups currently shown, so an id filtered out for the current mode
        // loads nothing.
        foreach (var group in PresetPromptGroups)
        {
            var found = group.Prompts.FirstOrDefault(p => p.Id == presetId);
            if (found != null)
            {
                LoadPresetVmToEditor(found);
                return;
            }
        }
    }

    /// <summary>
    /// Puts the saved prompt text into the editor but leaves the image mode and selected id as they
    /// are.
    /// </summary>
    private void LoadUserPromptToEditor(UserPromptVm vm)
    {
        if (vm?.Source == null) return;
        InputText = vm.Source.SystemPrompt;
        _loadedUserPrompt = vm;
        _loadedPreset = null;
    }

    private void BeginSavePrompt()
    {
        // Blank input does nothing, so the panel never opens empty.
        if (string.IsNullOrWhiteSpace(InputText)) return;
        SavePromptText = InputText.Trim();
        // The default label is the first 20 characters of the trimmed text plus an ellipsis. For
        // example, "Summarize this report for me" (28 characters) becomes "Summarize this
        // repor...".
        SavePromptLabel = SavePromptText.Length > 20
            ? SavePromptText[..20] + "..."
            : SavePromptText;
        SavePromptCategory = "";
        IsSavePromptPanelOpen = true;
    }

    private void ConfirmSavePrompt()
    {
        // Checks both label and text, since the command checks only the label.
        if (string.IsNullOrWhiteSpace(SavePromptLabel) || string.IsNullOrWhiteSpace(SavePromptText)) return;

        // Creation and modification times are both set to local time; no icon or model is set
        // here.
        var prompt = new UserPromptPreset
        {
            Id = PromptPresetService.GenerateId(),
            Name = SavePromptLabel.Trim(),
            SystemPrompt = SavePromptText.Trim(),
            Category = SavePromptCategory?.Trim() ?? "",
            CreatedAt = DateTime.Now,
            ModifiedAt = DateTime.Now,
        };

        _promptPresetService.Add(prompt);
        IsSavePromptPanelOpen = false;
        SavePromptLabel = "";
        SavePromptCategory = "";
        SavePromptText = null;
        // Reloads from the service so that the new prompt appears in its category group.
        RefreshUserPromptGroups();
    }

    private void CancelSavePrompt()
    {
        IsSavePromptPanelOpen = false;
        SavePromptLabel = "";
        SavePromptCategory = "";
        SavePromptText = null;
    }

    /// <summary>
    /// Opens the save panel prefilled from a built-in preset in the current language. Nothing is
    /// stored until the user confirms.
    /// </summary>
    private void DuplicatePreset(PresetPromptVm preset)
    {
        if (preset?.Source == null) return;
        string lang = _options.GetLanguage();
        SavePromptText = preset.Source.GetPrompt(lang);
        SavePromptLabel = preset.Source.GetLabel(lang);
        SavePromptCategory = preset.Source.GetCategory(lang);
        IsSavePromptPanelOpen = true;
    }

    private void BeginEditPrompt(UserPromptVm item)
    {
        // Null items and view models without a source are ignored, and the panel stays closed.
        if (item?.Source == null) return;
        _editingUserPrompt = item;
        EditLabel = item.Source.Name;
        EditPrompt = item.Source.SystemPrompt;
        EditCategory = item.Source.Category;
        EditIcon = item.Source.Icon ?? "📌";
        IsEditingPrompt = true;
    }

    private void ConfirmEdit()
    {
        if (_editingUserPrompt?.Source == null || string.IsNullOrWhiteSpace(EditLabel)) return;

        // The source object is modified in place, then passed to the service under its own id.
        var updated = _editingUserPrompt.Source;
        updated.Name = EditLabel.Trim();
        updated.SystemPrompt = EditPrompt.Trim();
        updated.Category = EditCategory?.Trim() ?? "";
        // A blank icon is replaced by the default pin.
        updated.Icon = string.IsNullOrWhiteSpace(EditIcon) ? "📌" : EditIcon.Trim();
        updated.ModifiedAt = DateTime.Now;

        _promptPresetService.Update(updated.Id, updated);
        IsEditingPrompt = false;
        _editingUserPrompt = null;
        // Rebuilds the groups because the name, category or icon may have changed.
        RefreshUserPromptGroups();
    }

    private void CancelEdit()
    {
        IsEditingPrompt = false;
        _editingUserPrompt = null;
    }

    /// <summary>
    /// Removing a prompt also closes any open edit panel, whichever prompt it was editing.
    /// </summary>
    private void DeleteUserPrompt(UserPromptVm item)
    {
        if (item?.Source == null) return;
        _promptPresetService.Remove(item.Source.Id);
        IsEditingPrompt = false;
        _editingUserPrompt = null;
        RefreshUserPromptGroups();
    }

    // ========== Model Selection ==========

    private void SelectModel(string modelId)
    {
        // Empty ids are ignored; other ids go through the SelectedModelId setter, which also
        // switches the service.
        if (string.IsNullOrEmpty(modelId)) return;
        SelectedModelId = modelId;
    }

    // ========== Memory Integration ==========

    /// <summary>AiMemoryChartPanelからメモリキャッシュを参照するためのメソッド。</summary>
    public void UpdateMemoryCache(AiMemoryHotCache cache)
    {
        // Replaces the cache used by later runs. Until this is called, the host's MemoryHotCache
        // is used.
        _currentMemoryCache = cache;
    }

    // ========== Private Helpers ==========

    private void AddWelcomeMessage()
    {
        // The fallback is empty, so no welcome message is added when the resource is missing.
        string welcome = GetLocalizedString("Chat_WelcomeMessage", "");
        if (!string.IsNullOrEmpty(welcome))
        {
            ChatMessages.Add(new ChatMessageVm
            {
                Role = ChatRole.Assistant,
                Content = welcome,
                IsWelcome = true,
            });
        }
    }

    /// <summary>
    /// Disposes the service and any cancellation source still held.
    /// </summary>
    public void Dispose()
    {
        _aiService.Dispose();
        _cts?.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Searches all built-in presets, ignoring the mode and the host filter.
    /// </summary>
    private PresetPrompt? FindPresetById(string id)
    {
        var presets = _options.GetBuiltInPresets?.Invoke() ?? [];
        return presets.FirstOrDefault(p => p.Id == id);
    }

    /// <summary>
    /// An unknown persona gives an empty string. A persona whose model is not in ClaudeModels falls
    /// back to the persona's localized name.
    /// </summary>
    private static string FormatModelDisplay(string personaId, string lang)
    {
        var persona = AiPersona.FindById(personaId);
        if (persona == null) return "";
        var model = ClaudeModels.GetModel(persona.ModelId);
        return model != null
            ? $"{model.Label} {model.CostIndicator}"
            : persona.GetName(lang);
    }

    /// <summary>
    /// Returns the fallback when there is no application, no resource under the key, or a resource
    /// that is not a string.
    /// </summary>
    private static string GetLocalizedString(string key, string fallback)
    {
        return System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;
    }
}
