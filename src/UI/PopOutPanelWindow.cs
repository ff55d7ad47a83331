/*
 * Moves a panel's existing UI element into a separate owned window and hands it back when that
 * window closes. Show first detaches the element from its current parent, because a WPF element
 * can have only one parent. It then sizes the window from the panel width and the owner's height
 * and marks the panel as popped out until the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuadeNo.Theme;

namespace QuadeNo.UI;

/// <summary>
/// パネルの内容を別ウィンドウで表示する。閉じると内容を呼び出し元へ返す。
/// </summary>
public sealed class PopOutPanelWindow : Window
{
    /// <summary>
    /// content を今の親から外して新しいウィンドウに載せ、IsPoppedOut を立てる。ウィンドウが閉じると
    /// content を外して IsPoppedOut を戻し、onContentReturned に渡す。
    /// </summary>
    public static PopOutPanelWindow Show(PanelViewModelBase panelViewModel, UIElement content, Window owner, Action<UIElement>? onContentReturned = null)
    {
        Detach(content);
        var window = new PopOutPanelWindow
        {
            Owner = owner,
            Title = owner?.Title ?? "",
            Width = panelViewModel.Width + 16,
            Height = owner is { ActualHeight: > 0 } ? owner.ActualHeight : 600,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FontFamily = InsightTheme.UIFont,
            Content = content,
        };
        panelViewModel.IsPoppedOut = true;
        window.Closed += (_, _) =>
        {
            // Clearing Content releases the element, so the callback can attach it to another
            // parent.
            window.Content = null;
            panelViewModel.IsPoppedOut = false;
            onContentReturned?.Invoke(content);
        };
        window.Show();
        return window;
    }

    private static void Detach(UIElement content)
    {
        // Tries the logical parent first and falls back to the visual parent; parents of any other
        // type are left untouched.
        switch (LogicalTreeHelper.GetParent(content) ?? VisualTreeHelper.GetParent(content))
        {
            case Panel panel: panel.Children.Remove(content); break;
            case ContentControl control: control.Content = null; break;
            case Decorator decorator: decorator.Child = null; break;
            case ContentPresenter presenter: presenter.Content = null; break;
        }
    }
}
