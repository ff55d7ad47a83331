/*
 * Describes side panels and provides their shared view model state. A PanelDefinition gives the
 * glyph, the widths and an optional plan check. PanelViewModelBase keeps open, popped-out and
 * width state and raises PropertyChanged only when a value actually changes. Opening is gated by
 * IsAvailable, which runs the plan check against the current license each time it is read.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using QuadeNo.License;

namespace QuadeNo.UI;

/// <summary>
/// サイドパネルの定義（アイコン、既定幅・最小幅、必要なプラン機能）。
/// </summary>
/// <param name="Icon">Segoe MDL2 Assets のグリフ</param>
/// <param name="Feature">パネルに必要なプラン機能（PlanCodeExtensions の判定）。null なら全プランで利用可</param>
public sealed record PanelDefinition(string Icon, double DefaultWidth, double MinWidth, Func<PlanCode, bool>? Feature = null);

/// <summary>サイドパネルの定義一覧。</summary>
public static class InsightIcons
{
    public static class Panels
    {
        /// <summary>バージョン履歴パネル。</summary>
        public static PanelDefinition History { get; } = new("\uE81C", 260, 180);

        /// <summary>AI アシスタントパネル。</summary>
        public static PanelDefinition AI { get; } = new("\uE99A", 380, 280, PlanCodeExtensions.HasAiFeatures);
    }
}

/// <summary>
/// サイドパネルの ViewModel 基底クラス。開閉、ポップアウト状態、幅（最小幅以上）と、
/// ライセンスのプランによる利用可否を持つ。
/// </summary>
public abstract class PanelViewModelBase : INotifyPropertyChanged
{
    private readonly InsightLicenseManager? _licenseManager;
    private bool _isOpen;
    private bool _isPoppedOut;
    private double _width;

    protected PanelViewModelBase(PanelDefinition definition, InsightLicenseManager? licenseManager = null)
    {
        Definition = definition;
        _licenseManager = licenseManager;
        // Starts at the default width without clamping; the setter clamps later values.
        _width = definition.DefaultWidth;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public PanelDefinition Definition { get; }

    /// <summary>
    /// 必要な機能がない場合、または現在のプランが必要な機能を持つ場合に true。
    /// ライセンスマネージャーがなければ Free プランとして判定する。
    /// </summary>
    public bool IsAvailable => Definition.Feature == null
        || Definition.Feature(_licenseManager?.CurrentLicense.Plan ?? PlanCode.Free);

    public bool IsOpen
    {
        get => _isOpen;
        // The private setter means callers change it only through Open, Close and Toggle, and Open
        // enforces availability.
        private set
        {
            if (_isOpen == value) return;
            _isOpen = value;
            OnPropertyChanged();
        }
    }

    /// <summary>別ウィンドウで表示中か（PopOutPanelWindow が設定する）。</summary>
    public bool IsPoppedOut
    {
        get => _isPoppedOut;
        internal set
        {
            if (_isPoppedOut == value) return;
            _isPoppedOut = value;
            OnPropertyChanged();
        }
    }

    /// <summary>パネル幅。最小幅を下回る値は最小幅になる。</summary>
    public double Width
    {
        get => _width;
        set
        {
            // For example, with the AI panel's minimum of 280, setting 200 stores 280.
            var width = Math.Max(value, Definition.MinWidth);
            if (_width == width) return;
            _width = width;
            OnPropertyChanged();
        }
    }

    /// <summary>開く（利用できないパネルは開かない）。</summary>
    public void Open()
    {
        // A panel that is already open stays open even if it has become unavailable.
        if (IsAvailable) IsOpen = true;
    }

    public void Close() => IsOpen = false;

    public void Toggle()
    {
        if (IsOpen) Close();
        else Open();
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
