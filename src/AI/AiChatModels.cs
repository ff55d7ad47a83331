using System.Collections.ObjectModel;
using System.ComponentModel;
using QuadeNo.AI.Artifact;

namespace QuadeNo.AI;

/// <summary>チャットメッセージの話者。</summary>
public enum ChatRole
{
    User,
    Assistant,
    System
}

/// <summary>チャットの吹き出し 1 件。</summary>
public class ChatMessageVm
{
    public ChatRole Role { get; init; }
    public string Content { get; set; } = "";
    /// <summary>ウェルカムメッセージか。</summary>
    public bool IsWelcome { get; init; }
    public ObservableCollection<ArtifactLink> Artifacts { get; } = [];
    /// <summary>ツール実行の途中経過（🔧 / ❌ の行）。</summary>
    public ObservableCollection<string> ToolSteps { get; } = [];
}

/// <summary>メッセージに付く成果物へのリンク。</summary>
public class ArtifactLink
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Icon { get; init; } = "";
    public ArtifactType Type { get; init; }
}

/// <summary>会話スレッド（非アクティブ中はメッセージを保持する）。</summary>
public class ChatThread
{
    public string Title { get; set; } = "";
    public ObservableCollection<ChatMessageVm> Messages { get; } = [];
}

/// <summary>実行ログの 1 行。Result と Status は実行後に更新される。</summary>
public class ExecutionLogEntry : INotifyPropertyChanged
{
    private string _result = "";
    private string _status = "running";

    public event PropertyChangedEventHandler? PropertyChanged;

    public string PromptName { get; init; } = "";
    public string ModelName { get; init; } = "";
    public string PromptText { get; init; } = "";
    public ObservableCollection<string> Steps { get; } = [];

    public string Result
    {
        get => _result;
        set { _result = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Result))); }
    }

    /// <summary>"running" / "completed" / "error"。</summary>
    public string Status
    {
        get => _status;
        set { _status = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status))); }
    }
}

/// <summary>
/// 製品に組み込みのプリセットプロンプト。lang は "JA" / "EN"。
/// </summary>
public class PresetPrompt
{
    public string Id { get; init; } = "";
    public string Icon { get; init; } = "";
    /// <summary>画像生成用のプリセットか。</summary>
    public bool IsImageMode { get; init; }
    /// <summary>推奨ペルソナ（AiPersona の ID）。実行時にそのモデルへ切り替える。</summary>
    public string RecommendedPersonaId { get; init; } = "";
    public int RecommendedModelIndex { get; init; }
    public string LabelJa { get; init; } = "";
    public string LabelEn { get; init; } = "";
    public string CategoryJa { get; init; } = "";
    public string CategoryEn { get; init; } = "";
    public string PromptJa { get; init; } = "";
    public string PromptEn { get; init; } = "";
    public string SystemPromptExtensionJa { get; init; } = "";
    public string SystemPromptExtensionEn { get; init; } = "";

    public bool HasSystemPromptExtension => SystemPromptExtensionJa.Length > 0 || SystemPromptExtensionEn.Length > 0;

    public string GetLabel(string lang) => IsEn(lang) ? LabelEn : LabelJa;
    public string GetCategory(string lang) => IsEn(lang) ? CategoryEn : CategoryJa;
    public string GetPrompt(string lang) => IsEn(lang) ? PromptEn : PromptJa;
    public string GetSystemPromptExtension(string lang) => IsEn(lang) ? SystemPromptExtensionEn : SystemPromptExtensionJa;

    private static bool IsEn(string lang) => string.Equals(lang, "EN", StringComparison.OrdinalIgnoreCase);
}

/// <summary>プリセットプロンプトのカテゴリ。</summary>
public class PresetPromptGroupVm
{
    public string CategoryName { get; init; } = "";
    public ObservableCollection<PresetPromptVm> Prompts { get; } = [];
}

/// <summary>プリセットプロンプトの一覧行。</summary>
public class PresetPromptVm
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string Icon { get; init; } = "";
    public string Tooltip { get; init; } = "";
    public int RecommendedModelIndex { get; init; }
    public string ModelDisplay { get; init; } = "";
    public PresetPrompt? Source { get; init; }
}

/// <summary>マイプロンプトのカテゴリ。</summary>
public class UserPromptGroupVm
{
    public string CategoryName { get; init; } = "";
    public ObservableCollection<UserPromptVm> Prompts { get; } = [];
}

/// <summary>マイプロンプトの一覧行。</summary>
public class UserPromptVm
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string Icon { get; init; } = "";
    public string Tooltip { get; init; } = "";
    public bool IsFavorite { get; init; }
    public string ModelDisplay { get; init; } = "";
    public UserPromptPreset? Source { get; init; }
}
