using System.Windows.Input;
using QuadeNo.License;

namespace QuadeNo.UI;

/// <summary>
/// 履歴系パネルの ViewModel 基底クラス。
/// 比較モード切替 (IsCompareMode) と バージョン保存 (SaveVersionCommand) を標準化する。
/// </summary>
public abstract class HistoryPanelViewModelBase : PanelViewModelBase
{
    /// <summary>
    /// Every history panel gets the History icon; the optional license manager goes straight to the
    /// base.
    /// </summary>
    protected HistoryPanelViewModelBase(InsightLicenseManager? licenseManager = null)
        : base(InsightIcons.Panels.History, licenseManager)
    {
    }

    /// <summary>履歴比較モード有効フラグ</summary>
    public abstract bool IsCompareMode { get; set; }

    /// <summary>比較モード トグルコマンド</summary>
    public abstract ICommand ToggleCompareModeCommand { get; }

    /// <summary>現在の状態を新規バージョンとして保存するコマンド</summary>
    public abstract ICommand SaveVersionCommand { get; }
}
