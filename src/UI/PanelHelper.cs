/*
 * Static helpers that connect WPF elements to a PanelViewModelBase: opening, closing and toggling
 * it, closing it on clicks outside the panel, drag-resizing its width, and building close and
 * pop-out icon buttons. The Setup methods keep their state in locals captured by the event
 * lambdas, and each call attaches a new set of handlers, so calling one twice on the same element
 * adds the handlers twice. InverseBooleanConverter flips IsPoppedOut so the pop-out button is
 * enabled only while the panel is docked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuadeNo.UI;

/// <summary>
/// パネル操作用のヘルパークラス
/// </summary>
public static class PanelHelper
{
    /// <summary>
    /// パネルを閉じる
    /// </summary>
    public static void ClosePanel(object sender, PanelViewModelBase panelViewModel)
    {
        // The sender is not used; the method only forwards to Close, which lets Click handlers
        // call it directly.
        panelViewModel.Close();
    }

    /// <summary>
    /// パネルを開く
    /// </summary>
    public static bool OpenPanel(PanelViewModelBase panelViewModel)
    {
        // An unavailable panel is left as it is and false is returned; otherwise the result is
        // always true.
        if (!panelViewModel.IsAvailable)
            return false;

        panelViewModel.Open();
        return true;
    }

    /// <summary>
    /// パネルをトグル
    /// </summary>
    public static bool TogglePanel(PanelViewModelBase panelViewModel)
    {
        panelViewModel.Toggle();
        // IsOpen is read after Toggle, so the result is the panel's new state.
        return panelViewModel.IsOpen;
    }

    /// <summary>
    /// パネルを別ウィンドウで開く
    /// </summary>
    public static PopOutPanelWindow PopOut(PanelViewModelBase panelViewModel, UIElement panelContent, Window ownerWindow, Action<UIElement>? onContentReturned = null)
    {
        return PopOutPanelWindow.Show(panelViewModel, panelContent, ownerWindow, onContentReturned);
    }

    /// <summary>
    /// パネル外のクリックで閉じる機能を追加
    /// </summary>
    public static void SetupClickOutsideToClose(FrameworkElement panelElement, PanelViewModelBase panelViewModel, FrameworkElement? container = null)
    {
        // An explicit container takes precedence over the window; if the element is not in a
        // window yet, nothing is attached, so this must be called once the element is hosted.
        var windowElement = container ?? System.Windows.Window.GetWindow(panelElement);
        if (windowElement == null) return;

        // PreviewMouseDown tunnels down from the window, so this sees every click before child
        // controls handle it, including clicks on the panel itself, which the bounds test then
        // filters out.
        windowElement.PreviewMouseDown += (s, e) =>
        {
            // A popped-out panel lives in its own window, so clicks in this window never close it.
            if (!panelViewModel.IsOpen || panelViewModel.IsPoppedOut) return;

            var position = e.GetPosition(panelElement);
            // Bounds and position both use the panel's own coordinates, so a click at (-5, 10)
            // falls outside and closes the panel.
            var bounds = new Rect(0, 0, panelElement.ActualWidth, panelElement.ActualHeight);
            if (!bounds.Contains(position))
            {
                panelViewModel.Close();
            }
        };
    }

    /// <summary>
    /// リサイズ機能を追加するヘルパー
    /// </summary>
    public static void SetupPanelResize(FrameworkElement resizeHandle, PanelViewModelBase panelViewModel, bool isLeftPanel = false)
    {
        // Shared by the three handlers below, and separate for each call.
        double initialWidth = 0;
        Point initialMousePosition = default;

        resizeHandle.MouseLeftButtonDown += (s, e) =>
        {
            initialWidth = panelViewModel.Width;
            // Start and current positions use the same null reference, so the delta stays correct
            // while the handle itself moves as the width changes.
            initialMousePosition = e.GetPosition(null);
            // Capture keeps MouseMove events coming after the pointer leaves the thin handle, and
            // MouseMove ignores any movement made without it.
            resizeHandle.CaptureMouse();
            e.Handled = true;
        };

        resizeHandle.MouseMove += (s, e) =>
        {
            if (!resizeHandle.IsMouseCaptured) return;

            var currentPosition = e.GetPosition(null);
            var deltaX = currentPosition.X - initialMousePosition.X;

            if (isLeftPanel)
            {
                // For a left panel the handle sits on the other edge: with a starting width of
                // 300, a 20 px drag to the left gives deltaX -20, which becomes +20, so the width
                // is 320.
                deltaX = -deltaX;
            }

            panelViewModel.Width = initialWidth + deltaX;
            e.Handled = true;
        };

        resizeHandle.MouseLeftButtonUp += (s, e) =>
        {
            resizeHandle.ReleaseMouseCapture();
            e.Handled = true;
        };
    }

    /// <summary>
    /// 閉じるボタンを生成
    /// </summary>
    public static Button CreateCloseButton(PanelViewModelBase panelViewModel, double size = 24)
    {
        var closeButton = new Button
        {
            Content = new TextBlock
            {
                Text = "\uE8BB", // Chrome Close (×)
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = size * 0.5,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            },
            Width = size,
            Height = size,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            ToolTip = "閉じる",
            Cursor = System.Windows.Input.Cursors.Hand
        };
        closeButton.Click += (s, e) => ClosePanel(s!, panelViewModel);

        ApplyIconButtonHoverStyle(closeButton);
        return closeButton;
    }

    /// <summary>
    /// ポップアウトボタンを生成
    /// </summary>
    public static Button CreatePopOutButton(PanelViewModelBase panelViewModel, Func<UIElement> panelContent, Action<UIElement>? onContentReturned = null, double size = 24)
    {
        var popOutButton = new Button
        {
            Content = new TextBlock
            {
                Text = "\uE8A7", // OpenInNewWindow (PopOut icon)
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = size * 0.5,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            },
            Width = size,
            Height = size,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            ToolTip = "別ウィンドウで開く",
            Cursor = System.Windows.Input.Cursors.Hand
        };
        popOutButton.Click += (s, e) =>
        {
            var owner = System.Windows.Window.GetWindow(popOutButton);
            // The content factory runs on each click, so the element is fetched when the panel
            // pops out.
            PopOut(panelViewModel, panelContent(), owner!, onContentReturned);
        };

        ApplyIconButtonHoverStyle(popOutButton);

        // ポップアウト中は無効化
        popOutButton.SetBinding(
            UIElement.IsEnabledProperty,
            new System.Windows.Data.Binding(nameof(PanelViewModelBase.IsPoppedOut))
            {
                Source = panelViewModel,
                Converter = new InverseBooleanConverter()
            }
        );

        return popOutButton;
    }

    /// <summary>
    /// アイコンボタンにホバー効果を適用
    /// </summary>
    private static void ApplyIconButtonHoverStyle(Button button)
    {
        // A black brush at alpha 30 darkens the button slightly while hovered; MouseLeave restores
        // the transparent background.
        button.MouseEnter += (s, e) => button.Background = new SolidColorBrush(Color.FromArgb(30, 0, 0, 0));
        button.MouseLeave += (s, e) => button.Background = Brushes.Transparent;
    }
}

/// <summary>
/// Boolean値を反転するコンバーター
/// </summary>
internal sealed class InverseBooleanConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Non-bool values pass through unchanged, and since inversion is symmetric, ConvertBack
        // does the same.
        return value is bool b ? !b : value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return value is bool b ? !b : value;
    }
}
