/*
 * Defines what every AI side-panel view model must expose for binding. This covers input text,
 * send state, prompt and model selection, API-key settings visibility, concierge status and the
 * commands the panel offers. The base constructor fixes the panel definition to the AI entry, so
 * availability follows the plan check attached there. The optional license manager is passed on
 * unchanged.
 */
using System.Windows.Input;
using QuadeNo.License;

namespace QuadeNo.UI;

/// <summary>
/// AI パネルの ViewModel 基底クラス。入力・送信状態・モデル選択と、パネルが公開するコマンドを定める。
/// </summary>
public abstract class AiPanelViewModelBase : PanelViewModelBase
{
    protected AiPanelViewModelBase(InsightLicenseManager? licenseManager = null)
        : base(InsightIcons.Panels.AI, licenseManager)
    {
    }

    public abstract bool HasApiKey { get; }
    /// <summary>
    /// The protected setter lets only subclasses change the sending state; views see it as
    /// read-only.
    /// </summary>
    public abstract bool IsSending { get; protected set; }
    public abstract string InputText { get; set; }
    public abstract string SelectedPromptId { get; set; }
    public abstract string SelectedModelId { get; set; }
    public abstract bool IsApiKeySettingsVisible { get; set; }

    public abstract ICommand ExecutePromptCommand { get; }
    public abstract ICommand ExecuteFromInputCommand { get; }
    public abstract ICommand CancelExecutingCommand { get; }
    public abstract ICommand ClearChatHistoryCommand { get; }
    public abstract ICommand LoadPromptToEditorCommand { get; }
    public abstract ICommand SaveAsUserPromptCommand { get; }
    public abstract ICommand SetApiKeyCommand { get; }
    public abstract ICommand SelectModelCommand { get; }
    public abstract ICommand ToggleApiKeySettingsCommand { get; }

    /// <summary>製品コンシェルジュとして動作中か。</summary>
    public abstract bool IsConciergeActive { get; }
    public abstract string PanelTitle { get; }
    /// <summary>コンシェルジュの役割名（非コンシェルジュ時は空）。</summary>
    public abstract string ConciergeRole { get; }
}
