using QuadeNo.Theme;

namespace QuadeNo.AI;

/// <summary>プロンプトプリセット管理ダイアログのオプション</summary>
public sealed class PromptPresetManagerOptions
{
    /// <summary>テーマ</summary>
    public InsightTheme? Theme { get; set; }

    /// <summary>プリセットサービス</summary>
    public PromptPresetService? PresetService { get; set; }

    /// <summary>言語（"ja" / "en"）</summary>
    public string Locale { get; set; } = "ja";
}
