using System.Collections.Generic;
using QuadeNo.Theme;

namespace QuadeNo.AI;

/// <summary>
/// プロンプトプリセット編集ダイアログ（<see cref="PromptPresetEditorDialog"/>）の生成オプション。
/// </summary>
public sealed class PromptPresetEditorOptions
{
    /// <summary>テーマ（ダイアログ配色に使用）。</summary>
    public InsightTheme Theme { get; set; } = null!;

    /// <summary>
    /// 編集対象のプリセット。
    /// null なら新規追加モード（既定プロンプト利用時のカスタマイズダイアログからの呼出し）。
    /// </summary>
    public UserPromptPreset? Preset { get; set; }

    /// <summary>
    /// 既定プロンプトのソース本文。
    /// </summary>
    public string? SourcePromptText { get; set; }

    /// <summary>
    /// 既定プロンプトの名称（新規追加時に候補名の初期値として利用）。
    /// </summary>
    public string? SourcePromptName { get; set; }

    /// <summary>
    /// カテゴリ（ドロップダウンの初期選択に利用）。
    /// </summary>
    public string? SourceCategory { get; set; }

    /// <summary>
    /// 既定プロンプトを利用中 = インスタンスカスタマイズモードを示すフラグ。
    /// 名称が保護される。
    /// </summary>
    public bool IsCustomizeMode { get; set; }

    /// <summary>
    /// 候補カテゴリ一覧。指定がない場合は UserPromptPresetStore から取得した既定のカテゴリを利用する。
    /// </summary>
    public IEnumerable<string>? ExistingCategories { get; set; }

    /// <summary>検証エラー用ローカライズ辞書のロケール（既定: ja）。</summary>
    public string Locale { get; set; } = "ja";
}
