/*
 * Holds data for a module management screen: event arguments reporting a module's id and its new
 * enabled state, and a row view model with a module's id, static info, enabled flag, plan and
 * dependency checks, lock flags and status text. An internal per-module setting pairs an enabled
 * flag with a dictionary of named values. No logic here sets or checks these flags.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace QuadeNo.Addon;

/// <summary>
/// イベント引数：モジュールのトグル結果通知
/// </summary>
public class ModuleStateChangedEventArgs : EventArgs
{
    public string ModuleId { get; }
    public bool IsEnabled { get; }

    public ModuleStateChangedEventArgs(string moduleId, bool isEnabled)
    {
        ModuleId = moduleId;
        IsEnabled = isEnabled;
    }
}

/// <summary>
/// 拡張機能管理画面の行 ViewModel
/// </summary>
public class AddonModuleViewModel
{
    /// <summary>モジュール ID（JSON に保存するキー）</summary>
    public string ModuleId { get; set; } = string.Empty;

    /// <summary>静的メタ情報</summary>
    public AddonModuleInfo Info { get; set; } = new();

    /// <summary>ユーザーが ON にしているか</summary>
    public bool IsEnabled { get; set; }

    /// <summary>現在の契約プランで ON にできるか</summary>
    public bool CanToggle { get; set; }

    /// <summary>現在の契約プランが要件を満たすか</summary>
    public bool PlanAllowed { get; set; }

    /// <summary>依存モジュールがすべて enabled か</summary>
    public bool DependenciesMet { get; set; }

    /// <summary>常に ON（無効化不可、自分自身が依存中）</summary>
    public bool LockedEnabled { get; set; }

    /// <summary>プラン不足で常に OFF（契約更新推奨）</summary>
    public bool LockedDisabled { get; set; }

    /// <summary>状態テキスト（依存関係やプラン不足の表示）</summary>
    public string StatusMessage { get; set; }
}

/// <summary>
/// Per-module saved state: Enabled plus Settings, which starts as an empty dictionary rather than
/// null.
/// </summary>
internal sealed class AddonUserSetting
{
    public bool Enabled { get; set; }
    public Dictionary<string, object> Settings { get; set; } = [];
}
