using System.Windows.Input;

namespace QuadeNo.UI;

/// <summary>
/// コマンドの共通部分。CanExecuteChanged は RaiseCanExecuteChanged と、WPF の
/// CommandManager.RequerySuggested（入力やフォーカスの変化）の両方で通知される。
/// </summary>
public abstract class CommandBase : ICommand
{
    private EventHandler? _canExecuteChanged;

    public event EventHandler? CanExecuteChanged
    {
        add { _canExecuteChanged += value; CommandManager.RequerySuggested += value; }
        remove { _canExecuteChanged -= value; CommandManager.RequerySuggested -= value; }
    }

    public abstract bool CanExecute(object? parameter);
    public abstract void Execute(object? parameter);

    public void RaiseCanExecuteChanged() => _canExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>引数なしのコマンド。</summary>
public class RelayCommand(Action execute, Func<bool>? canExecute = null) : CommandBase
{
    public override bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;
    public override void Execute(object? parameter) => execute();
}

/// <summary>引数付きのコマンド。T でない引数は default として渡す。</summary>
public class RelayCommand<T>(Action<T> execute, Func<T, bool>? canExecute = null) : CommandBase
{
    public override bool CanExecute(object? parameter) => canExecute?.Invoke(parameter is T t ? t : default!) ?? true;
    public override void Execute(object? parameter) => execute(parameter is T t ? t : default!);
}

/// <summary>非同期コマンド。実行中は CanExecute が false になる。</summary>
public class AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null) : CommandBase
{
    private bool _isRunning;

    public override bool CanExecute(object? parameter) => !_isRunning && (canExecute?.Invoke() ?? true);

    public override async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;
        _isRunning = true;
        RaiseCanExecuteChanged();
        try
        {
            await execute();
        }
        finally
        {
            _isRunning = false;
            RaiseCanExecuteChanged();
        }
    }
}
