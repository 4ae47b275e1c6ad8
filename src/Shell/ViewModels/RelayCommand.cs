using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TorteFen.Shell.ViewModels;

/// <summary>
/// Minimal <see cref="ICommand"/> implementation supporting both synchronous
/// and asynchronous execution paths.
/// </summary>
/// <remarks>
/// The async overload enforces single-flight execution: while an async
/// delegate is running, <see cref="CanExecute"/> returns false and the bound
/// UI control goes disabled. This avoids races from users double-clicking a
/// slow Activate button.
/// </remarks>
public sealed class RelayCommand : ICommand
{
    private readonly Func<Task>? _executeAsync;
    private readonly Action? _execute;
    private readonly Func<bool>? _canExecute;
    /// <summary>
    /// Single-flight flag for this command instance; read and written on the UI thread only, since
    /// Execute continues there.
    /// </summary>
    private bool _busy;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public RelayCommand(Func<Task> executeAsync, Func<bool>? canExecute = null)
    {
        _executeAsync = executeAsync ?? throw new ArgumentNullException(nameof(executeAsync));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        // Forwarding to RequerySuggested means WPF re-polls CanExecute on input events and on
        // InvalidateRequerySuggested, rather than this class tracking listeners.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter)
    {
        // While busy the command reports unavailable even if the caller's predicate would allow
        // it.
        if (_busy) return false;
        return _canExecute?.Invoke() ?? true;
    }

    public async void Execute(object? parameter)
    {
        // Execute can be invoked directly, not only through a disabled button, so busy is checked
        // here too.
        if (_busy) return;
        _busy = true;
        CommandManager.InvalidateRequerySuggested();

        try
        {
            if (_executeAsync != null)
            {
                await _executeAsync().ConfigureAwait(true);
            }
            else
            {
                _execute?.Invoke();
            }
        }
        finally
        {
            // Busy is cleared in finally so an exception from the delegate does not leave the
            // command disabled forever; that exception still surfaces through async void.
            _busy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Force WPF to re-evaluate CanExecute on all bound commands.</summary>
    public static void RaiseRequery() => CommandManager.InvalidateRequerySuggested();
}
